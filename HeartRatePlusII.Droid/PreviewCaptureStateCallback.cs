/*
 * Finishes camera setup once the capture session is configured, and always gives the open permit
 * back, whether configuration succeeds or fails.
 */
using Android.Hardware.Camera2;
using Android.Widget;
using Android.Content;
using Android.OS;
using Android.Hardware.Camera2.Params;
using Android.Views;
using Android.Hardware;
using Android.Media;
using Android.Util;
using Java.Nio;
using Android.Runtime;
using Java.Lang;
using Java.IO;
using Javax.Crypto;
using File = Java.IO.File;

namespace HeartRatePlusII.Droid
{
	public class PreviewCaptureStateCallback : CameraCaptureSession.StateCallback
	{
		GetCameraAccess cameraAccess;

		public  PreviewCaptureStateCallback(GetCameraAccess cameraAcc)
		{
			cameraAccess = cameraAcc;
		}

		/// <summary>
		/// The session has to be stored before startPreview, which sends its repeating request
		/// through previewSession.
		/// </summary>
		public override void OnConfigured(CameraCaptureSession session)
		{
			cameraAccess.previewSession = session;
			cameraAccess.startPreview();
			cameraAccess.cameraOpenCloseLock.Release();
		}

		/// <summary>
		/// The permit comes back first so a later open or close does not block; the toast only
		/// shows when a context exists.
		/// </summary>
		public override void OnConfigureFailed(CameraCaptureSession session)
		{
			cameraAccess.cameraOpenCloseLock.Release();
			if (cameraAccess.context != null)
				Toast.MakeText(cameraAccess.context, "Failed", ToastLength.Short).Show();
		}
	}
}
