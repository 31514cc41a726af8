// Stands in for Microsoft.AppCenter, Microsoft.AppCenter.Analytics and Microsoft.AppCenter.Crashes: a local log file instead of the service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using StandIns;

namespace Microsoft.AppCenter
{
    public enum LogLevel { Verbose, Debug, Info, Warn, Error, Assert, None }

    public static class AppCenter
    {
        private static readonly object logLock = new object();

        public static LogLevel LogLevel { get; set; } = LogLevel.Assert;
        public static string CountryCode { get; private set; }

        public static void SetCountryCode(string countryCode) => CountryCode = countryCode;

        /// <summary>
        /// The app secret is ignored here; the real SDK uses it to identify the app to the service.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
            if (services.Contains(typeof(Analytics.Analytics))) Analytics.Analytics.Started = true;
            if (services.Contains(typeof(Crashes.Crashes))) Crashes.Crashes.Start();
        }

        internal static void Log(string line)
        {
            lock (logLock)
            {
                Directory.CreateDirectory(HostSettings.DataFolder);
                File.AppendAllText(Path.Combine(HostSettings.DataFolder, "appcenter.log"), line + "\n");
            }
        }

        internal static string Format(IDictionary<string, string> properties) =>
            "{" + string.Join(", ", (properties ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value)) + "}";
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        private static bool enabled = true;
        internal static bool Started;

        public static Task SetEnabledAsync(bool enabled)
        {
            Analytics.enabled = enabled;
            return Task.CompletedTask;
        }

        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
            if (Started && enabled) AppCenter.Log("event " + name + " " + AppCenter.Format(properties));
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public enum UserConfirmation { DontSend, Send, AlwaysSend }

    public delegate bool ShouldAwaitUserConfirmationCallback();

    public static class Crashes
    {
        private static bool enabled = true, hooked, crashedLastSession;

        public static ShouldAwaitUserConfirmationCallback ShouldAwaitUserConfirmation { get; set; }

        private static string PendingFile => Path.Combine(HostSettings.DataFolder, "appcenter", "pending.txt");

        internal static void Start()
        {
            if (!hooked)
            {
                hooked = true;
                // This hook and NotifyUserConfirmation ignore Crashes.SetEnabledAsync, whereas a
                // disabled Crashes in App Center keeps and sends no report.
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    var ex = e.ExceptionObject as Exception;
                    if (ex == null) return;
                    Directory.CreateDirectory(Path.GetDirectoryName(PendingFile));
                    File.WriteAllText(PendingFile, ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n");
                };
            }
            if (!File.Exists(PendingFile)) return;
            crashedLastSession = true;
            var ask = ShouldAwaitUserConfirmation;
            if (ask == null || !ask()) NotifyUserConfirmation(UserConfirmation.Send);
        }

        public static Task SetEnabledAsync(bool enabled)
        {
            Crashes.enabled = enabled;
            return Task.CompletedTask;
        }

        public static Task<bool> HasCrashedInLastSessionAsync() => Task.FromResult(crashedLastSession);

        public static void NotifyUserConfirmation(UserConfirmation confirmation)
        {
            if (!File.Exists(PendingFile)) return;
            if (confirmation == UserConfirmation.DontSend)
                AppCenter.Log("crash report dropped");
            else
                AppCenter.Log("crash report sent: " + File.ReadLines(PendingFile).FirstOrDefault());
            File.Delete(PendingFile);
        }

        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            if (enabled) AppCenter.Log("error " + exception.GetType().FullName + ": " + exception.Message + " " + AppCenter.Format(properties));
        }
    }
}
