/*
 * Runs the Android host inside this test's own process, with the bluetooth product marked as
 * bought beforehand, and checks that a session then runs past the trial limit. Because the test
 * sits in the "App statics" xunit collection, it never runs at the same time as other tests in
 * that collection.
 */
using System;
using System.IO;
using HeartRatePlusII.Resources;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>
    /// The one run of the app inside the test's own process: only a test's own call can mark a
    /// product bought in the store stand-in.
    /// </summary>
    [Collection("App statics")]
    public class BoughtTests
    {
        [Fact]
        public void AProductTheTestMarkedBoughtShowsAsBoughtAndLiftsTheTrial()
        {
            // Marked before the run starts, so the store's answer at startup already reports the
            // product as owned.
            Plugin.InAppBilling.InAppBillingImplementation.MarkPurchasedByTest("hr_bluetooth");
            using (var phone = new Phone())
            {
                // 110 s of a 72 bpm pulse swaying with a 10 s breath.
                string camera = phone.Write("pulse.txt", Phone.Camera(Phone.Paced(72, 110)));
                // Goes through the first-start screens, opens the String69 page on tab 2, then
                // starts a session on tab 0 and waits 100 s, past the 90 s trial.
                string commands = string.Join("\n", "answer Allow", "tap " + AppResource.String124, "tap " + AppResource.String100, "tap " + AppResource.String100,
                    "tab 2", "tap " + AppResource.String69, "wait 1", "back", "tab 0",
                    "tap " + AppResource.String18, "answer Allow", "wait 1.5", "tap " + AppResource.String18, "wait 100", "tap BPM:", "quit");
                var output = new StringWriter();
                var console = Console.Out;
                try
                {
                    StandIns.AndroidHost.Program.Run(new[] { "--data", phone.Data, "--camera", camera }, new StringReader(commands), TextWriter.Synchronized(output));
                }
                finally
                {
                    // Restores the console even if the run throws, so later tests don't write into
                    // this buffer.
                    Console.SetOut(console);
                }
                string screen = output.ToString();

                Assert.Contains("hr_bluetooth", screen);
                Assert.Contains(AppResource.String90, screen);
                Assert.Equal("True", phone.Pref("bluetoothFeature"));
                string afterTrial = screen.Substring(screen.IndexOf("> wait 100"));
                // The timer reads 0:01:4x and the String58 button of the trial pop-up never
                // appears, so the session outlived the trial.
                Assert.Contains("0:01:4", afterTrial);
                Assert.DoesNotContain(AppResource.String58, afterTrial);
                Assert.Single(phone.Archives);
            }
        }
    }
}
