/*
 * Drives the app through the Android host, using camera brightness files, and checks the printed
 * screens, saved preferences and archived .hrp files. MeasuringTests covers the intro, a camera
 * session, the no-beat stop, the breathing pace, chart swipes, the review request, and beat
 * detection against a random series. TrialTests and LifecycleTests hold the trial stop, sleep with
 * a reminder that falls due, and crash reports. Phone.Camera turns an RR series into camera lines,
 * Phone.Run plays the commands, and Phone.After picks the screen printed after a command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using HeartRatePlusII.Resources;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>
    /// The main tab measures with the camera (B1-B4, B6-B8) and the lifecycle around a session
    /// (A3, A4), through the host. Sessions run in real time; the long ones sit in classes of
    /// their own so that xunit runs them beside the short ones.
    /// </summary>
    public class MeasuringTests
    {
        /// <summary>
        /// Tap on the idle start control, whose label is String18 followed by three dots.
        /// </summary>
        internal static readonly string StartTap = "tap " + AppResource.String18 + "...";

        /// <summary>
        /// Reads an HTML asset copied next to the test binaries and returns the text of its first
        /// h2, which tests use to tell whether that pop-up page is on screen.
        /// </summary>
        internal static string Heading(string asset) =>
            Regex.Match(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", asset)), "<h2>(.*?)</h2>").Groups[1].Value;

        /// <summary>
        /// The last "String13: N %" reading on a screen, which is the final score when several are
        /// shown; Last throws if there is none.
        /// </summary>
        internal static int Score(string screen) => int.Parse(Regex.Matches(screen, Regex.Escape(AppResource.String13) + ": (\\d+) %").Last().Groups[1].Value);

        [Fact]
        public void IntroShowsUntilDismissedForGoodAndLeadsToThePurchases()
        {
            using (var phone = new Phone())
            {
                string first = phone.Run(Phone.AcceptPrivacy + "; tap " + AppResource.String98);
                // The intro shows after the String100 tap, and String98 leads on to the String3 >
                // String69 page.
                Assert.Contains(Heading("PopUpIntro/Intro_en.html"), Phone.After(first, "tap " + AppResource.String100));
                Assert.Contains(AppResource.String3 + " > " + AppResource.String69, Phone.After(first, "tap " + AppResource.String98));
                // The intro stays on for later starts while its box is unticked.
                Assert.Equal("True", phone.Pref("VisualizzaPopUpIniziale"));

                // The second run ticks String99, which clears VisualizzaPopUpIniziale, so the
                // intro no longer opens.
                string second = phone.Run("tap " + AppResource.String99 + "; tap " + AppResource.String100);
                Assert.Contains("[x]  " + AppResource.String99, Phone.After(second, "tap " + AppResource.String99));
                Assert.DoesNotContain(Heading("PopUpIntro/Intro_en.html"), Phone.After(second, "tap " + AppResource.String100));
                Assert.Equal("False", phone.Pref("VisualizzaPopUpIniziale"));

                // A third run still shows no intro.
                Assert.DoesNotContain(Heading("PopUpIntro/Intro_en.html"), phone.Run("screen"));
            }
        }

        [Fact]
        public void CameraSessionShowsPulseAndScoreAndIsArchivedOnlyWithEnoughBeats()
        {
            using (var phone = new Phone())
            {
                // 60 s of RR intervals around 72 bpm.
                var rr = Phone.Paced(72, 60);
                string camera = phone.Write("pulse.txt", Phone.Camera(rr));
                // Turns on the beat sound setting, which goes with the HospitalBeep.m4v play
                // asserted below.
                phone.Prefs("suonaBattito", "True");

                // Refuses the camera and takes the String81 answer, then allows it and measures
                // for 22 s. It swipes to two charts and stops by tapping the BPM reading. A last 3
                // s session is then stopped with String11.
                string output = phone.Run(Phone.FirstStart + "; " + StartTap + "; answer Deny; answer " + AppResource.String81
                    + "; wait 1; " + StartTap + "; answer Allow; wait 1; " + StartTap
                    + "; wait 22; swipe left plot:#2; swipe left plot:#2; tap BPM:"
                    + "; wait 1; " + StartTap + "; wait 3; tap " + AppResource.String11, "--camera", camera);

                Assert.Contains("alert: " + AppResource.String76 + " | " + AppResource.String113, Phone.After(output, "answer Deny"));
                string refused = Phone.After(output, "answer " + AppResource.String81);
                // After the refusal, String81 opens the app's system settings. The start control
                // stays idle and the screen is not kept on.
                Assert.Contains("intent: android.settings.APPLICATION_DETAILS_SETTINGS", refused);
                Assert.Contains("\n" + AppResource.String18 + "...  (Heart1.png)", refused);
                Assert.DoesNotContain("screen kept on", refused);
                string measuring = Phone.After(output, "wait 22");
                Assert.Contains("torch on", measuring);
                // The detected rate must be within 10 bpm of the paced 72.
                Assert.InRange(int.Parse(Regex.Match(measuring, "BPM: (\\d+)").Groups[1].Value), 62, 82);
                Assert.Matches("0:00:2\\d", measuring);
                Assert.Contains("sound: play inspira3.wav", output);
                Assert.Contains("sound: play espira3.wav", output);
                Assert.Contains("sound: play HospitalBeep.m4v", output);
                var charts = Phone.Screens(output).Where(s => s.StartsWith("swipe left")).ToArray();
                // The first swipe shows the String19 chart: two series of 61 points and a third of
                // 10 to 99.
                Assert.Matches("(?s)\n" + AppResource.String19 + "\n.*plot: LineSeries 61 pts, LineSeries 61 pts, LineSeries [1-9]\\d pts", charts[0]);
                // The second swipe shows the String20 chart: a line series, then an area series.
                Assert.Matches("(?s)\n" + AppResource.String20 + "\n.*plot: LineSeries \\d\\d+ pts, AreaSeries", charts[1]);

                string stopped = Phone.After(output, "tap BPM:");
                Assert.Contains("torch off", stopped);
                Assert.Contains(AppResource.String18 + "...", stopped);
                int score = Score(stopped);
                var file = Assert.Single(phone.Archives);
                // The archive is named by its start time.
                Assert.Matches("^\\d{4}-\\d\\d-\\d\\d-\\d\\d-\\d\\d-\\d\\d\\.hrp$", Path.GetFileName(file));
                var lines = File.ReadAllLines(file);
                Assert.Equal("H\tFILEFORMAT\t2", lines[0]);
                // The shown score must equal SCORE-AVERAGE, the eleventh header line.
                Assert.Equal("H\tSCORE-AVERAGE\t" + score, lines[10]);
                int[] archived = Phone.ArchivedRR(file);
                // 22 s at 72 bpm is about 26 beats; the first beats are ignored, hence the range
                // of 16 to 30.
                Assert.InRange(archived.Length, 16, 30);
                // Every archived RR lies within 40 ms of the paced series' range.
                Assert.All(archived, r => Assert.InRange(r, rr.Min() - 40, rr.Max() + 40));

                Assert.Contains("0:00:0", Phone.After(output, "tap " + AppResource.String11, -1));
                // Still one file: the 3 s session, stopped at 0:00:0x, leaves no archive.
                Assert.Single(phone.Archives);
            }
        }

        [Fact]
        public void FlatBrightnessStopsTheSessionWithTheNoBeatPopUp()
        {
            using (var phone = new Phone())
            {
                // 600 identical brightness values, with no pulse to find.
                string camera = phone.Write("flat.txt", Enumerable.Repeat("120", 600));
                string output = phone.Run(Phone.FirstStart + "; " + Phone.StartSession + "; wait 9; wait 5; tap " + AppResource.String56, "--camera", camera);

                // No pop-up yet, 9 s in.
                Assert.DoesNotContain(AppResource.String52, Phone.After(output, "wait 9"));
                // By 14 s, the no-beat pop-up String52 is up and the torch is off.
                string popUp = Phone.After(output, "wait 5");
                Assert.Contains(AppResource.String52, popUp);
                Assert.Contains("torch off", popUp);
                // Closing it with String56 returns to the idle start control, and nothing is
                // archived.
                string closed = Phone.After(output, "tap " + AppResource.String56);
                Assert.DoesNotContain(AppResource.String52, closed);
                Assert.Contains(AppResource.String18 + "...", closed);
                Assert.Empty(phone.Archives);
            }
        }

        [Fact]
        public void SlowerAndFasterChangeTheBreathingPeriodWithinFiveToFifteen()
        {
            using (var phone = new Phone())
            {
                // Starts from a 6 s breath.
                phone.Prefs("secondiCicloRespiro", "6");
                string output = phone.Run(Phone.FirstStart + "; tap Slower.png; tap Slower.png"
                    + string.Concat(Enumerable.Repeat("; tap Faster.png", 11)));

                // Skips the four screens printed before the taps and reads the period shown after
                // each of the 13 taps.
                int[] periods = Phone.Screens(output).Skip(4).Take(13).Select(s => int.Parse(Regex.Match(s, " : (\\d+) s\n").Groups[1].Value)).ToArray();
                // 6 drops to 5 and stays there on the second Slower tap; eleven Faster taps climb
                // from 6 to 15 in ten steps, and the eleventh stays at 15.
                Assert.Equal(new[] { 5, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 15 }, periods);
                Assert.Equal("15", phone.Pref("secondiCicloRespiro"));
            }
        }

        [Fact]
        public void SwipesOnTheMiddleFrameMoveBetweenTheCharts()
        {
            using (var phone = new Phone())
            {
                string output = phone.Run(Phone.FirstStart
                    + "; swipe left plot:#2; swipe left plot:#2; swipe left plot:#2; swipe right plot:#2; swipe right plot:#2; swipe right plot:#2");

                // The charts run String1, String19, String20. Three left swipes from String1 stop
                // at String20, and three right swipes stop at String1.
                string[] titles = { AppResource.String19, AppResource.String20, AppResource.String20, AppResource.String19, AppResource.String1, AppResource.String1 };
                var swipes = Phone.Screens(output).Where(s => s.StartsWith("swipe")).ToArray();
                Assert.Equal(titles.Length, swipes.Length);
                for (int i = 0; i < titles.Length; i++)
                    Assert.Contains("\n" + titles[i] + "\n", swipes[i]);
                // The String1 chart plots a FunctionSeries.
                Assert.Contains("plot: FunctionSeries", swipes[5]);
            }
        }

        [Fact]
        public void EveryThirdAppearanceWithAHighScoreAsksForAReviewOnceADay()
        {
            using (var phone = new Phone())
            {
                phone.Prefs("MassimaCoerenzaMedia", "75");
                // Four returns to tab 0 after the first start, with a stored average score of 75.
                string output = phone.Run(Phone.FirstStart + string.Concat(Enumerable.Repeat("; tab 1; tab 0", 4)));

                var tabs = Phone.Screens(output).Where(s => s.StartsWith("tab 0")).ToArray();
                // Only the first return asks for the review.
                Assert.Contains("store review: requested", tabs[0]);
                Assert.Single(Regex.Matches(output, "store review: requested"));
                // Five appearances of the main tab are counted: the first start and the four
                // returns.
                Assert.Equal("5", phone.Pref("ContatoreAttivazioni"));
                // The request date is stored as today; no later return on the same day asks again.
                Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), phone.Pref("DataRichiestaReview"));
            }
        }

        [Fact]
        public void BeatsAreDetectedAtTheFileSpacingArchivedAsFormat2AndAPacedSeriesScoresAboveARandomOne()
        {
            using (Phone paced = new Phone(), random = new Phone())
            {
                // 45 s at 90 bpm, about 67 beats.
                var rr = Phone.Paced(90, 45);
                // A fixed seed, so the random series is the same on every run.
                var generator = new Random(3);
                var noise = new List<double>();
                while (noise.Sum() < 45000)
                    noise.Add(Math.Round(60000 / 90.0 * (0.8 + 0.4 * generator.NextDouble())));
                string commands = Phone.FirstStart + "; " + Phone.StartSession + "; wait 30; tap BPM:";
                // Both sessions run at once on the thread pool, each with its own phone and camera
                // file; Result waits for both.
                var runs = new[] { (paced, rr), (random, noise) }
                    .Select(p => Task.Run(() => p.Item1.Run(commands, "--camera", p.Item1.Write("camera.txt", Phone.Camera(p.Item2))))).ToArray();
                string[] outputs = runs.Select(r => r.Result).ToArray();

                string file = Assert.Single(paced.Archives);
                string[] lines = File.ReadAllLines(file);
                int[] archived = Phone.ArchivedRR(file);
                // The first beats are ignored, so the archive starts a few beats into the file.
                var errors = Enumerable.Range(0, 12).Select(k => archived.Select((r, i) => Math.Abs(r - rr[k + i])).ToArray())
                    .OrderBy(e => e.Average()).First();
                // Tries offsets 0 to 11 into the paced series and keeps the one with the smallest
                // mean error. That mean must be under 20 ms and the largest error under 60 ms.
                Assert.True(errors.Average() < 20 && errors.Max() < 60, "RR off by " + string.Join(" ", errors));

                Assert.Equal(new[] { "FILEFORMAT", "TIMESTAMP", "DURATION", "BREATH-TYPE", "BREATH-PERIOD", "BREATH-T1", "BREATH-T2", "BREATH-T3", "BREATH-T4", "SCORE-MAX", "SCORE-AVERAGE" },
                    lines.Take(11).Select(l => l.Split('\t')[1]));
                Assert.Matches("^H\tTIMESTAMP\t\\d{4}/\\d\\d/\\d\\d-\\d\\d:\\d\\d:\\d\\d-GMT[+-]\\d\\d:\\d\\d$", lines[1]);
                // Whole seconds: 30 to 34, allowing for the commands around the 30 s wait.
                Assert.InRange(int.Parse(lines[2].Split('\t')[2]), 30, 34);
                // The default breathing: a 10 s period split 40/10/40/10 percent.
                Assert.Equal(new[] { "H\tBREATH-PERIOD\t10", "H\tBREATH-T1\t40", "H\tBREATH-T2\t10", "H\tBREATH-T3\t40", "H\tBREATH-T4\t10" }, lines.Skip(4).Take(5));
                Assert.Equal(new[] { "#", "#", "#\tTIMESTAMP\tRR (ms)\tBPM (beats per min)\tCOHERENCE SCORE (%)" }, lines.Skip(11).Take(3));
                var rows = lines.Skip(14).Select(l => l.Split('\t')).ToArray();
                Assert.Equal(archived.Length, rows.Length);
                double elapsed = 0;
                foreach (var row in rows)
                {
                    // Each row's time is the running sum of RR values in seconds, matched to 3
                    // decimals. Its BPM is 60000/RR rounded: an RR of 667 gives 89.955, which
                    // becomes 90.
                    elapsed += int.Parse(row[2]);
                    Assert.Equal("F", row[0]);
                    Assert.Equal(elapsed / 1000, double.Parse(row[1], CultureInfo.InvariantCulture), 3);
                    Assert.Equal(Math.Round(60000.0 / int.Parse(row[2])), double.Parse(row[3], CultureInfo.InvariantCulture));
                }
                // SCORE-MAX lies 0 to 1 below the highest row score.
                Assert.InRange(rows.Max(r => int.Parse(r[4])) - int.Parse(lines[9].Split('\t')[2]), 0, 1);

                int pacedScore = Score(Phone.After(outputs[0], "tap BPM:")), randomScore = Score(Phone.After(outputs[1], "tap BPM:"));
                Assert.Equal("H\tSCORE-AVERAGE\t" + pacedScore, lines[10]);
                // The paced series must score more than twice the random one and at least 10
                // points above it.
                Assert.True(pacedScore > 2 * randomScore && pacedScore - randomScore >= 10, "paced " + pacedScore + " %, random " + randomScore + " %");
            }
        }
    }

    /// <summary>B4: the free version stops a session after App.SecondiTry (90 s).</summary>
    public class TrialTests
    {
        [Fact]
        public void UnpaidSessionStopsAfterNinetySecondsIsArchivedAndOffersThePurchase()
        {
            using (var phone = new Phone())
            {
                // 110 s of pulse, longer than the 90 s trial.
                string camera = phone.Write("pulse.txt", Phone.Camera(Phone.Paced(72, 110)));
                // Flags written by hand do not unlock anything: the store's answer at the start decides.
                phone.Prefs("bluetoothFeature", "True", "cameraFeature", "True");
                // Waits 86 s, then 6 more to pass 90 s. String70 opens the purchase page, OK
                // answers its dialog, back returns, and String58 closes the pop-up.
                string output = phone.Run(Phone.FirstStart + "; " + Phone.StartSession
                    + "; wait 86; wait 6; tap " + AppResource.String70 + "; answer OK; back; tap " + AppResource.String58, "--camera", camera);

                // The store's answer at start turned both hand-written flags back to False.
                Assert.Equal("False", phone.Pref("bluetoothFeature"));
                Assert.Equal("False", phone.Pref("cameraFeature"));
                string before = Phone.After(output, "wait 86");
                // At 86 s the session is still measuring, with no pop-up.
                Assert.Contains("BPM: ", before);
                Assert.DoesNotContain(MeasuringTests.Heading("PopUpTryAndBuy/ProInApp_en.html"), before);
                string stopped = Phone.After(output, "wait 6");
                Assert.Contains(MeasuringTests.Heading("PopUpTryAndBuy/ProInApp_en.html"), stopped);
                Assert.Contains(AppResource.String58 + "  " + AppResource.String70, stopped);
                Assert.Contains("torch off", stopped);
                Assert.Contains(AppResource.String3 + " > " + AppResource.String69, Phone.After(output, "tap " + AppResource.String70));
                string closed = Phone.After(output, "tap " + AppResource.String58, -1);
                Assert.DoesNotContain(MeasuringTests.Heading("PopUpTryAndBuy/ProInApp_en.html"), closed);
                Assert.Contains(AppResource.String18 + "...", closed);

                var file = Assert.Single(phone.Archives);
                // DURATION is 90 to 92 s; at 72 bpm that is about 108 beats, so more than 90 RR
                // values.
                Assert.InRange(int.Parse(File.ReadLines(file).ElementAt(2).Split('\t')[2]), 90, 92);
                Assert.True(Phone.ArchivedRR(file).Length > 90);
            }
        }
    }

    /// <summary>A3 and A4: what sleep, resume and a crash do around a session.</summary>
    public class LifecycleTests
    {
        [Fact]
        public void SleepArchivesTheSessionAndStopsTheCameraResumeClearsNotifications()
        {
            using (var phone = new Phone())
            {
                // Reminders are scheduled at a start once notifications are allowed.
                phone.Run(Phone.AcceptPrivacy);
                // A reminder due at a whole minute that comes while the app sleeps (the session
                // reaches 16 beats after about 15 s and then sleeps, some 25 s from now).
                DateTime now = DateTime.Now, soon = now.AddSeconds(34);
                // due is the next whole minute after now plus 34 s, so 34 to 94 s away. For
                // example, hh:00:50 gives soon hh:01:24 and due hh:02:00.
                DateTime due = new DateTime(soon.Year, soon.Month, soon.Day, soon.Hour, soon.Minute, 0).AddMinutes(1);
                // Reminder 1 is switched on for due's hour and minute.
                phone.Prefs("remaider1", "True", "ts1Hours", due.Hour.ToString(), "ts1Minutes", due.Minute.ToString());
                string camera = phone.Write("pulse.txt", Phone.Camera(Phone.Paced(90, 60)));
                // 17 plus asleep comes to 2 s short of due. For example, with due 70 s away,
                // asleep is 51 and the waits total 68 s.
                int asleep = (int)Math.Ceiling((due - now).TotalSeconds) - 19;
                string output = phone.Run("tap " + AppResource.String100 + "; " + Phone.StartSession
                    + "; wait 17; sleep; wait " + asleep + "; resume", "--camera", camera);

                Assert.Contains("torch on", Phone.After(output, "wait 17"));
                string slept = Phone.After(output, "sleep");
                // Sleep turns the torch off and archives the session at once, before any
                // notification is shown.
                Assert.Contains("torch off", slept);
                Assert.DoesNotContain("notifications shown", slept);
                var file = Assert.Single(phone.Archives);
                Assert.True(Phone.ArchivedRR(file).Length >= 16);
                // The reminder fires during the sleep, is shown by the end of the wait, and is
                // gone after resume.
                Assert.Contains("notification: HeartRate+ PRO " + due.ToString("HH:mm") + " - " + AppResource.String51, output);
                Assert.Contains("notifications shown: 1", Phone.After(output, "wait " + asleep, -1));
                Assert.DoesNotContain("notifications shown", Phone.After(output, "resume"));
            }
        }

        [Fact]
        public void ACrashIsReportedAtTheNextStartWithConsentOrAfterAsking()
        {
            // A flash setting (statoFlash) that is no boolean makes the Start tap throw outside any
            // try: the run ends with an unhandled exception after App Center started.
            string crash = Phone.FirstStart + "; " + MeasuringTests.StartTap;
            // App Center's pending crash file, which is removed once the report is sent.
            string pending(Phone p) => Path.Combine(p.Data, "appcenter", "pending.txt");
            // The App Center log, or empty when no log was written.
            string log(Phone p) => File.Exists(Path.Combine(p.Data, "appcenter.log")) ? File.ReadAllText(Path.Combine(p.Data, "appcenter.log")) : "";
            string ask = "alert: " + AppResource.String129 + " | " + AppResource.String128;
            using (Phone asked = new Phone(), consented = new Phone())
            {
                asked.Prefs("statoFlash", "on");
                consented.Prefs("statoFlash", "on");

                asked.Run(crash);
                // The first crash leaves a pending report naming FormatException.
                Assert.Contains("FormatException", File.ReadAllText(pending(asked)));
                // The second run asks at start, and String82 drops the report. The start tap then
                // crashes again, leaving a new pending report.
                string second = asked.Run("screen; answer " + AppResource.String82 + "; tap " + AppResource.String100 + "; " + MeasuringTests.StartTap);
                Assert.Contains(ask, Phone.After(second, "screen"));
                Assert.Contains("crash report dropped", log(asked));
                Assert.DoesNotContain("crash report sent", log(asked));
                // The third run asks about that new report; String81 sends it and removes the
                // pending file.
                string third = asked.Run("screen; answer " + AppResource.String81);
                Assert.Contains(ask, Phone.After(third, "screen"));
                Assert.Contains("crash report sent: System.FormatException", log(asked));
                Assert.False(File.Exists(pending(asked)));

                // Gives crash consent during the first start through String123 and the privacy
                // page, then crashes.
                consented.Run("answer Allow; tap " + AppResource.String123 + "; " + Phone.PrivacyPage + "; tap " + AppResource.String100 + "; " + MeasuringTests.StartTap);
                // Consent is kept in secure storage.
                Assert.Equal("True", consented.Secure("CrashPermission"));
                Assert.True(File.Exists(pending(consented)));
                // With consent, the next start sends the report without asking.
                Assert.DoesNotContain(AppResource.String129, consented.Run("screen"));
                Assert.Contains("crash report sent: System.FormatException", log(consented));
            }
        }
    }
}
