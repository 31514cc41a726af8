using System.IO;
using System.Linq;
using HeartRatePlusII.Resources;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>C. The archive (tab 1) and the session details, through the host.</summary>
    public class ArchiveTests
    {
        static readonly string Open = "tap " + AppResource.String124 + "; tap " + AppResource.String100 + "; tap " + AppResource.String100 + "; tab 1";
        static readonly string Title = AppResource.String2 + " > " + AppResource.String48;
        static readonly string Score = AppResource.String43 + ": ";

        /// <summary>
        /// A session file as App.ArchiviaSessione writes it (FILEFORMAT 2 unless told): Balanced
        /// 10 s, 40/10/40/10, then one F row per RR of rr (ms): time, RR, BPM, coherence.
        /// </summary>
        static void Session(Phone phone, string name, string average, string date, int[] rr, string format = "2", string max = "73", string duration = "125.7", string t1 = "40")
        {
            Directory.CreateDirectory(phone.Files);
            var lines = new[] { "FILEFORMAT\t" + format, "TIMESTAMP\t" + date, "DURATION\t" + duration, "BREATH-TYPE\tBalanced", "BREATH-PERIOD\t10",
                "BREATH-T1\t" + t1, "BREATH-T2\t10", "BREATH-T3\t40", "BREATH-T4\t10", "SCORE-MAX\t" + max, "SCORE-AVERAGE\t" + average }
                .Select(h => "H\t" + h).Concat(new[] { "#", "#", "#\tTIMESTAMP\tRR (ms)\tBPM (beats per min)\tCOHERENCE SCORE (%)" }).ToList();
            double time = 0;
            for (int i = 0; i < rr.Length; i++)
            {
                time += rr[i] / 1000.0;
                lines.Add("F\t" + time.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + rr[i] + "\t" + 60000 / rr[i] + "\t" + i * 5);
            }
            File.WriteAllLines(Path.Combine(phone.Files, name + ".hrp"), lines);
        }

        /// <summary>Camera frames (30 a second) of a 72 bpm pulse swaying with a 10 s breath, as in README.md.</summary>
        static string[] Pulse(int seconds)
        {
            double phase = 0;
            return Enumerable.Range(0, seconds * 30).Select(i =>
            {
                phase += (1.2 + 0.12 * System.Math.Sin(2 * System.Math.PI * i / 300)) / 30;
                return (120 - 6 * System.Math.Exp(-6 * (phase % 1))).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            }).ToArray();
        }

        static int[] Beats(int count) => Enumerable.Range(0, count).Select(i => 800 + i % 4 * 25).ToArray();

        /// <summary>Three sessions: 2024-03-05 (score 55, 20 beats), 2024-03-06 (score 71, 12 beats), 2023-12-31 (score 87.6, 8 beats).</summary>
        static void ThreeSessions(Phone phone)
        {
            Session(phone, "2024-03-05-10-20-30", "55", "2024/03/05-10:20:30-GMT+01:00", Beats(20));
            Session(phone, "2024-03-06-11-00-00", "71", "2024/03/06-11:00:00-GMT+01:00", Beats(12), max: "90", duration: "61");
            Session(phone, "2023-12-31-23-59-59", "87.6", "2023/12/31-23:59:59-GMT+01:00", Beats(8), duration: "30");
        }

        /// <summary>The screen printed after the nth (from 1) command line that starts with command.</summary>
        static string After(string output, string command, int nth = 1)
        {
            int at = -1;
            for (int i = 0; i < nth; i++)
                at = output.IndexOf("> " + command, at + 1);
            Assert.True(at >= 0, "no screen after " + command + " #" + nth + "\n" + output);
            int end = output.IndexOf("\n---", at);
            return output.Substring(at, end - at);
        }

        /// <summary>The archive list as "NAME SCORE" rows, newest first; a row's name is the last text above its score.</summary>
        static string Rows(string screen)
        {
            var lines = screen.Split('\n');
            return string.Join(" | ", lines.Select((l, i) => l.StartsWith(Score) ? lines.Take(i).Last(n => !n.StartsWith("(")) + " " + l.Substring(Score.Length) : null).Where(r => r != null));
        }

        [Fact]
        public void ListShowsEverySessionNewestFirstAlsoOneFinishedWhileTheTabIsAway()
        {
            using (var phone = new Phone())
            {
                Session(phone, "2024-03-05-10-20-30", "55", "2024/03/05-10:20:30-GMT+01:00", Beats(20));
                Session(phone, "2024-03-06-11-00-00", "abc", "2024/03/06-11:00:00-GMT+01:00", Beats(20));
                string camera = phone.Write("pulse.txt", Pulse(30));

                string output = phone.Run(Open + "; tab 0; tap " + AppResource.String18 + "...; answer Allow; wait 1; tap " + AppResource.String11
                    + "; wait 23; tap BPM:; tab 1", "--camera", camera);

                Assert.Equal("2024/03/06 11:00:00 ERR | 2024/03/05 10:20:30 55%", Rows(After(output, "tab 1")));
                string recorded = Directory.GetFiles(phone.Files, "*.hrp").Select(Path.GetFileNameWithoutExtension).Single(f => !f.StartsWith("2024"));
                string average = File.ReadAllLines(Path.Combine(phone.Files, recorded + ".hrp")).Single(l => l.StartsWith("H\tSCORE-AVERAGE\t")).Split('\t')[2];
                string[] parts = recorded.Split('-');
                string name = parts[0] + "/" + parts[1] + "/" + parts[2] + " " + parts[3] + ":" + parts[4] + ":" + parts[5];
                Assert.Equal(name + " " + average + "% | 2024/03/06 11:00:00 ERR | 2024/03/05 10:20:30 55%", Rows(After(output, "tab 1", 2)));
            }
        }

        [Fact]
        public void TappingASessionShowsItsDetailsAndSwipesMoveBetweenSessions()
        {
            using (var phone = new Phone())
            {
                ThreeSessions(phone);

                string output = phone.Run(Open + "; tap 2024/03/05 10:20:30; swipe left " + AppResource.String44 + "; swipe right "
                    + AppResource.String44 + "; swipe right " + AppResource.String44);

                string shown = After(output, "tap 2024/03/05");
                Assert.Contains(Title + " (2/3)", shown);
                Assert.Contains(AppResource.String44 + " :  2024/03/05 - 10:20:30", shown);
                Assert.Contains(AppResource.String45 + " :  02:05", shown);
                Assert.Contains(AppResource.String22 + " :  Balanced - 10s", shown);
                Assert.Contains("40% 10% 40% 10%", shown);
                Assert.Contains(AppResource.String1 + " (" + AppResource.String46 + ") :  55%  / 73%", shown);
                Assert.Equal(2, shown.Split('\n').Count(l => l == "plot: LineSeries 20 pts, LineSeries 20 pts, LineSeries 20 pts"));

                string next = After(output, "swipe left");
                Assert.Contains(Title + " (3/3)", next);
                Assert.Contains(AppResource.String44 + " :  2023/12/31 - 23:59:59", next);
                Assert.Contains(AppResource.String45 + " :  00:30", next);
                Assert.Contains("87%  / 73%", next);
                Assert.Contains("plot: LineSeries 8 pts, LineSeries 8 pts, LineSeries 8 pts", next);

                Assert.Contains(Title + " (2/3)", After(output, "swipe right"));
                string first = After(output, "swipe right", 2);
                Assert.Contains(Title + " (1/3)", first);
                Assert.Contains(AppResource.String44 + " :  2024/03/06 - 11:00:00", first);
                Assert.Contains(AppResource.String45 + " :  01:01", first);
                Assert.Contains("71%  / 90%", first);
                Assert.Contains("plot: LineSeries 12 pts, LineSeries 12 pts, LineSeries 12 pts", first);
            }
        }

        [Fact]
        public void ShareWritesTheSessionAsCsvInTheCacheAndHandsItToTheShareSheet()
        {
            using (var phone = new Phone())
            {
                ThreeSessions(phone);

                string output = phone.Run(Open + "; tap 2024/03/06 11:00:00; tap share.png");

                string csv = Path.Combine(phone.Data, "cache", "HeartRatePlusPRO.csv");
                Assert.Contains("share: HeartRate+ Coherence PRO " + csv, output);
                var lines = File.ReadAllLines(csv);
                Assert.Equal(new[] { "DATE,2024/03/06-11:00:00-GMT+01:00", "DURATION,61s", "BREATH-TYPE,Balanced", "BREATH-PERIOD,10s",
                    "BREATH-STRUCTURE,40% - 10% - 40% - 10%", "COHERENCE-AVERAGE,71%", "COHERENCE-MAXIMUM,90%", "TIMESTAMP,RR (ms), BPM (beats/min), COHERENCE%" }, lines.Take(8));
                Assert.Equal(8 + 12, lines.Length);
                Assert.Equal("0.8,800,75,0%", lines[8]);
                Assert.Equal("1.625,825,72,5%", lines[9]);
            }
        }

        [Fact]
        public void DeleteAsksKeepsOnNoDeletesOnYesAndShowsTheNextSessionThenTheList()
        {
            using (var phone = new Phone())
            {
                ThreeSessions(phone);

                string output = phone.Run(Open + "; tap 2024/03/05 10:20:30; tap delete.png; answer " + AppResource.String82 + "; back; tap 2024/03/05 10:20:30; tap delete.png; answer "
                    + AppResource.String81 + "; tap delete.png; answer " + AppResource.String81 + "; tap delete.png; answer " + AppResource.String81);

                Assert.Contains("alert: " + AppResource.String76 + " | " + AppResource.String102 + "  [" + AppResource.String81 + "] [" + AppResource.String82 + "]", After(output, "tap delete.png"));
                Assert.Contains(Title + " (2/3)", After(output, "answer " + AppResource.String82));
                Assert.Contains("2024/03/05 10:20:30", After(output, "back"));
                string next = After(output, "answer " + AppResource.String81);
                Assert.Contains(Title + " (2/2)", next);
                Assert.Contains("2023/12/31 - 23:59:59", next);
                Assert.Contains(Title + " (1/1)", After(output, "answer " + AppResource.String81, 2));
                string list = After(output, "answer " + AppResource.String81, 3);
                Assert.Contains("tabs: 0 " + AppResource.String1 + " | 1 " + AppResource.String2 + " *", list);
                Assert.DoesNotContain(AppResource.String48, list);
                Assert.DoesNotContain(Score, list);
                Assert.Empty(Directory.GetFiles(phone.Files, "*.hrp"));
            }
        }
    }
}
