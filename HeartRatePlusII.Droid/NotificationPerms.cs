/*
 * Declares the Android notification-posting permission as a runtime permission so
 * Xamarin.Essentials can check and request it.
 */
using System.Collections.Generic;
using Android;
using Xamarin.Essentials;

namespace HeartRatePlusII.Droid
{
    public class NotificationPerms : Xamarin.Essentials.Permissions.BasePlatformPermission
    {
        public override (string androidPermission, bool isRuntime)[] RequiredPermissions => new List<(string androidPermission, bool isRuntime)>
        {
            (Android.Manifest.Permission.PostNotifications, true),
        }.ToArray();
    }
}
