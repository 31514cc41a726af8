/*
 * Reports whether the user currently allows notifications for this app, using
 * NotificationManagerCompat on the application context.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Core.App;

namespace HeartRatePlusII.Droid
{
    public class NotificationsInterface : INotificationsInterface
    {
        public bool registeredForNotifications()
        {
            return NotificationManagerCompat.From(Application.Context).AreNotificationsEnabled();
        }

       
    }
}
