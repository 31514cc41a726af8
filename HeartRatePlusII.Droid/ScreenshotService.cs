/*
 * Draws the current window's root view into an ARGB bitmap of the same size and returns it as PNG
 * bytes. If any step throws, it returns null instead.
 */
using System;
using System.IO;
using Android.App;
using Android.Graphics;
using HeartRatePlusII.Droid;

[assembly: Xamarin.Forms.Dependency(typeof(ScreenshotService))]
namespace HeartRatePlusII.Droid
{
    public class ScreenshotService : IScreenshotService
    {

        public byte[] Capture()
        {
            try
            {
                var view = _currentActivity.Window.DecorView.RootView;
                // A view that has not been laid out has zero width or height, so CreateBitmap
                // throws and the method returns null.
                using (var screenshot = Bitmap.CreateBitmap(view.Width, view.Height, Bitmap.Config.Argb8888))
                {
                    var canvas = new Canvas(screenshot);
                    view.Draw(canvas);
                    using (var stream = new MemoryStream())
                    {
                        // PNG is lossless, so the encoder ignores the quality value of 90.
                        screenshot.Compress(Bitmap.CompressFormat.Png, 90, stream);
                        return stream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                var message = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Read once when the service is constructed, so later captures keep using this activity
        /// even if StatusBar.Activity changes.
        /// </summary>
        private readonly Activity _currentActivity = StatusBar.Activity;
    }
}
