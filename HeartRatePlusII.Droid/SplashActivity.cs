using Android.App;
using Android.Content.PM;
using AndroidX.AppCompat.App;

namespace HeartRatePlusII.Droid
{
    /// <summary>
    /// Demonstrates how to create a splash screen using the <see cref="ActivityAttribute.NoHistory"/> flag in order to prevent
    /// the user from accessing the splash screen again (e.g. on back button presses). If you have an activity that performs some
    /// initialization then you can call that activity directly, see this link:
    /// https://developer.xamarin.com/guides/android/user_interface/splash_screen/#Animated_Splash_Screen__Preserve_
    /// </summary>    
    [Activity(Label = "HeartRate+", MainLauncher = true, NoHistory = true, Icon ="@mipmap/icon", Theme = "@style/splashscreen", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class SplashActivity : AppCompatActivity
    {
        /// <summary>
        /// Starts the main screen on every resume; NoHistory drops this activity once it is left,
        /// so back navigation never returns to the splash.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();
            
            StartActivity(typeof(MainActivity));
        }

    }
}
