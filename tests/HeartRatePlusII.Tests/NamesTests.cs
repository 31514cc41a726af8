/*
 * Checks two small app pieces directly, without the host: BleNamesResolver's lookup of full UUID
 * strings as a service, a characteristic or either, and HRPFile's display name and average-score
 * label built from a session file name.
 */
using HeartRatePlusII;
using Xunit;

namespace HeartRatePlusII.Tests
{
    public class NamesTests
    {
        [Fact]
        public void BleNamesResolverNamesServicesCharacteristicsAndUnknowns()
        {
            var resolver = new BleNamesResolver();
            // Each UUID is tried against both tables, so a known service UUID must come back
            // unknown as a characteristic, and the reverse.
            string heartRate = "0000180d-0000-1000-8000-00805f9b34fb";
            string measurement = "00002a37-0000-1000-8000-00805f9b34fb";

            Assert.Equal("Heart Rate", resolver.resolveServiceName(heartRate));
            Assert.Equal("Unknown Service", resolver.resolveServiceName(measurement));
            Assert.Equal("Heart Rate Measurement", resolver.resolveCharacteristicName(measurement));
            Assert.Equal("Unknown Characteristic", resolver.resolveCharacteristicName(heartRate));
            Assert.Equal("Service: Heart Rate", resolver.resolveUuid(heartRate));
            Assert.Equal("Characteristic: Heart Rate Measurement", resolver.resolveUuid(measurement));
            // The upper-cased form of a known UUID is not found, so the lookup matches the
            // lowercase text exactly.
            Assert.Equal("Unknown UUID", resolver.resolveUuid(heartRate.ToUpperInvariant()));
            Assert.True(resolver.isService(heartRate));
            Assert.False(resolver.isCharacteristic(heartRate));
        }

        [Fact]
        public void HrpFileShowsTheSessionTimeAndTheWholeAverageScore()
        {
            var plain = new HRPFile("2024-03-05-07-30-43", "87.5");
            var legacy = new HRPFile("2019-12-06-16-46-03_IB_Hearty_2", "61");
            var other = new HRPFile("notes.txt", "12");

            Assert.Equal("2024/03/05 07:30:43", plain.Name);
            // 87.5 shows as 87, so the fraction is dropped rather than rounded.
            Assert.EndsWith(": 87", plain.LabelScoreAv);
            // A name with extra text after the timestamp still shows only the timestamp.
            Assert.Equal("2019/12/06 16:46:03", legacy.Name);
            Assert.EndsWith(": 61", legacy.LabelScoreAv);
            Assert.Equal("notes.txt", other.Name);
        }
    }
}
