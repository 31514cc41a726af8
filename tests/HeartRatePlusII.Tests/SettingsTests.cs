/*
 * Drives the app end to end through Phone. Each SettingsTests case runs the host on a fresh data
 * folder with a command script, then checks the printed screens through Phone.After, along with
 * the preferences, secure values, archives and logs left behind. Some cases run the host twice on
 * one folder, so the second run sees what the first one stored. ReminderScheduleTests calls
 * App.RicaricaPromemoria directly. DependencyService serves it Fakes, which answers the preference
 * and permission queries, and the test reads the outcome from LocalNotificationCenter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Plugin.LocalNotification;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using R = HeartRatePlusII.Resources.AppResource;

namespace HeartRatePlusII.Tests
{
    /// <summary>D. Settings (tab 2) and its pages, E. Help (tab 3), through the host; then the rules they rest on.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// The heading a sub-page shows: R.String3, then " &gt; ", then the text of the row that
        /// opened it.
        /// </summary>
        static string Page(string name) => R.String3 + " > " + name;

        /// <summary>Starts a camera session on the pulse file (first tap asks the permission) and stops it after SECONDS.</summary>
        static string Session(Phone phone, string before, int seconds) =>
            phone.Run(before + "tab 0; " + Phone.StartSession + "; wait " + seconds + "; tap BPM:", "--camera", phone.Write("pulse.txt", Phone.Camera(Phone.Paced(72, 60))));

        [Fact]
        public void OverviewShowsTheSummariesAndEachRowOpensItsPage()
        {
            using (var phone = new Phone())
            {
                // Each row is tapped and then left with back, so the screen after "tap row" is
                // that row's page. One further back on the overview comes before the privacy tap,
                // making seven backs in all.
                var rows = new[] { R.String23, R.String21, R.String15, R.String49, R.String50, R.String69 };
                string output = phone.Run(Phone.FirstStart + "; tab 2; " + string.Join("; ", rows.Select(r => "tap " + r + "; back")) + "; back; tap " + R.String120);

                // The data folder is new, so these summaries are the ones a first start shows.
                string overview = Phone.After(output, "tab 2");
                Assert.Contains(R.scelta1 + ", " + R.flash + " " + R.yes, overview);
                Assert.Contains(R.opzionebilanciato + " 1 :  40% 10% 40% 10%", overview);
                Assert.Contains(R.bluTitolo + ", " + R.predefinita, overview);
                Assert.Contains(R.rumoreBattito + " " + R.no + ", " + R.guidaAudio + " " + R.yes, overview);
                Assert.Contains("\n" + R.disabilitato + "\n", overview);
                Assert.Contains(App.versione, overview);
                foreach (var row in rows)
                    Assert.Contains(Page(row), Phone.After(output, "tap " + row));
                // First start ticks only R.String124 through Phone.PrivacyPage, so the R.String122
                // box is still empty.
                Assert.Contains(R.String122 + "  [ ]", Phone.After(output, "tap " + R.String120));
                // The seventh back is the extra one pressed on the overview itself, which still
                // shows the version afterwards.
                Assert.Contains(App.versione, Phone.After(output, "back", rows.Length + 1));
            }
        }

        [Fact]
        public void BreathingPresetsAreSavedAndShownInTheOverview()
        {
            using (var phone = new Phone())
            {
                // Presets are picked in this order, so the kth back returns to an overview showing
                // the kth preset. The last pick, preset 1, is what tab 0 and the stored preference
                // end with.
                var presets = new[] { R.String34, R.String35, R.String36 + " 2", R.String36 + " 1" };
                string output = phone.Run(Phone.FirstStart + "; tab 2; " + string.Join("; ", presets.Select(p => "tap " + R.String21 + "; tap " + p + "; back")) + "; tab 0");

                Assert.Contains(R.opzionerelax + " :  24% 4% 48% 24%", Phone.After(output, "back", 1));
                Assert.Contains(R.opzioneenergia + " :  35% 24% 35% 6%", Phone.After(output, "back", 2));
                Assert.Contains(R.opzionebilanciato + " 2 :  50% 0% 50% 0%", Phone.After(output, "back", 3));
                Assert.Contains(R.opzionebilanciato + " 1 :  40% 10% 40% 10%", Phone.After(output, "back", 4));
                Assert.Contains(R.String36 + " 1 : 10 s", Phone.After(output, "tab 0"));
                Assert.Equal("Bilanciato", phone.Pref("CicloRespiro"));
            }
        }

        [Fact]
        public void CustomBreathingMarkerStopsAtTwentyPercentAndTheNextSessionUsesIt()
        {
            using (var phone = new Phone())
            {
                // Session measures a 72 BPM pulse file for 17 s and writes one archive holding the
                // custom shares chosen just before.
                string output = Session(phone, Phone.FirstStart + "; tab 2; tap " + R.String21 + "; tap " + R.String14 + "; drag barraFrecciaDown.png -1000; back; ", 17);

                string dragged = Phone.After(output, "drag barraFrecciaDown.png -1000");
                // A drag far past the range stops R.String38 at 20 %. The four shares still add to
                // 100, as 20+30+25+25 in the summary shows.
                Assert.Contains(R.String38 + " :  20 %", dragged);
                Assert.Contains(R.String39 + " :  30 %", dragged);
                Assert.Contains(R.String14 + "  20% - 30% - 25% - 25%", Phone.After(output, "back"));
                Assert.Equal("20", phone.Pref("InspirazionePers"));
                Assert.Equal("30", phone.Pref("Pausa1Pers"));
                string archive = File.ReadAllText(phone.Archives.Single());
                Assert.Contains("BREATH-TYPE\t" + R.String14 + "\n", archive);
                // T1 to T4 hold the four shares in the order the summary lists them, each on its
                // own H line.
                Assert.Contains("BREATH-T1\t20\nH\tBREATH-T2\t30\nH\tBREATH-T3\t25\nH\tBREATH-T4\t25\n", archive);
            }
        }

        [Fact]
        public void AppearanceSchemeRecoloursTheStatusBarAndTheChosenPictureIsKept()
        {
            using (var phone = new Phone())
            {
                string picture = Path.Combine(phone.Data, "mine.png");
                File.WriteAllBytes(picture, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4z8AAAAMBAQDJ/pLvAAAAAElFTkSuQmCC"));
                // custom reaches the picture chooser in three taps. The first pick gives no path
                // and so cancels, leaving both default images listed. The second pick supplies the
                // file.
                string custom = "tap " + R.String72 + "; tap " + R.String73 + "; tap GalleryOverlap.png; ";
                string output = phone.Run(Phone.FirstStart + "; tab 2; tap " + R.String15 + "; tap " + R.String30 + "; tap " + R.String29 + "; "
                    + custom + "pick; " + custom + "pick " + picture + "; back");

                Assert.Contains("status bar: #D3D3D3", Phone.After(output, "tap " + R.String29));
                string cancelled = Phone.After(output, "pick");
                Assert.Contains(R.String72 + "  (more2xblack.png)", cancelled);
                Assert.Contains("(HeartBackground.png)", cancelled);
                Assert.Contains("[picture]", Phone.After(output, "pick " + picture));
                Assert.Contains(R.bianco + ", " + R.personalizzata, Phone.After(output, "back"));
                Assert.Equal("bianco", phone.Pref("CombinazioneColoriScelta"));
                Assert.Equal("custom", phone.Pref("ImmagineSfondoScelta"));
                // The chosen picture is copied byte for byte into the files folder under a fixed
                // name.
                Assert.Equal(File.ReadAllBytes(picture), File.ReadAllBytes(Path.Combine(phone.Files, "HeartRatePlusCustomPicture.png")));
            }
        }

        [Fact]
        public void AudioChoicesAreSavedAndHonouredByTheNextSession()
        {
            // An 8 s session follows the audio choices, so the printed sound lines show the beat
            // sound and neither breathing cue.
            using (var phone = new Phone())
            {
                // Heartbeat: open its list (showing No), pick Yes; guide: open its list (the 2nd Yes), pick No.
                string output = Session(phone, Phone.FirstStart + "; tab 2; tap " + R.String49 + "; tap " + R.String82 + "; tap " + R.String81
                    + "; tap " + R.String81 + "#2; tap " + R.String82 + "; back; ", 8);

                Assert.Contains(R.rumoreBattito + " " + R.yes + ", " + R.guidaAudio + " " + R.no, Phone.After(output, "back"));
                Assert.Equal("True", phone.Pref("suonaBattito"));
                Assert.Equal("False", phone.Pref("suonoGuida"));
                Assert.Contains("sound: play HospitalBeep.m4v", output);
                Assert.DoesNotContain("sound: play inspira3.wav", output);
                Assert.DoesNotContain("sound: play espira3.wav", output);
            }
        }

        [Fact]
        public void ReminderShowsWhenDueAndOffCancelsItOrAsksForTheNotificationSettings()
        {
            using (var phone = new Phone())
            {
                // Notifications were denied at start, so switching a reminder on raises an alert.
                // Answering R.yes opens the app-details settings instead of scheduling anything.
                string refused = phone.Run("answer Deny; " + Phone.PrivacyPage + "; tap " + R.String100 + "; tab 2; tap " + R.String50 + "; answer " + R.yes);
                Assert.Contains("alert: " + R.allertalodovraigirare + " | " + R.alleerta, Phone.After(refused, "tap " + R.String50));
                Assert.Contains("intent: android.settings.APPLICATION_DETAILS_SETTINGS", Phone.After(refused, "answer " + R.yes));

                var now = DateTime.Now;
                // due is the next whole minute, or the one after once the seconds pass 48, which
                // leaves the host time to set it. At 10:15:20 it is 10:16 and wait is 42 s; at
                // 10:15:50 it is 10:17 and wait is 72 s. Milliseconds survive in both, so due
                // minus now is whole seconds.
                var due = now.AddSeconds(-now.Second).AddMinutes(now.Second > 48 ? 2 : 1);
                string time = due.ToString("HH:mm");
                int wait = (int)Math.Ceiling((due - now).TotalSeconds) + 2;
                // Reminder 1 and 2 at the same time, then reminder 2 off again (its header shows the time too).
                // The next start asks again.
                string output = phone.Run("answer Allow; tap " + R.String100 + "; tab 2; tap " + R.String50 + "; tap " + R.String82 + "; time " + time
                    + "; tap " + R.String82 + "; time " + time + "; tap " + time + "#2; tap " + R.String82 + "; back; wait " + wait);

                Assert.Contains("\n" + time + "\n", Phone.After(output, "back"));
                // Both reminders got the same time but reminder 2 was switched off again, so
                // exactly one notification line appears.
                Assert.Single(output.Split('\n'), l => l.StartsWith("notification:"));
                Assert.Contains("notification: HeartRate+ PRO " + time + " - " + R.String51, output);
                // ts1Hours and ts2Minutes come from different reminders, both set to due.
                Assert.Equal(due.Hour.ToString(), phone.Pref("ts1Hours"));
                Assert.Equal(due.Minute.ToString(), phone.Pref("ts2Minutes"));
                Assert.Equal("True", phone.Pref("remaider1"));
                Assert.Equal("False", phone.Pref("remaider2"));
            }
        }

        [Fact]
        public void PurchasesListBothProductsAndBuyingFromTheUnpaidStoreFails()
        {
            using (var phone = new Phone())
            {
                // answer OK dismisses a dialog raised on opening the page. The list then shows two
                // rows ending in R.String70, and tapping one tries to buy.
                string output = phone.Run(Phone.FirstStart + "; tab 2; tap " + R.String69 + "; wait 1; answer OK; tap " + R.String70 + "; wait 1");

                string list = Phone.After(output, "answer OK");
                Assert.Equal(2, list.Split('\n').Count(l => l.EndsWith("  " + R.String70)));
                Assert.Contains("alert: " + R.String91 + " | " + R.String132, Phone.After(output, "wait 1", 2));
                Assert.Equal("False", phone.Pref("bluetoothFeature"));
                Assert.Equal("False", phone.Pref("cameraFeature"));
            }
        }

        [Fact]
        public void PrivacyCheckBoxesStoreTheConsentAndAnalyticsStopsWhenOff()
        {
            using (var phone = new Phone())
            {
                string privacy = "tab 2; tap " + R.String120 + "; tap " + R.String122 + "; ";
                // First run: R.String122 is ticked on the first privacy page and one exercise
                // starts. Then R.String122 is unticked and R.String123 ticked from settings before
                // a second start.
                phone.Run("answer Allow; tap " + R.String122 + "; " + Phone.PrivacyPage + "; tap " + R.String100 + "; tap " + R.String18 + "; answer Allow; wait 1; " + privacy + "tap " + R.String123
                    + "; tab 0; tap " + R.String18 + "; wait 1; tap " + R.String11);
                string events = File.ReadAllText(Path.Combine(phone.Data, "appcenter.log"));
                Assert.Equal("False", phone.Secure("AnalyticsPermission"));
                Assert.Equal("True", phone.Secure("CrashPermission"));

                // Second run on the same folder: no permission prompt or privacy page comes up,
                // and ticking R.String122 turns analytics back on before the next start.
                phone.Run("tap " + R.String100 + "; " + privacy + "tab 0; tap " + R.String18 + "; wait 1; tap " + R.String11);
                string log = File.ReadAllText(Path.Combine(phone.Data, "appcenter.log"));
                // events was read after the first run and holds only the start made before
                // analytics went off. The log is appended across runs, so it reaches two.
                Assert.Equal(1, events.Split('\n').Count(l => l.StartsWith("event Start Exercise")));
                Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("event Start Exercise")));
                Assert.Equal("True", phone.Secure("AnalyticsPermission"));
            }
        }

        [Fact]
        public void HelpFollowsTheColourSchemeAndHandsMailLinksToTheLauncher()
        {
            using (var phone = new Phone())
            {
                // Help is opened under the default scheme and again after R.String29 is chosen,
                // giving the dark and then the light style sheet.
                string output = phone.Run(Phone.FirstStart + "; tab 3; tap support@example.com; tab 2; tap " + R.String15 + "; tap " + R.String30 + "; tap " + R.String29 + "; tab 3");

                string dark = Phone.After(output, "tab 3");
                Assert.Contains("style: StyleSheetDarker.css", dark);
                Assert.Contains("[support@example.com]", dark);
                // Tapping a mail address in help hands a mailto URI for it to the launcher.
                Assert.Contains("launcher: mailto:support@example.com", Phone.After(output, "tap support@example.com"));
                Assert.Contains("style: StyleSheetLighter.css", Phone.After(output, "tab 3", 2));
            }
        }

        [Fact]
        public void CustomCycleMarkersStopAtThePauseAndExhaleMinimaKeepingTheSumAtAHundred()
        {
            using (var phone = new Phone())
            {
                string output = phone.Run(Phone.FirstStart + "; tab 2; tap " + R.String21 + "; tap " + R.String14
                    + "; drag barraFrecciaDown.png#2 1000; drag barraFrecciaUp.png 1000; drag barraFrecciaDown.png 1000");

                // Values reads the number after "label :  " for R.String38, R.String39 and
                // R.String40, then the second R.String39 line. It lists the four shares in the
                // order of the preferences checked last.
                string Values(string command)
                {
                    string screen = Phone.After(output, command);
                    return string.Join(" ", new[] { R.String38, R.String39, R.String40, R.String39 }.Select((c, i) =>
                        screen.Split('\n').Where(l => l.StartsWith(c + " :  ")).ElementAt(i == 3 ? 1 : 0).Substring(c.Length + 4).Split(' ')[0]));
                }
                // Each drag of 1000 overshoots, so it stops where the share it shrinks hits its
                // floor, and the sum stays 100. Here the last pause falls to 5 as the exhale grows
                // to 45.
                Assert.Equal("25 25 45 5", Values("drag barraFrecciaDown.png#2 1000"));
                // The exhale shrinks from 45 to its floor of 25 while the first pause takes the
                // 20.
                Assert.Equal("25 45 25 5", Values("drag barraFrecciaUp.png 1000"));
                // The first pause falls to 5 and the inhale takes the 40, reaching 65.
                Assert.Equal("65 5 25 5", Values("drag barraFrecciaDown.png 1000"));
                Assert.Equal(new[] { "65", "5", "25", "5" }, new[] { "InspirazionePers", "Pausa1Pers", "EspirazionePers", "Pausa2Pers" }.Select(phone.Pref));
            }
        }

        [Fact]
        public void StoreFlagsFollowTheUnpaidStoreWhateverThePreferencesHeld()
        {
            using (var phone = new Phone())
            {
                // The first run completes first start; Prefs then writes True into both flags
                // while the app is not running.
                phone.Run(Phone.FirstStart);
                phone.Prefs("bluetoothFeature", "True", "cameraFeature", "True");

                phone.Run("wait 1");
                // Just starting the app resets both flags to False.
                Assert.Equal("False", phone.Pref("bluetoothFeature"));
                Assert.Equal("False", phone.Pref("cameraFeature"));

                phone.Prefs("bluetoothFeature", "True", "cameraFeature", "True");
                string list = phone.Run("tab 2; tap " + R.String69 + "; wait 1");
                // With the flags forced True again, the purchase list lacks R.String90 and both
                // flags are reset.
                Assert.DoesNotContain(R.String90, list);
                Assert.Equal("False", phone.Pref("bluetoothFeature"));
                Assert.Equal("False", phone.Pref("cameraFeature"));
            }
        }
    }

    /// <summary>App.RicaricaPromemoria on its own: preferences and the notification permission are stand-ins of the test.</summary>
    [Collection("App statics")]
    public class ReminderScheduleTests
    {
        /// <summary>
        /// Answers the registered interfaces by method name only. Any other call throws
        /// NotSupportedException, so an unexpected dependency call fails the test.
        /// </summary>
        public class Fakes : DispatchProxy
        {
            public static readonly Dictionary<string, string> Prefs = new Dictionary<string, string>();
            public static bool Notifications = true;

            protected override object Invoke(MethodInfo method, object[] args)
            {
                switch (method.Name)
                {
                    case "GetAssemblies":
                        return AppDomain.CurrentDomain.GetAssemblies().Append(typeof(HeartRatePlusII.Droid.MainActivity).Assembly).Distinct().ToArray();
                    case "registeredForNotifications":
                        return Notifications;
                    case "GetVariable":
                        return Prefs.TryGetValue((string)args[0], out var value) ? value : null;
                }
                throw new NotSupportedException(method.Name);
            }
        }

        /// <summary>
        /// Reminder n owns ids from 100n up, so integer division by 100 picks them out: id 205
        /// belongs to reminder 2.
        /// </summary>
        static IEnumerable<int> Pending(int reminder) => LocalNotificationCenter.Current.PendingNotifications
            .Where(r => r.NotificationId / 100 == reminder).Select(r => r.NotificationId).OrderBy(i => i);

        [Fact]
        public async Task EachReminderTakesTwentyDailyIdsOfItsOwnFromTodayAndOffOrNoPermissionClearsThem()
        {
            try
            {
                // The getter throws InvalidOperationException while no platform services are set.
                // The fake goes in only then, so services set earlier in the process are kept.
                _ = Xamarin.Forms.Device.PlatformServices;
            }
            catch (InvalidOperationException)
            {
                Xamarin.Forms.Device.PlatformServices = DispatchProxy.Create<IPlatformServices, Fakes>();
            }
            DependencyService.RegisterSingleton(DispatchProxy.Create<IGetVariables, Fakes>());
            DependencyService.RegisterSingleton(DispatchProxy.Create<INotificationsInterface, Fakes>());
            var at = DateTime.Now.AddMinutes(30);
            foreach (int n in new[] { 1, 2 })
            {
                Fakes.Prefs["remaider" + n] = "True";
                Fakes.Prefs["ts" + n + "Hours"] = at.Hour.ToString();
                Fakes.Prefs["ts" + n + "Minutes"] = at.Minute.ToString();
                await App.RicaricaPromemoria(n);
            }

            // The expected day offsets are those of the 20 whose slot is still ahead. At 10:00 the
            // slot is 10:30 and days runs from 0 to 19. At 23:45 the slot is 00:15, today's has
            // passed, and days runs from 1 to 19, ids 101 to 119.
            var days = Enumerable.Range(0, 20).Where(d => DateTime.Today.AddDays(d).AddHours(at.Hour).AddMinutes(at.Minute) > DateTime.Now).ToList();
            Assert.Equal(days.Select(d => 100 + d), Pending(1));
            Assert.Equal(days.Select(d => 200 + d), Pending(2));
            var first = LocalNotificationCenter.Current.PendingNotifications.Single(r => r.NotificationId == 100 + days[0]);
            Assert.Equal(DateTime.Today.AddDays(days[0]).AddHours(at.Hour).AddMinutes(at.Minute), first.Schedule.NotifyTime.Value);
            Assert.Equal("HeartRate+ PRO " + at.ToString("HH:mm"), first.Title);
            Assert.Equal(R.String51, first.Description);

            // Switching reminder 2 off and rescheduling clears only its own ids.
            Fakes.Prefs["remaider2"] = "False";
            await App.RicaricaPromemoria(2);
            Assert.Empty(Pending(2));
            Assert.Equal(days.Count, Pending(1).Count());

            // Without notification permission, reminder 1 is cleared although its preference still
            // reads True.
            Fakes.Notifications = false;
            await App.RicaricaPromemoria(1);
            Assert.Empty(Pending(1));
        }
    }
}
