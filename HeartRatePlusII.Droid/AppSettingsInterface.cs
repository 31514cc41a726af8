/*
 * Opens the system app-details settings screen for a fixed package name, started from the
 * application context.
 */
using Android.Content;
using Android.Net;
using HeartRatePlusII.Droid;

namespace HeartRatePlusII.Droid
{
    public class AppSettingsInterface : IAppSettingsHelper
    {

        public AppSettingsInterface()
        {
        }

        public void OpenAppSettings()
        {
            Intent intent = new Intent("android.settings.APPLICATION_DETAILS_SETTINGS");
            // Starting an activity from a non-activity context needs the new-task flag.
            intent.AddFlags(ActivityFlags.NewTask);
            intent.SetData(Uri.FromParts("package", "it.ixsavio.heartrate", null));

            Android.App.Application.Context.StartActivity(intent);
        }

    }
}
