// Stand-in for Mono.Android: Android.Content (Context, Intent, shared preferences, ContentResolver), Android.Content.Res (AssetManager, Resources) and Android.Content.PM.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Content.Res;
using Android.Hardware.Camera2;
using StandIns;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string CameraService = "camera";

        /// <summary>
        /// Only the camera name gives a service in this stub, and any other name gives null;
        /// Android also returns its other system services, such as the window or notification
        /// manager, for their names.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == CameraService ? CameraManager.Instance : null;

        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode) => SharedPreferences.Get(name);

        public AssetManager Assets => AssetManager.Instance;

        public ContentResolver ContentResolver => ContentResolver.Instance;

        public Resources Resources => Resources.Instance;

        /// <summary>Only activity types can be started (the host creates and runs them).</summary>
        public void StartActivity(Type type)
        {
            (AndroidDevices.StartActivity ?? throw new InvalidOperationException("The host has not set AndroidDevices.StartActivity."))(type);
        }

        /// <summary>Any other screen (e.g. the app-settings screen) is shown as a line.</summary>
        public void StartActivity(Intent intent)
        {
            // Nothing is launched here: the action and data are only shown as a line, whereas
            // Android starts whatever activity matches the intent.
            HostSettings.Show(("intent: " + intent.Action + " " + intent.Data).TrimEnd());
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
    }

    public enum FileCreationMode
    {
        Private = 0,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        public Intent(string action) { Action = action; }

        public string Action { get; private set; }
        public string Type { get; private set; }
        public Android.Net.Uri Data { get; set; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetAction(string action) { Action = action; return this; }

        /// <summary>A chooser intent carrying the target (ExtraIntent) and the title (ExtraTitle).</summary>
        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.extras[ExtraIntent] = target;
            chooser.extras[ExtraTitle] = title;
            return chooser;
        }

        public string GetStringExtra(string name) => extras.TryGetValue(name, out object v) ? v as string : null;
        public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out object v) ? v as Java.Lang.Object : null;
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        bool Commit();
    }

    /// <summary>One object per name, kept in DataFolder/shared_prefs/NAME.xml and loaded on first use.</summary>
    internal sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        private static readonly Dictionary<string, SharedPreferences> all = new Dictionary<string, SharedPreferences>();
        private readonly object gate = new object();
        private readonly string path;
        private readonly Dictionary<string, string> map = new Dictionary<string, string>();

        private SharedPreferences(string name)
        {
            path = Path.Combine(HostSettings.DataFolder, "shared_prefs", name + ".xml");
            if (File.Exists(path))
                foreach (XElement e in XDocument.Load(path).Root.Elements("string"))
                    map[(string)e.Attribute("name")] = e.Value;
        }

        internal static SharedPreferences Get(string name)
        {
            lock (all)
            {
                if (!all.TryGetValue(name, out SharedPreferences p)) all[name] = p = new SharedPreferences(name);
                return p;
            }
        }

        public string GetString(string key, string defValue)
        {
            lock (gate) return map.TryGetValue(key, out string v) ? v : defValue;
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        private void Commit(Dictionary<string, string> changes)
        {
            lock (gate)
            {
                foreach (var c in changes)
                {
                    if (c.Value == null) map.Remove(c.Key);
                    else map[c.Key] = c.Value;
                }
                var doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                    new XElement("map", map.Select(kv => new XElement("string", new XAttribute("name", kv.Key), kv.Value))));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                doc.Save(temp);
                File.Move(temp, path, true);
            }
        }

        private sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly SharedPreferences owner;
            private readonly Dictionary<string, string> staged = new Dictionary<string, string>();
            public Editor(SharedPreferences owner) { this.owner = owner; }

            public ISharedPreferencesEditor PutString(string key, string value)
            {
                lock (staged) staged[key] = value;
                return this;
            }

            public bool Commit()
            {
                Dictionary<string, string> changes;
                lock (staged)
                {
                    changes = new Dictionary<string, string>(staged);
                    staged.Clear();
                }
                owner.Commit(changes);
                // This is always true here, and a failed write throws out of owner.Commit instead;
                // Android's commit reports a failed write to storage by returning false.
                return true;
            }
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
        internal static readonly ContentResolver Instance = new ContentResolver();
        private ContentResolver() { }

        /// <summary>Opens the local file the uri names: "file://..." or a plain path.</summary>
        public Stream OpenInputStream(Android.Net.Uri uri)
        {
            string text = uri.ToString();
            string path = text.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new System.Uri(text).LocalPath : text;
            return File.OpenRead(path);
        }
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        internal static readonly AssetManager Instance = new AssetManager();
        private AssetManager() { }

        /// <summary>Opens HostSettings.AssetsFolder/path.</summary>
        public Stream Open(string fileName)
        {
            string folder = HostSettings.AssetsFolder;
            string path = folder == null ? null : Path.Combine(folder, fileName);
            if (path == null || !File.Exists(path)) throw new FileNotFoundException(fileName, fileName);
            return File.OpenRead(path);
        }
    }

    public class Resources : Java.Lang.Object
    {
        internal static readonly Resources Instance = new Resources();
        private Resources() { }

        /// <summary>A phone: 1080 x 2160 px at density 2.625.</summary>
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics { WidthPixels = 1080, HeightPixels = 2160, Density = 2.625f };
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1,
    }

    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0,
    }
}
