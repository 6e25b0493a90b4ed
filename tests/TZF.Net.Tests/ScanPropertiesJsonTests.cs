/*
 * Checks that ScanProperties serializes its enums as member names through Newtonsoft.Json and that
 * a deserialized copy carries the same values back. Nested and dictionary fields are covered too.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xunit;

namespace TZF.Net.Tests
{
    public class ScanPropertiesJsonTests
    {
        [Fact]
        public void ScanPropertiesRoundTripsWithEnumNames()
        {
            // Only the fields set below are changed, and every other field keeps the default that
            // ScanProperties gives it.
            var properties = new ScanProperties();
            properties.ScanStateInfo.ScanFrame = eScanFrameType.SectorScan;
            properties.ScanStateInfo.PointCount = 12;
            properties.ScanStateInfo.Temperature.TemperatureStatus.TemperatureStatus = eTemperatureStatus.NotAvailable;
            properties.TiltInfo.TiltCompensation = eTiltCompensationStatus.MeasuredAppliedOnFrame;
            properties.RegistrationInformation.Origin = new XYZ(1.5, -2, 3);
            properties.ComponentInfo = new Dictionary<string, string> { { "Intensity", "Luminance8" } };

            string json = JsonConvert.SerializeObject(properties);

            Assert.Contains("\"ScanFrame\":\"SectorScan\"", json);
            Assert.Contains("\"TemperatureStatus\":\"NotAvailable\"", json);
            Assert.Contains("\"TiltCompensation\":\"MeasuredAppliedOnFrame\"", json);
            // TimeStatus is never set in this test, so this asserts that its default serializes as
            // Available.
            Assert.Contains("\"TimeStatus\":\"Available\"", json);

            var read = JsonConvert.DeserializeObject<ScanProperties>(json);
            Assert.Equal(eScanFrameType.SectorScan, read.ScanStateInfo.ScanFrame);
            Assert.Equal(12UL, read.ScanStateInfo.PointCount);
            Assert.Equal(eTemperatureStatus.NotAvailable, read.ScanStateInfo.Temperature.TemperatureStatus.TemperatureStatus);
            Assert.Equal(eTiltCompensationStatus.MeasuredAppliedOnFrame, read.TiltInfo.TiltCompensation);
            // The origin is compared one component at a time as double arrays, and the literal -2
            // becomes -2.0.
            Assert.Equal(new[] { 1.5, -2, 3 }, new[] { read.RegistrationInformation.Origin.X, read.RegistrationInformation.Origin.Y, read.RegistrationInformation.Origin.Z });
            // ComponentInfo must come back as a dictionary keyed by component name.
            Assert.Equal("Luminance8", read.ComponentInfo["Intensity"]);
        }
    }
}
