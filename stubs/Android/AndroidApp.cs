// Stand-in for Mono.Android: Android.App (Application, Activity and its lifecycle, ActivityAttribute, Result, SyncContext).
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using StandIns;

namespace Android.App
{
    /// <summary>
    /// This stub's Result has only Canceled and Ok, while Android's also defines FirstUser, 1, the
    /// first value for custom result codes.
    /// </summary>
    public class Application : Context
    {
        private static Context context;

        /// <summary>The application Context; the host sets it at the start.</summary>
        public static Context Context
        {
            get
            {
                if (Volatile.Read(ref context) == null) Interlocked.CompareExchange(ref context, new Application(), null);
                return context;
            }
            set => Volatile.Write(ref context, value);
        }
    }

    public enum Result
    {
        Canceled = 0,
        Ok = -1,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
    }

    /// <summary>The lifecycle methods are protected; the host drives them through the Perform*/Dispatch* methods, as Android's Instrumentation does.</summary>
    public class Activity : Context
    {
        public Activity()
        {
            Window = new Window(this);
        }

        public Window Window { get; }

        /// <summary>
        /// These lifecycle bodies are empty in this stub, so an override that skips the base call
        /// goes unnoticed, unlike Android, which throws SuperNotCalledException when OnCreate,
        /// OnStart, OnResume and the like do not reach the base method.
        /// </summary>
        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnRestart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults) { }

        /// <summary>The host shows the chooser and later calls DispatchActivityResult on the main looper.</summary>
        public void StartActivityForResult(Intent intent, int requestCode)
        {
            (AndroidDevices.StartActivityForResult ?? throw new InvalidOperationException("The host has not set AndroidDevices.StartActivityForResult."))(this, intent, requestCode);
        }

        public void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);
        public void PerformStart() => OnStart();
        public void PerformRestart() => OnRestart();
        public void PerformResume() => OnResume();
        public void PerformPause() => OnPause();
        public void PerformStop() => OnStop();
        public void PerformDestroy() => OnDestroy();
        public void DispatchActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    /// <summary>The UI thread's SynchronizationContext: posts to the main looper; Send runs inline on the main thread, else posts and waits.</summary>
    public sealed class SyncContext : SynchronizationContext
    {
        private static Handler MainHandler => new Handler(Looper.MainLooper ?? throw new InvalidOperationException("No main looper."));

        public override SynchronizationContext CreateCopy() => new SyncContext();

        public override void Post(SendOrPostCallback d, object state) => MainHandler.Post(() => d(state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Looper.MyLooper() != null && Looper.MyLooper() == Looper.MainLooper)
            {
                d(state);
                return;
            }
            ExceptionDispatchInfo error = null;
            using (var done = new ManualResetEventSlim())
            {
                bool posted = MainHandler.Post(() =>
                {
                    try { d(state); }
                    catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
                    finally { done.Set(); }
                });
                if (!posted) throw new InvalidOperationException("The main looper has quit.");
                done.Wait();
            }
            error?.Throw();
        }
    }
}
