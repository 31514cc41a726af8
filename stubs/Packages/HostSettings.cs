// Not a package: what the host program (stubs/AndroidHost) tells the stand-ins at the start, and
// the one way they show on the screen what a phone would show (a line per event).
using System;
using System.Collections.Generic;

namespace StandIns
{
    public static class HostSettings
    {
        /// <summary>Everything the app keeps lives under this folder (--data DIR).</summary>
        public static string DataFolder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "HeartRatePlusII");

        /// <summary>002's Assets folder: pages and sounds the app opens by asset name.</summary>
        public static string AssetsFolder;

        /// <summary>--camera FILE: one mean brightness per line, 30 frames a second.</summary>
        public static string CameraFile;

        /// <summary>--ble FILE: one RR interval in ms per line, sent by the strap.</summary>
        public static string StrapFile;

        /// <summary>False with --bluetooth off.</summary>
        public static bool BluetoothOn = true;

        /// <summary>False with --notifications off.</summary>
        public static bool NotificationsOn = true;

        /// <summary>The permissions AndroidManifest.xml declares.</summary>
        public static ICollection<string> DeclaredPermissions = new HashSet<string>();

        private static readonly object showLock = new object();

        /// <summary>Shows one line on the screen, such as a toast, a notification or a sound.</summary>
        public static void Show(string line)
        {
            lock (showLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }
}
