/*
 * Tests the strap session and the sensor page on a host started with "--ble" and a strap file that
 * phone.Write produces. Each line of that file is an RR value, optionally followed by a second
 * number that the inline comments describe. Phone.After limits a check to the output that follows
 * a given command. Other checks read stored preferences and the archives that sessions leave
 * behind. When no strap file is passed, or Bluetooth is off, the session stops, nothing is
 * archived and the sensor falls back to the camera.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using HeartRatePlusII.Resources;
using StandIns;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>B5 strap session and D2 sensor page, through the host with the strap of --ble.</summary>
    public class StrapTests
    {
        /// <summary>The sensor already set to the strap (as the sensor page leaves it), intro pop-up off.</summary>
        static void StrapChosen(Phone phone) =>
            phone.Prefs("tipoSensoreAttivo", "bluetooth", "BLEconnectedID", StrapAdapter.StrapId.ToString(), "VisualizzaPopUpIniziale", "False");

        [Fact]
        public void SensorPageSavesTheFlashAndConnectsTheStrapShowingItsBeats()
        {
            using (var phone = new Phone())
            {
                // Each measurement with a 16-bit heart rate and the energy expended.
                string strap = phone.Write("strap.txt", Enumerable.Repeat("600 19", 40));
                // The first Bluetooth tap is answered Deny, which gives the String107 alert. After
                // OK, the second pass is allowed and picks Bluetooth#2.
                string screen = phone.Run(Phone.FirstStart + "; tab 2; tap " + AppResource.String23 +
                    "; tap " + AppResource.String81 + "; tap " + AppResource.String82 + "; tap " + AppResource.String60 +
                    "; tap Bluetooth; answer Deny; answer OK; tap Bluetooth; tap Bluetooth#2; answer Allow; wait 13", "--ble", strap);

                Assert.Equal("False", phone.Pref("statoFlash"));
                Assert.Contains("alert: " + AppResource.String76 + " | " + AppResource.String107, Phone.After(screen, "answer Deny"));
                // After the denial, the strap's name never shows in the output.
                Assert.DoesNotContain(StrapAdapter.StrapName, Phone.After(screen, "answer OK"));
                Assert.Contains(StrapAdapter.StrapName + "\nRSSI: " + StrapAdapter.StrapRssi + "  (IconBluetooth.png)", screen);
                // Every beat is 600 ms apart, so 60000 / 600 gives the 100 BPM shown.
                Assert.Contains(AppResource.String26 + ". " + AppResource.String28 + ": " + StrapAdapter.StrapRssi + " BPM: 100", screen);
                Assert.Equal("bluetooth", phone.Pref("tipoSensoreAttivo"));
                Assert.Equal(StrapAdapter.StrapId.ToString(), phone.Pref("BLEconnectedID"));
            }
        }

        [Fact]
        public void StrapSessionShowsBpmAndScoreAndArchivesTheStrapsRRInMs()
        {
            using (var phone = new Phone())
            {
                StrapChosen(phone);
                // About 100 bpm, the beat spacing swaying with a 10 s breath.
                double t = 0;
                // t adds up the beat spacings in seconds, so the sine follows elapsed time. The
                // first beat is 600 and moves t to 0.6. The spacing swings between 540 and 660 ms,
                // which is about 111 and 91 bpm and falls inside the 88 to 112 range checked
                // below.
                var rr = Enumerable.Range(0, 80).Select(i =>
                {
                    int r = (int)Math.Round(600 + 60 * Math.Sin(2 * Math.PI * t / 10));
                    t += r / 1000.0;
                    return r;
                }).ToArray();
                // Of every three beats, the second comes with a 16-bit heart rate, the third with the energy expended.
                string strap = phone.Write("strap.txt", rr.Select((r, i) => r + (i % 3 == 1 ? " 11" : i % 3 == 2 ? " 18" : "")));

                string screen = phone.Run(Phone.AcceptPrivacy + "; tap " + AppResource.String18 + "...; wait 25; tap BPM:", "--ble", strap);

                // Gathers every BPM reading printed during the run, including the one from the
                // final tap.
                var bpm = Regex.Matches(screen, @"BPM: (\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
                Assert.NotEmpty(bpm);
                Assert.All(bpm, b => Assert.InRange(b, 88, 112));
                Assert.Matches(Regex.Escape(AppResource.String13 + ": ") + @"\d+ %", screen);
                // The session must produce exactly one archive.
                string archive = Assert.Single(phone.Archives);
                var archived = Phone.ArchivedRR(archive);
                // At least 20 beats are needed so the comparison below covers a real stretch of
                // the sequence.
                Assert.True(archived.Length >= 20, archived.Length + " beats archived");
                // The first five beats are left out of the archive.
                Assert.Equal(rr.Skip(5).Take(archived.Length), archived);
            }
        }

        [Fact]
        public void NoStrapOrBluetoothOffStopsTheSessionAndTheSensorPageWarns()
        {
            using (var phone = new Phone())
            {
                StrapChosen(phone);
                // This run passes no "--ble" strap file, so the session started by String18 finds
                // no strap. The sensor page then tries again and gives the String109 alert.
                string noStrap = phone.Run(Phone.AcceptPrivacy + "; tap " + AppResource.String18 + "...; wait 4; tap " + AppResource.String62 +
                    "; tab 2; tap " + AppResource.String23 + "; answer Allow; wait 11");

                Assert.Contains(AppResource.String62 + "  (Bluetooth.png)", noStrap);
                Assert.Contains(AppResource.String97 + "\n", noStrap);
                Assert.Contains("alert: " + AppResource.String76 + " | " + AppResource.String109, noStrap);
                Assert.Empty(phone.Archives);
                // The strap id set by StrapChosen is cleared to Guid.Empty once no strap is found.
                Assert.Equal(Guid.Empty.ToString(), phone.Pref("BLEconnectedID"));

                // Bluetooth is off here, and both the session and the sensor page are answered
                // with String82.
                string off = phone.Run("tap " + AppResource.String18 + "...; answer " + AppResource.String82 + "; tab 2; tap " + AppResource.String23 +
                    "; answer " + AppResource.String82, "--bluetooth", "off");

                string alert = "alert: " + AppResource.String76 + " | " + AppResource.String77 + "  [" + AppResource.String81 + "] [" + AppResource.String82 + "]";
                // The alert must appear exactly twice, once for the session and once for the
                // sensor page.
                Assert.Equal(2, Regex.Matches(off, Regex.Escape(alert)).Count);
                Assert.Equal("camera", phone.Pref("tipoSensoreAttivo"));
                // Only the text after the last answer command is checked, so the row must show its
                // state as the script ends.
                Assert.Contains(AppResource.String60 + "  (more2xblack.png)", off.Split("> answer").Last());
            }
        }
    }
}
