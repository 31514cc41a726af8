// Stand-in for AndroidX (Xamarin.AndroidX.AppCompat, Xamarin.AndroidX.Core): AppCompatActivity and NotificationManagerCompat.
using Android.Content;
using StandIns;
using Xamarin.Essentials;

namespace AndroidX.AppCompat.App
{
    /// <summary>
    /// Adds nothing to Activity here, unlike AndroidX, whose AppCompatActivity adds action bar and
    /// theme support.
    /// </summary>
    public class AppCompatActivity : Android.App.Activity
    {
    }
}

namespace AndroidX.Core.App
{
    public sealed class NotificationManagerCompat : Java.Lang.Object
    {
        private NotificationManagerCompat() { }

        public static NotificationManagerCompat From(Context context) => new NotificationManagerCompat();

        /// <summary>False with --notifications off, or while POST_NOTIFICATIONS is not granted.</summary>
        public bool AreNotificationsEnabled() =>
            HostSettings.NotificationsOn && new PostNotifications().CheckStatusAsync().Result == PermissionStatus.Granted;

        private class PostNotifications : Permissions.BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.POST_NOTIFICATIONS", true) };
        }
    }
}
