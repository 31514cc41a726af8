// Part of the start (stubs/AndroidHost): the phone's side of the app's life. It starts the
// activities, passes the activity's pause, stop and restart on, answers alerts and the picture
// chooser, and runs the typed commands on the main looper.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace StandIns.AndroidHost
{
    class Phone
    {
        readonly Assembly app;
        readonly Handler main = new Handler(Looper.MainLooper);
        readonly List<AlertArguments> dialogs = new List<AlertArguments>();
        readonly ManualResetEventSlim loaded = new ManualResetEventSlim();
        Activity current;
        Activity chooserActivity;
        int chooserRequest;
        bool stopped;
        Screen screen;

        public Phone(Assembly app)
        {
            this.app = app;
        }

        /// <summary>Starts the activity marked MainLauncher, as the launcher does.</summary>
        public void Launch()
        {
            // Alerts are only queued here for the command reader to show and answer, where Forms
            // on Android shows each one as a native dialog.
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, alert) => dialogs.Add(alert));
            AndroidDevices.StartActivity = type => main.Post(() => StartActivity(type));
            // Opening the chooser only records the caller here: the caller is not paused or
            // stopped, unlike on Android, where the chooser covers it and the result arrives
            // before it resumes.
            AndroidDevices.StartActivityForResult = (activity, intent, request) =>
            {
                chooserActivity = activity;
                chooserRequest = request;
            };
            StartActivity(app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true));
        }

        void StartActivity(Type type)
        {
            var previous = current;
            var activity = (Activity)Activator.CreateInstance(type);
            previous?.PerformPause();
            activity.PerformCreate(null);
            activity.PerformStart();
            activity.PerformResume();
            current = activity;
            if (previous != null)
            {
                previous.PerformStop();
                if (previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    previous.PerformDestroy();
            }
            if (screen == null && Xamarin.Forms.Application.Current != null)
            {
                screen = new Screen(activity);
                screen.Refresh();
                loaded.Set();
            }
        }

        /// <summary>Reads the commands, runs each on the main looper and then shows the screen.</summary>
        public void ReadCommands(TextReader input)
        {
            loaded.Wait();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                Console.Out.WriteLine("> " + line);
                string[] words = line.Split(' ', 2);
                string rest = words.Length > 1 ? words[1].Trim() : "";
                if (words[0] == "wait")
                {
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)));
                    OnMain(Show);
                    continue;
                }
                if (words[0] == "quit")
                    break;
                OnMain(() => Run(words[0], rest));
                Thread.Sleep(400);
                OnMain(Show);
            }
            OnMain(() =>
            {
                if (!stopped)
                    Sleep();
                Console.Out.Flush();
                Looper.MainLooper.Quit();
            });
        }

        void OnMain(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                main.Post(() =>
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        void Run(string command, string rest)
        {
            // An open alert or chooser is modal, as on a phone: nothing beneath it can be touched.
            var alert = dialogs.LastOrDefault();
            if (alert != null && command == "tap" && (rest == alert.Accept || rest == alert.Cancel))
                command = "answer";
            var acts = alert != null ? new[] { "answer", "back", "screen", "sleep", "resume" }
                : chooserActivity != null ? new[] { "pick", "back", "screen", "sleep", "resume" } : null;
            if (acts != null && !acts.Contains(command))
            {
                Report(alert != null ? "an alert is open: answer it" : "a chooser is open: pick a picture, or pick to cancel");
                return;
            }
            switch (command)
            {
                case "screen":
                    break;
                case "tap":
                    Report(screen.Tap(rest));
                    break;
                case "answer":
                    Answer(rest);
                    break;
                case "swipe":
                    string[] swipe = rest.Split(' ', 2);
                    var direction = swipe[0] == "left" ? SwipeDirection.Left : swipe[0] == "right" ? SwipeDirection.Right : (SwipeDirection)0;
                    Report(direction == 0 || swipe.Length < 2 ? "swipe: say left or right and a text" : screen.Swipe(swipe[1], direction));
                    break;
                case "drag":
                    int space = rest.LastIndexOf(' ');
                    Report(space < 0 || !double.TryParse(rest.Substring(space + 1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double dx)
                        ? "drag: say a text and a distance" : screen.Drag(rest.Substring(0, space), dx));
                    break;
                case "time":
                    Report(TimeSpan.TryParse(rest, out TimeSpan time) ? screen.SetTime(time) : "time: say HH:MM");
                    break;
                case "pick":
                    Pick(rest);
                    break;
                case "tab":
                    Report(int.TryParse(rest, out int tab) ? screen.Tab(tab) : "tab: say a number");
                    break;
                // With nothing to go back to, this only reports, unlike Android, where an
                // unhandled back passes to the activity, which by default finishes it or moves its
                // task to the back.
                case "back":
                    if (alert != null)
                        Answer(alert.Cancel ?? alert.Accept);
                    else if (chooserActivity != null)
                        Pick("");
                    else if (!Xamarin.Forms.Application.Current.MainPage.SendBackButtonPressed())
                        Report("back: nothing to go back to");
                    break;
                case "sleep":
                    if (!stopped)
                        Sleep();
                    break;
                case "resume":
                    if (stopped)
                    {
                        stopped = false;
                        current.PerformRestart();
                        current.PerformStart();
                        current.PerformResume();
                    }
                    break;
                default:
                    Report("unknown command: " + command);
                    break;
            }
        }

        void Sleep()
        {
            stopped = true;
            current.PerformPause();
            current.PerformStop();
        }

        static void Report(string message)
        {
            if (message != null)
                Console.Out.WriteLine(message);
        }

        void Answer(string text)
        {
            var alert = dialogs.LastOrDefault();
            if (alert != null && (text == alert.Accept || text == alert.Cancel))
            {
                dialogs.Remove(alert);
                alert.SetResult(text == alert.Accept);
                return;
            }
            Report(alert == null ? "answer: no alert is open" : "answer: the alert has no " + text);
        }

        /// <summary>The picture chooser's answer: a picture file, or nothing to cancel.</summary>
        void Pick(string file)
        {
            if (chooserActivity == null)
            {
                Report("pick: no chooser is open");
                return;
            }
            var activity = chooserActivity;
            int request = chooserRequest;
            chooserActivity = null;
            Intent data = null;
            var result = Result.Canceled;
            if (file.Length > 0)
            {
                data = new Intent { Data = Android.Net.Uri.Parse("file://" + Path.GetFullPath(file)) };
                result = Result.Ok;
            }
            main.Post(() => activity.DispatchActivityResult(request, result, data));
        }

        void Show()
        {
            screen.Refresh();
            screen.Print(Console.Out);
            foreach (var alert in dialogs)
                Console.Out.WriteLine("alert: " + string.Join(" | ", new[] { alert.Title, alert.Message }.Where(t => !string.IsNullOrEmpty(t)))
                    + "  " + string.Join(" ", new[] { alert.Accept, alert.Cancel }.Where(t => t != null).Select(t => "[" + t + "]")));
            if (chooserActivity != null)
                Console.Out.WriteLine("chooser: pick a picture (pick FILE, or pick to cancel)");
            if (AndroidDevices.StatusBarColor != null)
                Console.Out.WriteLine("status bar " + AndroidDevices.StatusBarColor);
            if (Xamarin.Essentials.DeviceDisplay.KeepScreenOn)
                Console.Out.WriteLine("screen kept on");
            Console.Out.WriteLine(AndroidDevices.TorchOn ? "torch on" : "torch off");
            int shown = Plugin.LocalNotification.LocalNotificationCenter.Current.ShownNotifications.Count;
            if (shown > 0)
                Console.Out.WriteLine("notifications shown: " + shown);
            Console.Out.WriteLine("---");
        }
    }
}
