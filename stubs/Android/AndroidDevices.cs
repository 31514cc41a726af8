// Not part of Android: the hooks between the Android stand-in and the host program (stubs/AndroidHost) that plays the phone.
using System;
using Android.App;
using Android.Content;

namespace StandIns
{
    public static class AndroidDevices
    {
        private static readonly object gate = new object();

        /// <summary>Context.StartActivity(Type) calls it: the host creates and runs the activity.</summary>
        public static Action<Type> StartActivity;

        /// <summary>Activity.StartActivityForResult calls it: the host shows the chooser and later calls
        /// DispatchActivityResult on the main looper.</summary>
        public static Action<Activity, Intent, int> StartActivityForResult;

        /// <summary>The camera's torch (set by the running capture request's FlashMode).</summary>
        public static bool TorchOn { get; private set; }

        /// <summary>"#RRGGBB", or null before the app sets it.</summary>
        public static string StatusBarColor { get; private set; }

        /// <summary>"#RRGGBB", or null before the app sets it.</summary>
        public static string NavigationBarColor { get; private set; }

        internal static void SetTorch(bool on)
        {
            lock (gate)
            {
                if (TorchOn == on) return;
                TorchOn = on;
                HostSettings.Show(on ? "torch: on" : "torch: off");
            }
        }

        internal static void SetStatusBarColor(string color)
        {
            StatusBarColor = color;
            HostSettings.Show("status bar: " + color);
        }

        internal static void SetNavigationBarColor(string color)
        {
            NavigationBarColor = color;
            HostSettings.Show("navigation bar: " + color);
        }
    }
}
