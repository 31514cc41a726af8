// Stand-in for the Android-only part of Xamarin.Essentials: Platform.Init and the permission
// result hook. The Essentials stand-in (stubs/Packages) asks for permissions with an alert on the
// current page, so no Android permission result is ever pending here.
using Android.App;
using Android.Content.PM;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity { get; private set; }

        public static void Init(Activity activity, Bundle bundle)
        {
            CurrentActivity = activity;
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }
    }
}
