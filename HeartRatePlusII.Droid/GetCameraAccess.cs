/*
 * Drives the first camera through Camera2 so its frames reach an ImageReader, and hands the
 * per-frame averages to shared code through a queue. InitCamera with StartSession true starts a
 * background handler thread and calls openCamera, which takes the single semaphore permit, sizes a
 * YUV ImageReader and asks the system to open the camera. cameraStateCallback.OnOpened then calls
 * initPreview, and PreviewCaptureStateCallback.OnConfigured stores the session, calls startPreview
 * and returns the permit. Frames go into MainActivity.AvarageRed through ImageAvailableListener,
 * and ReadAvRed pops them in arrival order. InitCamera with false turns the torch off, closes
 * session, device and reader, then stops the thread.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.Widget;
using Android.OS;
using Android.App;
using Android.Hardware.Camera2;
using Android.Hardware.Camera2.Params;
using Java.Lang;

using Android.Content;
using Android.Util;
using Java.Util.Concurrent;
using System.Reflection;
using System.IO;
using Java.Interop;
using Java.Nio;
using Android.Graphics;
using System.Drawing;
using Xamarin.Forms;
using Java.Lang.Ref;
using Android.Media;
using Android.Runtime;
using Javax.Crypto;
using HeartRatePlusII;

namespace HeartRatePlusII.Droid
{
	public class GetCameraAccess : IGetCameraAccess
	{
	    /// <summary>
	    /// Application context set in the constructor; used for the camera service lookup and for
	    /// toasts.
	    /// </summary>
	    public Context context;

		/// <summary>
		/// Chosen by ChooseVideoMinSize in openCamera and used as the ImageReader's dimensions.
		/// </summary>
		private Android.Util.Size videoSize;

		private const string TAG = "*************Camera**************";

		/// <summary>
		/// The only capture target; created in openCamera, closed and nulled in CloseCamera.
		/// </summary>
		private ImageReader mImageReader;
		/// <summary>
		/// Created once in the constructor and attached to each new ImageReader.
		/// </summary>
		private ImageAvailableListener mOnImageAvailableListener;
  		/// <summary>
  		/// Replaced and cleared under mCameraStateLock; camera open, session and repeating-request
  		/// callbacks are posted to it.
  		/// </summary>
  		public Handler backgroundHandler;

		/// <summary>
		/// Built in initPreview; LockFocusAndExposure and Flash change it and resubmit it as the
		/// repeating request.
		/// </summary>
		private CaptureRequest.Builder previewBuilder;
		/// <summary>
		/// Static, so shared by all instances; guards the handler swap and the teardown in
		/// CloseCamera.
		/// </summary>
		private static readonly object mCameraStateLock = new object();
		/// <summary>
		/// Stored by PreviewCaptureStateCallback.OnConfigured before startPreview runs.
		/// </summary>
		public CameraCaptureSession previewSession;
		/// <summary>
		/// Set by cameraStateCallback when the device opens, and nulled there on disconnect or
		/// error.
		/// </summary>
		public CameraDevice cameraDevice;

		/// <summary>
		/// One permit. It is released by PreviewCaptureStateCallback.OnConfigured or
		/// OnConfigureFailed, by cameraStateCallback on disconnect or error, or where opening or
		/// the session request fails.
		/// </summary>
		public Semaphore cameraOpenCloseLock = new Semaphore(1);

		/// <summary>
		/// Cached by openCamera so initPreview and Flash can check whether the device has a flash.
		/// </summary>
		private CameraCharacteristics characteristics;
        /// <summary>
        /// Written by CameraCaptureListener on every completed capture; empty when the result lacks
        /// the key.
        /// </summary>
        public static string Exposure;
        public static string Sensitivity;
        public static string Message;

        /// <summary>
        /// Created in startPreview, so LockFocusAndExposure does nothing until the first preview
        /// has started.
        /// </summary>
        public CameraCaptureListener  cameraCaptureListener;

		private HandlerThread mBackgroundThread;
		/// <summary>
		/// Reset to true by InitCamera and cleared by ReadAvRed once more than 30 frames have been
		/// counted.
		/// </summary>
		private bool lockFaE = true;

		public GetCameraAccess()
		{

			// Runs before anything else, so later console writes go to the redirected output.
			this.fixBugPrint();
			context = Android.App.Application.Context;
            mOnImageAvailableListener = new ImageAvailableListener();
		}

        public void WriteCameraParameters()
        {
         
        }

		/// <summary>
		/// With Lock true, sets the black-level, exposure and white-balance locks and turns
		/// autofocus off, then resubmits the repeating request so later frames keep the same
		/// exposure. With false it only takes and returns the permit. Acquire blocks while
		/// openCamera's permit is held, so this waits until session setup has finished.
		/// </summary>
		public void LockFocusAndExposure(bool Lock)
		{
            try
        	{
				if (cameraCaptureListener != null)
	            {
                    cameraOpenCloseLock.Acquire();

                    if (Lock)
                    {
                        this.previewBuilder.Set(CaptureRequest.BlackLevelLock, true);
						this.previewBuilder.Set(CaptureRequest.ControlAeLock, true);
						this.previewBuilder.Set(CaptureRequest.ControlAwbLock, true);

                        // don't do autofocus
                        this.previewBuilder.Set(CaptureRequest.ControlAfMode, 0 /* ControlAFModeOff */);

						// Replaces the running repeating request, so the locks apply from the next
						// frames on.
						this.previewSession.SetRepeatingRequest(
							previewBuilder.Build(),
							cameraCaptureListener,
							backgroundHandler
						);
                    }
                    
                    cameraOpenCloseLock.Release();
 					
                }
			}
			catch (CameraAccessException e)
	        {
		        // Only the repeating request throws this, after the permit was taken.
		        cameraOpenCloseLock.Release();
		        e.PrintStackTrace();
	        }


		}

		/// <summary>
		/// Rebuilds the repeating request with the torch on or off. It needs previewSession and
		/// previewBuilder to be set. Exceptions are swallowed, and the permit is given back on every
		/// path, so CloseCamera can go on to close the device.
		/// </summary>
		private void Flash(bool OnOff)
		{
            try
            {
                cameraOpenCloseLock.Acquire();
                // The flash mode is changed only when the device reports a flash, but the request
                // is resubmitted in both cases.
                if ((Java.Lang.Boolean.True).Equals(characteristics.Get(CameraCharacteristics.FlashInfoAvailable)))  //check if flash avaialable in device
                {
                    if (OnOff)
					{
						previewBuilder.Set(CaptureRequest.FlashMode, (int)FlashMode.Torch);
					}else
					{
						previewBuilder.Set(CaptureRequest.FlashMode, (int)FlashMode.Off);
                    }
						
				}
                previewSession.SetRepeatingRequest(previewBuilder.Build(), cameraCaptureListener, backgroundHandler);
			}
			catch(System.Exception e)
            {

            }
            finally
            {
                cameraOpenCloseLock.Release();
            }
        }

        /// <summary>
        /// Binding the handler to the new thread's looper keeps camera callbacks off the UI thread.
        /// </summary>
        private void StartBackgroundThread()
        {
            mBackgroundThread = new HandlerThread("CameraBackground");
            mBackgroundThread.Start();
            lock (mCameraStateLock)
		        backgroundHandler = new Handler(mBackgroundThread.Looper);
        }

        /// <summary>
        /// QuitSafely lets already queued messages run, and Join waits for the thread to exit
        /// before the handler is cleared; if Join is interrupted, both fields stay set.
        /// </summary>
        private void StopBackgroundThread()
        {
            mBackgroundThread.QuitSafely();
            try
            {
                mBackgroundThread.Join();
                mBackgroundThread = null;
			    lock(mCameraStateLock)
		        	backgroundHandler = null;
            }
            catch (InterruptedException e)
            {
                e.PrintStackTrace();
            }
        }

        /// <summary>
        /// Returns a status text instead of throwing; any Java exception, including the timeout
        /// RuntimeException from openCamera, becomes the error string. A stop request with no open
        /// device only returns the text.
        /// </summary>
        public string InitCamera(int FPS, bool TorchMode, bool StartSession) {

			try
			{
				if (StartSession) { 
					// Resets the frame counter so timestamp deltas and ReadAvRed's 30-frame check
					// start fresh for this session.
					App.contFrame = 0;
                    lockFaE = true; 
					// Must run before openCamera, which passes backgroundHandler to the camera
					// service.
					StartBackgroundThread();
					this.openCamera(TorchMode);
					return "Session camera started!";
				}else { 
					if (this.cameraDevice != null)
					{
						CloseCamera();
						StopBackgroundThread();
					}
					return "Session camera stopped!";
				}
			}
			catch(Java.Lang.Exception e){ 
				
				return "Errore in InitCamera";
			}
        }

        //----

        private void openCamera(bool torch)
        {
            CameraManager manager = (CameraManager)context.GetSystemService(Context.CameraService);
            try
            {
                // Waits up to 2.5 s for the permit. On success the permit stays held until a
                // session or device callback, or one of the catch blocks below, gives it back.
                if (!cameraOpenCloseLock.TryAcquire(2500, TimeUnit.Milliseconds))
                {
                    throw new RuntimeException("Time out waiting to lock camera in camera opening.");
                }
              
                // Uses the first camera id the manager reports.
                string cameraId = manager.GetCameraIdList()[0];


                characteristics = manager.GetCameraCharacteristics(cameraId);
                StreamConfigurationMap map = (StreamConfigurationMap) characteristics.Get(CameraCharacteristics.ScalerStreamConfigurationMap);
                // Sizes are those offered for ImageReader output.
                videoSize = ChooseVideoMinSize(map.GetOutputSizes(Java.Lang.Class.FromType(typeof(ImageReader))));
                var min = map.GetOutputMinFrameDuration((int)ImageFormatType.Yuv420888, videoSize);
  
                // The last argument is the most images the reader lets be acquired at the same
                // time.
                mImageReader = ImageReader.NewInstance(videoSize.Width, videoSize.Height, ImageFormatType.Yuv420888, 6);
                mImageReader.SetOnImageAvailableListener(this.mOnImageAvailableListener, null);

                // The torch choice travels in the callback so initPreview can apply it once the
                // device is open.
                manager.OpenCamera(cameraId, new cameraStateCallback(this, torch), backgroundHandler);
            }
            catch (CameraAccessException e)
            {
                // The open sequence ends here, so the permit is given back.
                cameraOpenCloseLock.Release();
                Toast.MakeText(context, "Cannot access the camera.", ToastLength.Short).Show();
            }
            catch (NullPointerException e)
            {
                // Also gives back the permit, without a toast.
                cameraOpenCloseLock.Release();
            }
            catch (InterruptedException e)
            {
                throw new RuntimeException("Interrupted while trying to lock camera in camera opening.");
            }
        }

        /// <summary>
        /// Called from cameraStateCallback.OnOpened while the open permit is still held. It builds
        /// the preview request with the torch choice and a fixed 30 fps exposure range, targets
        /// only the ImageReader surface and creates the session. PreviewCaptureStateCallback gives
        /// the permit back, or the catch blocks here do. It returns at once when there is no
        /// device.
        /// </summary>
        public void initPreview(bool torch)
        {
            

            if (null == cameraDevice)
            {
                return;
            }

            try
    		{

    			this.previewBuilder = cameraDevice.CreateCaptureRequest(CameraTemplate.Preview);


                if ((Java.Lang.Boolean.True).Equals(characteristics.Get(CameraCharacteristics.FlashInfoAvailable)))  //check if flash avaialable in device
                {
					if (torch)
						previewBuilder.Set(CaptureRequest.FlashMode, (int)FlashMode.Torch);
                    else
                    	previewBuilder.Set(CaptureRequest.FlashMode, (int)FlashMode.Off);
                }
				
    			
        		this.previewBuilder.Set(CaptureRequest.ControlMode, 1);

				this.previewBuilder.Set(CaptureRequest.ControlAeMode, 1);
				this.previewBuilder.Set(CaptureRequest.ControlAeLock, false);

				this.previewBuilder.Set(CaptureRequest.ControlAfMode, 1 /* ControlAFModeAuto */);

				this.previewBuilder.Set(CaptureRequest.ControlAwbMode, 1);

				this.previewBuilder.Set(CaptureRequest.ControlAfTrigger, 1);



        		// Pins the auto-exposure frame-rate range to exactly 30 to 30.
        		this.previewBuilder.Set(CaptureRequest.ControlAeTargetFpsRange, new Android.Util.Range(30, 30));


                // The reader surface has to be both a session output and a request target; a
                // request target outside the session outputs is rejected.
                var surfaces = new List<Android.Views.Surface>();

                surfaces.Add(mImageReader.Surface);

        		previewBuilder.AddTarget(mImageReader.Surface);

               cameraDevice.CreateCaptureSession(surfaces, new PreviewCaptureStateCallback(this), backgroundHandler);




            }
        	catch (CameraAccessException e)
    		{
    		    // OnConfigured will not run, so the open permit is given back here.
    		    cameraOpenCloseLock.Release();
    		    e.PrintStackTrace();
    		}
            catch (Java.IO.IOException e)
            {
                cameraOpenCloseLock.Release();
                e.PrintStackTrace();
            }
    }

		/// <summary>
		/// Called from OnConfigured after previewSession is stored, which this relies on. It makes
		/// a new capture listener and starts the repeating request on the background handler;
		/// exceptions are ignored.
		/// </summary>
		public void startPreview()
		{
			if (null == cameraDevice)
			{
				return;
			}

			try
        	{
			   this.cameraCaptureListener = new CameraCaptureListener();
		       previewSession.SetRepeatingRequest(
		           previewBuilder.Build(),
				   cameraCaptureListener,
		           backgroundHandler
		       );
			}
			catch(Java.Lang.Exception e)
            {

            }
    	}

		/// <summary>
		/// Flash(false) runs first, while the session still exists, and takes and returns the
		/// permit itself, so it has to finish before this Acquire. Then, under mCameraStateLock,
		/// the session, device and reader are closed in that order and nulled; finally gives the
		/// permit back.
		/// </summary>
		private void CloseCamera()
		{
		    try
		    {
		        Flash(false);

		        cameraOpenCloseLock.Acquire();
		        lock (mCameraStateLock)
		        {
		            if (null != previewSession)
		            {
		                previewSession.AbortCaptures();
		                previewSession.Close();
		                previewSession = null;
		            }

		            if (null != cameraDevice)
		            {
		                cameraDevice.Close();
		                cameraDevice = null;
		            }

		            if (null != mImageReader)
		            {
		                mImageReader.Close();
		                mImageReader = null;
		            }
		        }
		    }
		    catch (InterruptedException e)
		    {
		        throw new RuntimeException("Interrupted while trying to lock camera closing." + e.Message);
		    }
            catch (Java.Lang.Exception)
            {

            }
		    finally
		    {
		        cameraOpenCloseLock.Release();
		    }
		}

        



        /// <summary>
        /// Keeps the last size in array order whose area is not larger than the first entry's.
        /// Example: [1920x1080, 1280x720, 640x480] gives a first area of 2073600; all three pass,
        /// so 640x480 is returned. An empty array throws at choices[0].
        /// </summary>
        private Android.Util.Size ChooseVideoMinSize(Android.Util.Size[] choices)
        {
            int firstArea = (choices[0].Width * choices[0].Height);
            Android.Util.Size ChoosedSize = null;
			foreach (var s in choices)
            {
                if(s.Width * s.Height <= firstArea)
                {
                    ChoosedSize = s;
                }
            }
            return ChoosedSize;
        }


		/// <summary>
		/// True when at least one averaged frame is waiting in the shared queue.
		/// </summary>
		public bool DatiDisponibili()
		{
            if (MainActivity.AvarageRed.Count == 0) return false;
            else return true;
		}


		/// <summary>
		/// Pops the oldest averaged frame, or returns null when the queue is empty.
		/// </summary>
		public Frame ReadAvRed()
		{
            Frame Av = null;

            if (MainActivity.AvarageRed.Count  != 0)
			{
				Av = MainActivity.AvarageRed.ElementAt(0);
			    MainActivity.AvarageRed.RemoveAt(0);
			}
            // Clears the flag once more than 30 frames have arrived since InitCamera reset the
            // counter.
            if (App.contFrame > 30 && lockFaE == true)
            { 
                lockFaE = false; 
            }
			return Av;
		}

        
		
		//--- altro

		private void fixBugPrint()
		{
			// Reads Console.Out's private _out field, then that writer's private stdout field,
			// makes the inner writer the console output and clears the inner field. It depends on
			// those private field names existing in the runtime's writer types.
			var standardOutput = System.Console.Out;

			System.Type type = standardOutput.GetType();
 
		        System.Reflection.FieldInfo fieldInfo = type.GetField("_out",
                                System.Reflection.BindingFlags.NonPublic |
				System.Reflection.BindingFlags.Instance);

 
		        // get the System.IO.TextWriter inside the _out
		        var stdWriter = (System.IO.TextWriter)fieldInfo.GetValue(standardOutput);
 
		        
		        var stdWriterType = stdWriter.GetType();
		        System.Reflection.FieldInfo fieldInfoInner = stdWriterType.GetField("stdout",
		                        System.Reflection.BindingFlags.NonPublic |
		                        System.Reflection.BindingFlags.Instance);
 
		        var realStandardOutput = (System.IO.TextWriter)fieldInfoInner.GetValue(stdWriter);
 

		        System.Console.SetOut(realStandardOutput); // set the real standard output

		        // set the inner standard output field to null

		        fieldInfoInner.SetValue(stdWriter, null);

		}



        

		
		
    }
}
