/*
 * Reacts to the camera device's open, disconnect and error events on behalf of GetCameraAccess.
 */
using Android.Hardware.Camera2;
using Android.Widget;
using Android.Content;

namespace HeartRatePlusII.Droid
{
	public class cameraStateCallback : CameraDevice.StateCallback
	{
	    GetCameraAccess cameraAccess;
            bool torch;

		public cameraStateCallback(GetCameraAccess cameraAcc, bool torch)
		{
			cameraAccess =  cameraAcc;
            this.torch = torch;
		}

	    /// <summary>
	    /// The permit taken in openCamera stays held here; initPreview's session callback, or its
	    /// failure path, gives it back.
	    /// </summary>
	    public override void OnOpened(CameraDevice camera)
	    {
			cameraAccess.cameraDevice = camera;

            cameraAccess.initPreview(torch);

	    }

	    /// <summary>
	    /// Disconnect and error both give back the permit, close the device and clear cameraDevice,
	    /// so InitCamera's stop path sees no open device.
	    /// </summary>
	    public override void OnDisconnected(CameraDevice camera)
	    {
			cameraAccess.cameraDevice = camera;
			cameraAccess.cameraOpenCloseLock.Release();
			cameraAccess.cameraDevice.Close();
			cameraAccess.cameraDevice = null;
	    }


	    public override void OnError(CameraDevice camera, [Android.Runtime.GeneratedEnum] CameraError error)
	    {
			cameraAccess.cameraDevice = camera;
			cameraAccess.cameraOpenCloseLock.Release();
			cameraAccess.cameraDevice.Close();
			cameraAccess.cameraDevice = null;
	    }
	}
}
