/*
 * Drives the app through the Phone host with scripted commands, then checks both the rendered
 * screen text and the preferences and secure values the app stored. A fresh phone shows the
 * privacy gate with the defaults already written. Consent is refused until a box is ticked, and
 * once given it persists across later runs of the same phone.
 */
using HeartRatePlusII.Resources;
using Xunit;

namespace HeartRatePlusII.Tests
{
    /// <summary>A. Start and lifecycle, through the host.</summary>
    public class StartTests
    {
        [Fact]
        public void FirstStartWritesTheDefaultsAndShowsThePrivacyGate()
        {
            // Each test gets its own Phone and disposes it at the end of the using block.
            using (var phone = new Phone())
            {
                string screen = phone.Run("screen");

                Assert.Contains("=== PrivacyFull ===", screen);
                Assert.Contains("[Allow] [Deny]", screen);
                // All three consent boxes start unticked, shown as "[ ]".
                Assert.Contains("[ ]  " + AppResource.String122, screen);
                Assert.Contains("[ ]  " + AppResource.String123, screen);
                Assert.Contains("[ ]  " + AppResource.String124, screen);
                Assert.Contains("status bar #323232", screen);
                // The defaults are written before any input, and booleans read back as the strings
                // "False" and "True".
                Assert.Equal("10", phone.Pref("secondiCicloRespiro"));
                Assert.Equal("camera", phone.Pref("tipoSensoreAttivo"));
                Assert.Equal("Bilanciato", phone.Pref("CicloRespiro"));
                Assert.Equal("False", phone.Pref("bluetoothFeature"));
                Assert.Equal("False", phone.Pref("cameraFeature"));
            }
        }

        [Fact]
        public void PrivacyGateRefusesWithoutConsentThenOpensTheTabsForGood()
        {
            using (var phone = new Phone())
            {
                // Allow is answered and String100 is tapped with no box ticked, so the String127
                // alert appears and PrivacyRead stays unset.
                string refused = phone.Run("answer Allow; tap " + AppResource.String100);
                Assert.Contains("alert: " + AppResource.String76 + " | " + AppResource.String127, refused);
                Assert.Null(phone.Secure("PrivacyRead"));

                // Only the String122 box is ticked here; the permissions read back below follow
                // from that choice.
                string accepted = phone.Run("tap " + AppResource.String122 + "; " + Phone.PrivacyPage);
                Assert.Contains("tabs: 0 " + AppResource.String1 + " *", accepted);
                Assert.Equal("1.0", phone.Secure("PrivacyRead"));
                Assert.Equal("True", phone.Secure("AnalyticsPermission"));
                Assert.Equal("False", phone.Secure("CrashPermission"));

                // A later Run on the same phone skips the gate, so the consent stored by the
                // previous run is read back.
                string again = phone.Run("screen");
                Assert.DoesNotContain("PrivacyFull", again);
                Assert.Contains("tabs: 0 " + AppResource.String1 + " *", again);
            }
        }
    }
}
