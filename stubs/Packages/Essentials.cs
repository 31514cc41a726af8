// Stands in for Xamarin.Essentials (its Android flavour): storage, files, permissions with a user prompt, share, launcher and location.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StandIns;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public enum NetworkAccess { Unknown, None, Local, ConstrainedInternet, Internet }

    public enum PermissionStatus { Unknown, Denied, Disabled, Granted, Restricted }

    public enum GeolocationAccuracy { Default, Lowest, Low, Medium, High, Best }

    public class FeatureNotSupportedException : Exception
    {
        public FeatureNotSupportedException(string message) : base(message) { }
    }

    public class FeatureNotEnabledException : Exception
    {
        public FeatureNotEnabledException(string message) : base(message) { }
    }

    public class PermissionException : Exception
    {
        public PermissionException(string message) : base(message) { }
    }

    // A file of "key<TAB>value" lines under DataFolder, with both parts escaped.
    internal static class KeyValueFile
    {
        private static readonly object fileLock = new object();

        public static string Get(string fileName, string key)
        {
            lock (fileLock)
            {
                Read(fileName).TryGetValue(key, out string value);
                return value;
            }
        }

        public static void Set(string fileName, string key, string value)
        {
            lock (fileLock)
            {
                var all = Read(fileName);
                all[key] = value;
                Directory.CreateDirectory(HostSettings.DataFolder);
                File.WriteAllLines(Path.Combine(HostSettings.DataFolder, fileName),
                    all.Select(p => Uri.EscapeDataString(p.Key) + "\t" + Uri.EscapeDataString(p.Value)));
            }
        }

        private static Dictionary<string, string> Read(string fileName)
        {
            var path = Path.Combine(HostSettings.DataFolder, fileName);
            var all = new Dictionary<string, string>();
            if (File.Exists(path))
                foreach (var parts in File.ReadAllLines(path).Select(l => l.Split('\t')).Where(p => p.Length == 2))
                    all[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1]);
            return all;
        }
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values go to a text file under DataFolder with only URL escaping, whereas
        /// Xamarin.Essentials encrypts them with the Android keystore.
        /// </summary>
        public static Task<string> GetAsync(string key) => Task.FromResult(KeyValueFile.Get("securestorage.txt", key));

        public static Task SetAsync(string key, string value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            KeyValueFile.Set("securestorage.txt", key, value);
            return Task.CompletedTask;
        }
    }

    public static class FileSystem
    {
        public static string AppDataDirectory => Folder("files");

        public static string CacheDirectory => Folder("cache");

        private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(HostSettings.DataFolder, name)).FullName;
    }

    public static class Connectivity
    {
        /// <summary>
        /// Always Internet here, whatever the real network state, which Xamarin.Essentials would
        /// report.
        /// </summary>
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Only stored; nothing keeps a screen awake, unlike Xamarin.Essentials.
        /// </summary>
        public static bool KeepScreenOn { get; set; }
    }

    public static class Permissions
    {
        private const string StatusFile = "permissions.txt";

        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().CheckStatusAsync();

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new() =>
            new TPermission().RequestAsync();

        public abstract class BasePermission
        {
            public abstract Task<PermissionStatus> CheckStatusAsync();
            public abstract Task<PermissionStatus> RequestAsync();
        }

        public class BasePlatformPermission : BasePermission
        {
            public virtual (string androidPermission, bool isRuntime)[] RequiredPermissions => new (string, bool)[0];

            private static bool IsGranted((string androidPermission, bool isRuntime) p) => p.isRuntime
                ? KeyValueFile.Get(StatusFile, p.androidPermission) == PermissionStatus.Granted.ToString()
                : HostSettings.DeclaredPermissions.Contains(p.androidPermission);

            public override Task<PermissionStatus> CheckStatusAsync() =>
                Task.FromResult(RequiredPermissions.All(IsGranted) ? PermissionStatus.Granted : PermissionStatus.Denied);

            /// <summary>
            /// Instead of the system dialog, one alert asks about the first missing permission, and
            /// the answer is written to permissions.txt for every missing one, so later checks read
            /// it back.
            /// </summary>
            public override async Task<PermissionStatus> RequestAsync()
            {
                foreach (var p in RequiredPermissions)
                    if (!HostSettings.DeclaredPermissions.Contains(p.androidPermission))
                        throw new PermissionException("You need to declare the permission: " + p.androidPermission + " in your AndroidManifest.xml");
                var missing = RequiredPermissions.Where(p => !IsGranted(p)).ToList();
                if (missing.Count == 0) return PermissionStatus.Granted;
                bool allow = await Device.InvokeOnMainThreadAsync(() =>
                    Application.Current.MainPage.DisplayAlert("HeartRate+", Question(missing[0].androidPermission), "Allow", "Deny"));
                var status = allow ? PermissionStatus.Granted : PermissionStatus.Denied;
                foreach (var p in missing) KeyValueFile.Set(StatusFile, p.androidPermission, status.ToString());
                return status;
            }

            private static string Question(string androidPermission)
            {
                switch (androidPermission)
                {
                    case "android.permission.CAMERA": return "Allow HeartRate+ to take pictures and record video?";
                    case "android.permission.ACCESS_COARSE_LOCATION":
                    case "android.permission.ACCESS_FINE_LOCATION": return "Allow HeartRate+ to access this device's location?";
                    case "android.permission.POST_NOTIFICATIONS": return "Allow HeartRate+ to send you notifications?";
                    default: return "Allow HeartRate+ to use " + androidPermission + "?";
                }
            }
        }

        public class Camera : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.CAMERA", true) };
        }

        public class LocationWhenInUse : BasePlatformPermission
        {
            public override (string androidPermission, bool isRuntime)[] RequiredPermissions =>
                new[] { ("android.permission.ACCESS_COARSE_LOCATION", true), ("android.permission.ACCESS_FINE_LOCATION", true) };
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        /// <summary>
        /// Shows a line in place of the system share sheet.
        /// </summary>
        public static Task RequestAsync(ShareFileRequest request)
        {
            HostSettings.Show("share: " + request.Title + " " + request.File.FullPath);
            return Task.CompletedTask;
        }
    }

    public static class Launcher
    {
        /// <summary>
        /// Shows a line instead of opening the URI in another app.
        /// </summary>
        public static Task OpenAsync(Uri uri)
        {
            HostSettings.Show("launcher: " + uri);
            return Task.CompletedTask;
        }
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; }
        public TimeSpan Timeout { get; }
    }

    public class Location
    {
        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public DateTimeOffset Timestamp { get; } = DateTimeOffset.Now;
    }

    public static class Geolocation
    {
        // No GPS receiver here: once the permission is given, a fixed place is reported with the current time.
        public static async Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != PermissionStatus.Granted)
                throw new PermissionException("Permission request was denied: LocationWhenInUse");
            return new Location(0, 0);
        }
    }
}
