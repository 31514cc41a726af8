/*
 * Reads values from each completed preview capture and publishes them as strings in static fields
 * on GetCameraAccess. Process overwrites Exposure, Sensitivity and Message on every frame, so
 * readers only ever see the latest capture. Buffer-lost and failure events go to the base class,
 * and partial results are ignored.
 */
using Android.Hardware.Camera2;
using Android.Views;

namespace HeartRatePlusII.Droid
{
	public class CameraCaptureListener : CameraCaptureSession.CaptureCallback
	{
		public override void OnCaptureCompleted(CameraCaptureSession session, CaptureRequest request, TotalCaptureResult result)
		{
			Process(result);
		}

		public override void OnCaptureBufferLost(CameraCaptureSession session, CaptureRequest request, Surface target, long frameNumber)
		{
			base.OnCaptureBufferLost(session, request, target, frameNumber);
		}

		public override void OnCaptureProgressed(CameraCaptureSession session, CaptureRequest request, CaptureResult partialResult)
		{
		}

		public override void OnCaptureFailed(CameraCaptureSession session, CaptureRequest request, CaptureFailure failure)
		{
			base.OnCaptureFailed(session, request, failure);
		}

		/// <summary>
		/// Message is rebuilt from scratch each call as " AeLock=… BlackLevelLock=… AWBLock=…
		/// AfMode=… ControlMode=… SensorFrameDuration=…", each value taken from this result.
		/// </summary>
		private void Process(CaptureResult result)
		{
			GetCameraAccess.Exposure = ReadValue(result, CaptureResult.SensorExposureTime);
			GetCameraAccess.Sensitivity = ReadValue(result, CaptureResult.SensorSensitivity);

			GetCameraAccess.Message = " AeLock=" + ReadValue(result, CaptureResult.ControlAeLock);
			GetCameraAccess.Message = GetCameraAccess.Message + " BlackLevelLock=" + ReadValue(result, CaptureResult.BlackLevelLock);
			GetCameraAccess.Message = GetCameraAccess.Message + " AWBLock=" + ReadValue(result, CaptureResult.ControlAwbLock);
			GetCameraAccess.Message = GetCameraAccess.Message + " AfMode=" + ReadValue(result, CaptureResult.ControlAfMode);
			GetCameraAccess.Message = GetCameraAccess.Message + " ControlMode=" + ReadValue(result, CaptureResult.ControlMode);
			GetCameraAccess.Message = GetCameraAccess.Message + " SensorFrameDuration=" + ReadValue(result, CaptureResult.SensorFrameDuration);
		}

		/// <summary>
		/// A key missing from the result gives an empty string instead of null, so the
		/// concatenations in Process always produce text.
		/// </summary>
		private static string ReadValue(CaptureResult result, CaptureResult.Key key)
		{
			var value = result.Get(key);
			return value?.ToString() ?? "";
		}
	}
}
