/*
 * Checks the archive tab and its session details: each test builds a fresh Phone, writes .hrp
 * session files into its Files folder, drives the app host with a command script and inspects the
 * text screens it prints. Session writes a file from fixed default headers and lets a test replace
 * single header values. Beats supplies format 2 beat rows, and ThreeSessions sets up a three-file
 * archive that several tests share. Rows reduces a printed list screen to "NAME SCORE" pairs, so
 * that the list's order and scores can be compared as one string. Phone.After picks the screen
 * printed after a given command.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HeartRatePlusII.Resources;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>C. The archive (tab 1) and the session details, through the host.</summary>
    public class ArchiveTests
    {
        /// <summary>
        /// Opens the archive tab right after the first start, so the first "tab 1" screen in any
        /// output is the list as first opened, before any later command.
        /// </summary>
        static readonly string Open = Phone.FirstStart + "; tab 1";
        /// <summary>
        /// Title of the details page; tests append " (n/m)", the shown session's place among m
        /// sessions in the list's order.
        /// </summary>
        static readonly string Title = AppResource.String2 + " > " + AppResource.String48;
        /// <summary>
        /// Prefix of each score line in the list; Rows finds list entries by it.
        /// </summary>
        static readonly string Score = AppResource.String43 + ": ";

        /// <summary>
        /// A session file as App.ArchiviaSessione writes it: FILEFORMAT 2, Balanced 10 s,
        /// 40/10/40/10, scores 55/73, 125.7 s, each header "KEY\tVALUE" given replacing its
        /// default, then the F rows.
        /// </summary>
        static void Session(Phone phone, string name, string date, string[] rows, params string[] headers)
        {
            // Creates the files folder, since sessions are written before the app has run in the
            // test.
            Directory.CreateDirectory(phone.Files);
            // Overrides keyed by header name: a duplicate key makes ToDictionary throw, and a key
            // that isn't among the defaults is never looked up, so it is ignored.
            var given = headers.ToDictionary(h => h.Split('\t')[0]);
            // Each default line is swapped for the override with the same key, keeping the default
            // order; for example, SCORE-AVERAGE 71 replaces 55. Three comment lines follow, the
            // last naming the columns.
            var lines = new[] { "FILEFORMAT\t2", "TIMESTAMP\t" + date, "DURATION\t125.7", "BREATH-TYPE\tBalanced", "BREATH-PERIOD\t10", "BREATH-T1\t40",
                "BREATH-T2\t10", "BREATH-T3\t40", "BREATH-T4\t10", "SCORE-MAX\t73", "SCORE-AVERAGE\t55" }
                .Select(h => "H\t" + given.GetValueOrDefault(h.Split('\t')[0], h)).Concat(new[] { "#", "#", "#\tTIMESTAMP\tRR (ms)\tBPM (beats per min)\tCOHERENCE SCORE (%)" });
            // The list labels a session after this file name, not after its TIMESTAMP header.
            File.WriteAllLines(Path.Combine(phone.Files, name + ".hrp"), lines.Concat(rows));
        }

        /// <summary>Format 2 F rows: time (s), RR (ms) 800, 825, 850, 875..., BPM, coherence 0, 5, 10...</summary>
        static string[] Beats(int count)
        {
            // Running time in seconds, advanced inside the Select. ToArray runs the query once and
            // in order, so each row carries the sum of the RR values up to its own, for example
            // 0.8 and then 1.625.
            double time = 0;
            // RR values cycle through 800, 825, 850 and 875 ms, and BPM is integer division,
            // giving 75, 72, 70 and 68. Coherence rises by 5 per row from 0. The invariant culture
            // keeps a dot in the times.
            return Enumerable.Range(0, count).Select(i => 800 + i % 4 * 25)
                .Select((rr, i) => "F\t" + (time += rr / 1000.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + "\t" + rr + "\t" + 60000 / rr + "\t" + i * 5).ToArray();
        }

        /// <summary>Three sessions: 2024-03-05 (score 55, 20 beats), 2024-03-06 (score 71, 12 beats), 2023-12-31 (score 87.6, 8 beats).</summary>
        static void ThreeSessions(Phone phone)
        {
            // Listed newest first, these take the places (1/3) for 03-06, (2/3) for 03-05 and
            // (3/3) for the 2023 file, as the details tests expect.
            Session(phone, "2024-03-05-10-20-30", "2024/03/05-10:20:30-GMT+01:00", Beats(20));
            Session(phone, "2024-03-06-11-00-00", "2024/03/06-11:00:00-GMT+01:00", Beats(12), "SCORE-AVERAGE\t71", "SCORE-MAX\t90", "DURATION\t61");
            Session(phone, "2023-12-31-23-59-59", "2023/12/31-23:59:59-GMT+01:00", Beats(8), "SCORE-AVERAGE\t87.6", "DURATION\t30");
        }

        /// <summary>The archive list as "NAME SCORE" rows, newest first; a row's name is the last text above its score.</summary>
        static string Rows(string screen)
        {
            // For each score line, the name is the last earlier line not starting with "(",
            // followed by the text after the prefix, for example "2024/03/05 10:20:30 55%". A
            // score line with no such line above it makes Last throw.
            var lines = screen.Split('\n');
            return string.Join(" | ", lines.Select((l, i) => l.StartsWith(Score) ? lines.Take(i).Last(n => !n.StartsWith("(")) + " " + l.Substring(Score.Length) : null).Where(r => r != null));
        }

        [Fact]
        public void ListShowsEverySessionNewestFirstAlsoOneFinishedWhileTheTabIsAway()
        {
            using (var phone = new Phone())
            {
                Session(phone, "2024-03-05-10-20-30", "2024/03/05-10:20:30-GMT+01:00", Beats(20));
                // This file's average is unreadable; the list shows it as ERR with no percent
                // sign.
                Session(phone, "2024-03-06-11-00-00", "2024/03/06-11:00:00-GMT+01:00", Beats(20), "SCORE-AVERAGE\tabc");
                // 30 s of a 72 bpm camera signal, which is long enough for the 23 s session below
                // to leave an archive.
                string camera = phone.Write("pulse.txt", Phone.Camera(Phone.Paced(72, 30)));

                // The first tab 1 comes from Open, before the session. The session is started on
                // tab 0, stopped by tapping the BPM reading after 23 s, and then the list is
                // opened again.
                string output = phone.Run(Open + "; tab 0; " + Phone.StartSession + "; wait 23; tap BPM:; tab 1", "--camera", camera);

                Assert.Equal("2024/03/06 11:00:00 ERR | 2024/03/05 10:20:30 55%", Rows(Phone.After(output, "tab 1")));
                // The recorded file is the only one not named 2024...; its name is its start time
                // as yyyy-MM-dd-HH-mm-ss.
                string recorded = phone.Archives.Select(Path.GetFileNameWithoutExtension).Single(f => !f.StartsWith("2024"));
                string average = File.ReadAllLines(Path.Combine(phone.Files, recorded + ".hrp")).Single(l => l.StartsWith("H\tSCORE-AVERAGE\t")).Split('\t')[2];
                string[] parts = recorded.Split('-');
                // Rebuilds the list label from the file name: yyyy-MM-dd-HH-mm-ss becomes
                // yyyy/MM/dd HH:mm:ss.
                string name = parts[0] + "/" + parts[1] + "/" + parts[2] + " " + parts[3] + ":" + parts[4] + ":" + parts[5];
                // On the second opening, the new session is on top, with its score taken from the
                // SCORE-AVERAGE in its own file.
                Assert.Equal(name + " " + average + "% | 2024/03/06 11:00:00 ERR | 2024/03/05 10:20:30 55%", Rows(Phone.After(output, "tab 1", 2)));
            }
        }

        [Fact]
        public void TappingASessionShowsItsDetailsAndSwipesMoveBetweenSessions()
        {
            using (var phone = new Phone())
            {
                ThreeSessions(phone);

                // Swipes act on the date label: left moves to the next older session, right to the
                // next newer one.
                string output = phone.Run(Open + "; tap 2024/03/05 10:20:30; swipe left " + AppResource.String44 + "; swipe right "
                    + AppResource.String44 + "; swipe right " + AppResource.String44);

                string shown = Phone.After(output, "tap 2024/03/05 10:20:30");
                Assert.Contains(Title + " (2/3)", shown);
                Assert.Contains(AppResource.String44 + " :  2024/03/05 - 10:20:30", shown);
                // A DURATION of 125.7 s shows as 02:05; the fraction is dropped, not rounded up to
                // 02:06.
                Assert.Contains(AppResource.String45 + " :  02:05", shown);
                Assert.Contains(AppResource.String22 + " :  Balanced - 10s", shown);
                Assert.Contains("40% 10% 40% 10%", shown);
                // Average, then maximum, both taken from the default headers.
                Assert.Contains(AppResource.String1 + " (" + AppResource.String46 + ") :  55%  / 73%", shown);
                // Two plots, each with three series holding one point per beat, which is 20 points
                // here.
                Assert.Equal(2, shown.Split('\n').Count(l => l == "plot: LineSeries 20 pts, LineSeries 20 pts, LineSeries 20 pts"));

                string next = Phone.After(output, "swipe left " + AppResource.String44);
                Assert.Contains(Title + " (3/3)", next);
                Assert.Contains(AppResource.String44 + " :  2023/12/31 - 23:59:59", next);
                Assert.Contains(AppResource.String45 + " :  00:30", next);
                // An average of 87.6 shows as 87, cut rather than rounded; the maximum stays at
                // the default 73.
                Assert.Contains("87%  / 73%", next);
                Assert.Contains("plot: LineSeries 8 pts, LineSeries 8 pts, LineSeries 8 pts", next);

                Assert.Contains(Title + " (2/3)", Phone.After(output, "swipe right " + AppResource.String44));
                // The second right swipe reaches the newest session, (1/3).
                string first = Phone.After(output, "swipe right " + AppResource.String44, 2);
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

                // The CSV is written under the data folder's cache with a fixed name and handed to
                // the share sheet by path.
                string csv = Path.Combine(phone.Data, "cache", "HeartRatePlusPRO.csv");
                Assert.Contains("share: HeartRate+ Coherence PRO " + csv, output);
                var lines = File.ReadAllLines(csv);
                // Header values are copied with units added: DURATION 61 becomes 61s, the period
                // becomes 10s, the structure is joined with " - ", and scores get %.
                Assert.Equal(new[] { "DATE,2024/03/06-11:00:00-GMT+01:00", "DURATION,61s", "BREATH-TYPE,Balanced", "BREATH-PERIOD,10s",
                    "BREATH-STRUCTURE,40% - 10% - 40% - 10%", "COHERENCE-AVERAGE,71%", "COHERENCE-MAXIMUM,90%", "TIMESTAMP,RR (ms), BPM (beats/min), COHERENCE%" }, lines.Take(8));
                // Eight header lines, then one row per beat, 12 here.
                Assert.Equal(8 + 12, lines.Length);
                // Each row holds the time, RR, BPM and coherence with %; the time 1.625 in the
                // second row is 0.8 plus 0.825 from Beats.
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

                // Answering String82 keeps the session. Back returns to the list, and each of the
                // three String81 answers then deletes the session being shown.
                string output = phone.Run(Open + "; tap 2024/03/05 10:20:30; tap delete.png; answer " + AppResource.String82 + "; back; tap 2024/03/05 10:20:30; tap delete.png; answer "
                    + AppResource.String81 + "; tap delete.png; answer " + AppResource.String81 + "; tap delete.png; answer " + AppResource.String81);

                Assert.Contains("alert: " + AppResource.String76 + " | " + AppResource.String102 + "  [" + AppResource.String81 + "] [" + AppResource.String82 + "]", Phone.After(output, "tap delete.png"));
                Assert.Contains(Title + " (2/3)", Phone.After(output, "answer " + AppResource.String82));
                // The kept session is still in the list.
                Assert.Contains("2024/03/05 10:20:30", Phone.After(output, "back"));
                // After deleting (2/3), the 2023 session takes its place, now (2/2).
                string next = Phone.After(output, "answer " + AppResource.String81);
                Assert.Contains(Title + " (2/2)", next);
                Assert.Contains("2023/12/31 - 23:59:59", next);
                // Deleting the last session in the list shows the one remaining, (1/1).
                Assert.Contains(Title + " (1/1)", Phone.After(output, "answer " + AppResource.String81, 2));
                // Deleting the only session returns to the list on tab 1, which has no details
                // title, no score rows and no files left.
                string list = Phone.After(output, "answer " + AppResource.String81, 3);
                Assert.Contains("tabs: 0 " + AppResource.String1 + " | 1 " + AppResource.String2 + " *", list);
                Assert.DoesNotContain(AppResource.String48, list);
                Assert.DoesNotContain(Score, list);
                Assert.Empty(phone.Archives);
            }
        }

        [Fact]
        public void FormatOneScoresAreFractionsAndItsRrSecondsFormatTwoIsTakenAsStored()
        {
            using (var phone = new Phone())
            {
                // Format 1: time in column 3, RR (s) in 9, BPM in 10, score in 11; a 0 RR row is dropped.
                Session(phone, "2019-09-25-07-30-43", "2019/09/25-07:30:43-GMT+02:00", new[] { "0.8127", "0.000000", "0.9001", "0.7555" }
                    .Select((rr, i) => "F\t" + i + "\tx\t" + i + ".5\tx\tx\tx\tx\tx\t" + rr + "\t74\t41").ToArray(), "FILEFORMAT\t1", "SCORE-AVERAGE\t0.873", "SCORE-MAX\t0.734");
                // A format 2 file whose average is a fraction is taken as stored, so 0.873 is
                // listed as 0%.
                Session(phone, "2024-03-05-10-20-30", "2024/03/05-10:20:30-GMT+01:00", Beats(4), "SCORE-AVERAGE\t0.873");

                // Opens and shares the format 1 session, so the CSV read below is that session's
                // file.
                string output = phone.Run(Open + "; tap 2019/09/25 07:30:43; tap share.png");

                // Fractions in a format 1 header are scaled to percent: 0.873 becomes 87%.
                Assert.Equal("2024/03/05 10:20:30 0% | 2019/09/25 07:30:43 87%", Rows(Phone.After(output, "tab 1")));
                string shown = Phone.After(output, "tap 2019/09/25 07:30:43");
                Assert.Contains(" :  87%  / 73%", shown);
                // Four rows, less the one with an RR of 0.000000, leave 3 points.
                Assert.Contains("plot: LineSeries 3 pts, LineSeries 3 pts, LineSeries 3 pts", shown);
                var csv = File.ReadAllLines(Path.Combine(phone.Data, "cache", "HeartRatePlusPRO.csv"));
                Assert.Equal(new[] { "COHERENCE-AVERAGE,87%", "COHERENCE-MAXIMUM,73%" }, csv.Skip(5).Take(2));
                // RR values in seconds become whole milliseconds with the rest dropped: 0.8127
                // gives 812 and 0.7555 gives 755. Times come from column 3, and BPM and score come
                // from columns 10 and 11 as stored.
                Assert.Equal(new[] { "0.5,812,74,41%", "2.5,900,74,41%", "3.5,755,74,41%" }, csv.Skip(8));
            }
        }

        [Fact]
        public void UnreadableValuesShowErrAndAShortHeaderStillLists()
        {
            using (var phone = new Phone())
            {
                // A TIMESTAMP with no GMT part, a zero duration, an unreadable T1 and an
                // unreadable maximum.
                Session(phone, "2024-03-05-10-20-30", "2024/03/05-10:20:30", Beats(4), "DURATION\t0", "BREATH-T1\tx", "SCORE-AVERAGE\t12", "SCORE-MAX\tn/a");
                // The fifth frame's RR is unreadable: the page keeps the four before it.
                Session(phone, "2024-03-06-11-00-00", "2024/03/06-11:00:00-GMT+01:00", Beats(4).Concat(new[] { "F\t4.2\tabc\t75\t20" }).ToArray(), "DURATION\tabc");
                // A hand-written file with a FILEFORMAT line that has no value, one other header
                // line and no rows.
                File.WriteAllLines(Path.Combine(phone.Files, "2024-03-07-12-00-00.hrp"), new[] { "H\tFILEFORMAT", "H\tSCORE-AVERAGE\t44" });

                // The right swipe moves from (2/3) to the newer 03-06 session.
                string output = phone.Run(Open + "; tap 2024/03/05 10:20:30; swipe right " + AppResource.String44);

                // The short file is still listed, with its score shown as a bare 0 rather than the
                // 44 in its header. The 03-06 file lists its default 55% despite its unreadable
                // DURATION.
                Assert.Equal("2024/03/07 12:00:00 0 | 2024/03/06 11:00:00 55% | 2024/03/05 10:20:30 12%", Rows(Phone.After(output, "tab 1")));
                string shown = Phone.After(output, "tap 2024/03/05 10:20:30");
                // A TIMESTAMP without the GMT part shows as ERR, and so does a DURATION of 0.
                Assert.Contains(AppResource.String44 + " :  ERR", shown);
                Assert.Contains(AppResource.String45 + " :  ERR", shown);
                Assert.Contains("ERR  " + AppResource.String93, shown);
                // With SCORE-MAX unreadable, both values show as ERR here, although the list
                // showed the average as 12%.
                Assert.Contains(" :  ERR  / ERR", shown);
                string swiped = Phone.After(output, "swipe right " + AppResource.String44);
                Assert.Contains(AppResource.String45 + " :  ERR", swiped);
                Assert.Contains("plot: LineSeries 4 pts, LineSeries 4 pts, LineSeries 4 pts", swiped);
            }
        }

        [Fact]
        public void FileNamesShowTheTimeBeforeAnUnderscoreOrThemselvesAndOpen()
        {
            using (var phone = new Phone())
            {
                // A dated name followed by an underscore and more text is labelled by the part
                // before the underscore.
                Session(phone, "2019-09-25-07-30-43_LF_L_HF_VHF_2", "2019/09/25-07:30:43-GMT+02:00", Beats(4), "SCORE-AVERAGE\t61");
                // A name that isn't a date labels itself, while the details page still takes its
                // date from TIMESTAMP.
                Session(phone, "my session", "2020/01/01-10:00:00-GMT+01:00", Beats(6));
                Session(phone, "2024-03-05-10-20-30", "2024/03/05-10:20:30-GMT+01:00", Beats(8));
                // A space between the date and the time in the name is accepted too.
                Session(phone, "2019-12-06 16-46-03_IB_Hearty_2", "2019/12/06-16:46:03-GMT+01:00", Beats(4), "SCORE-AVERAGE\t48");

                string output = phone.Run(Open + "; tap 2019/09/25 07:30:43; back; tap my session");

                // "my session" comes first even though its TIMESTAMP is 2020, which fits a list
                // sorted by file name in descending order.
                Assert.Equal("my session 55% | 2024/03/05 10:20:30 55% | 2019/12/06 16:46:03 48% | 2019/09/25 07:30:43 61%", Rows(Phone.After(output, "tab 1")));
                string underscore = Phone.After(output, "tap 2019/09/25 07:30:43");
                // It is last of the four in the list, so it shows as (4/4).
                Assert.Contains(Title + " (4/4)", underscore);
                Assert.Contains("2019/09/25 - 07:30:43", underscore);
                // Its own average of 61 with the default maximum of 73.
                Assert.Contains(" :  61%  / 73%", underscore);
                string named = Phone.After(output, "tap my session");
                Assert.Contains(Title + " (1/4)", named);
                Assert.Contains("2020/01/01 - 10:00:00", named);
                Assert.Contains("plot: LineSeries 6 pts, LineSeries 6 pts, LineSeries 6 pts", named);
            }
        }
    }
}
