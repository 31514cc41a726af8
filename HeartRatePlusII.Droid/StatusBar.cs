/*
 * Lets shared code recolor both the status bar and the navigation bar of one stored activity. Both
 * bars get either light gray or a dark gray of RGB 50, 50, 50.
 */
using Android.App;
using Android.Graphics;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Dependency(typeof(HeartRatePlusII.Droid.StatusBar))]
namespace HeartRatePlusII.Droid {
    internal class StatusBar : IStatusBar
    {
        /// <summary>
        /// Static and settable from anywhere. The picker and screenshot services also read it, so
        /// it must hold an activity before any of them is used.
        /// </summary>
        public static Activity Activity { get; set; }

        public void SetStatusBarLighter()
        {
            var color = Xamarin.Forms.Color.LightGray.ToAndroid();
            Activity.Window.SetNavigationBarColor(color);
            Activity.Window.SetStatusBarColor(color);
        }

        public void SetStatusBarDarker()
        {
            var color = Xamarin.Forms.Color.FromRgb(50, 50, 50).ToAndroid();
            Activity.Window.SetNavigationBarColor(color);
            Activity.Window.SetStatusBarColor(color);
        }

    }
}
