// Stand-in for AndroidX (Xamarin.AndroidX.AppCompat, Xamarin.AndroidX.Core): AppCompatActivity and NotificationManagerCompat.
using Android.Content;
using StandIns;

namespace AndroidX.AppCompat.App
{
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

        /// <summary>HostSettings.NotificationsOn (false with --notifications off).</summary>
        public bool AreNotificationsEnabled() => HostSettings.NotificationsOn;
    }
}
