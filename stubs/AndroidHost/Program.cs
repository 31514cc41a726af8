// The start: a short host program that plays Android for the app. It lays out Console.Out as
// Xamarin.Android does, makes the application Context under --data DIR, launches the activity
// marked MainLauncher, runs the main looper, is the devices (camera and strap fed from files) and
// is the screen and the touch, as lines on standard input (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.OS;

namespace StandIns.AndroidHost
{
    public static class Program
    {
        const string Usage = "usage: AndroidHost --data DIR [--camera FILE] [--ble FILE] [--bluetooth off] [--notifications off]";

        static int Main(string[] args)
        {
            var output = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            int code = Run(args, Console.In, output);
            output.Flush();
            Environment.Exit(code);
            return code;
        }

        /// <summary>
        /// Plays the phone on this thread until the commands end with quit; a test runs it in its
        /// own process this way.
        /// </summary>
        public static int Run(string[] args, TextReader input, TextWriter output)
        {
            string data = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--data": data = value; break;
                    case "--camera": HostSettings.CameraFile = Path.GetFullPath(value); break;
                    case "--ble": HostSettings.StrapFile = Path.GetFullPath(value); break;
                    case "--bluetooth": HostSettings.BluetoothOn = value != "off"; break;
                    case "--notifications": HostSettings.NotificationsOn = value != "off"; break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
                i++;
            }
            if (data == null)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            // Xamarin.Android's Console.Out: a synchronized writer around the log writer, whose
            // field "stdout" holds the real output.
            Console.SetOut(new AndroidLogWriter(output));

            // Everything the app keeps lives under DIR; as on Android, the personal folder is the
            // app's files folder.
            data = Path.GetFullPath(data);
            Directory.CreateDirectory(Path.Combine(data, "files"));
            HostSettings.DataFolder = data;
            HostSettings.AssetsFolder = Path.Combine(AppContext.BaseDirectory, "Assets");
            XNamespace android = "http://schemas.android.com/apk/res/android";
            HostSettings.DeclaredPermissions = new HashSet<string>(XDocument.Load(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"))
                .Descendants("uses-permission").Select(p => (string)p.Attribute(android + "name")));
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Path.Combine(data, "files"));
            Application.Context = new Application();

            Looper.PrepareMainLooper();
            SynchronizationContext.SetSynchronizationContext(new SyncContext());
            var phone = new Phone(Assembly.Load("HeartRatePlusII.Droid"));
            new Handler(Looper.MainLooper).Post(phone.Launch);
            new Thread(() => phone.ReadCommands(input)) { IsBackground = true, Name = "input" }.Start();
            Looper.Loop();
            return 0;
        }
    }

    /// <summary>
    /// Xamarin.Android's log writer: the real output sits in its field "stdout", where
    /// GetCameraAccess looks for it.
    /// </summary>
    class AndroidLogWriter : TextWriter
    {
#pragma warning disable IDE0044
        private TextWriter stdout;
#pragma warning restore IDE0044

        public AndroidLogWriter(TextWriter output)
        {
            stdout = output;
        }

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value) => stdout?.Write(value);

        public override void Write(string value) => stdout?.Write(value);

        public override void WriteLine(string value) => stdout?.WriteLine(value);
    }
}
