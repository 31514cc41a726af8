using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Xamarin.Forms;

namespace HeartRatePlusII.Droid
{
    /// <summary>
    /// Started by SplashActivity. It sets up Xamarin.Forms, registers the platform services that
    /// carry no Dependency attribute and loads the shared App.
    /// </summary>
    [Activity(Label = "HeartRate+", Icon = "@mipmap/icon", Theme = "@style/MainTheme", MainLauncher = false, ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        /// <summary>
        /// Camera frames queued by ImageAvailableListener and read, oldest first, by
        /// GetCameraAccess.ReadAvRed.
        /// </summary>
        public static List<Frame> AvarageRed = new List<Frame>();

        public static readonly int PickImageId = 1000;

        /// <summary>
        /// Set by PicturePickerImplementation for each pick and completed in OnActivityResult.
        /// </summary>
        public TaskCompletionSource<Stream> PickImageTaskCompletionSource { set; get; }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            // The pages size themselves from the screen in device-independent units.
            var metrics = Resources.DisplayMetrics;
            App.ScreenWidth = (int)(metrics.WidthPixels / metrics.Density);
            App.ScreenHeight = (int)(metrics.HeightPixels / metrics.Density);

            // App() sets the status bar colour, so the activity must be known before it is built.
            StatusBar.Activity = this;

            DependencyService.Register<IGetVariables, GetVariables>();
            DependencyService.Register<IGetBLE, GetBLE>();
            DependencyService.Register<IGetCameraAccess, GetCameraAccess>();
            DependencyService.Register<IAppSettingsHelper, AppSettingsInterface>();
            DependencyService.Register<INotificationsInterface, NotificationsInterface>();

            LoadApplication(new App());

            // From Android 13 the reminders show only once POST_NOTIFICATIONS is granted.
            _ = Xamarin.Essentials.Permissions.RequestAsync<NotificationPerms>();
        }

        /// <summary>
        /// Completes the picture pick; a cancelled pick gives null.
        /// </summary>
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent intent)
        {
            base.OnActivityResult(requestCode, resultCode, intent);

            if (requestCode == PickImageId)
            {
                if ((resultCode == Result.Ok) && (intent != null))
                {
                    PickImageTaskCompletionSource.SetResult(ContentResolver.OpenInputStream(intent.Data));
                }
                else
                {
                    PickImageTaskCompletionSource.SetResult(null);
                }
            }
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);

            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
