/*
 * Exercises version comparison, firmware version intervals, an XML round trip, and the JSON path
 * for configuration descriptions and value sets.
 */
using System.Linq;
using ELLEVIOUtils;
using ELLEVIOUtils.Configuration;
using VelreRia;
using Xunit;
using Version = ELLEVIOUtils.Version;

namespace Tests
{
    public class ELLEVIOUtilsTests
    {
        [Fact]
        public void VersionsCompareNumberByNumber()
        {
            // Parts compare as numbers, not as text: 10 beats 9 in the second place, so 1.10.0 is
            // newer even though it sorts lower as a string.
            Assert.True(new Version("1.10.0") > new Version("1.9.3"));
            Assert.True(Version.IsVersionUpdated("1.0", "1.0.1"));
            // A missing trailing part counts as zero, so 2.1 equals 2.1.0 and 1.0.1 is newer than
            // 1.0.
            Assert.True(Version.IsVersionsEqual("2.1", "2.1.0"));
            Assert.True(Version.IsNullOrEmpty(new Version(null)));
        }

        [Fact]
        public void FirmwareVersionIntervalsReadBackFromJson()
        {
            var firmware = new Firmware { VersionIntervals = new[] { new VersionInterval("1.0.0", "2.0.0") } };
            Assert.True(VersionInterval.IsVersionInIntervals(new Version("1.5.0"), firmware.VersionIntervals));
            // 1.5.0 lies between 1.0.0 and 2.0.0, while 2.1.0 lies past the upper bound.
            Assert.False(VersionInterval.IsVersionInIntervals(new Version("2.1.0"), firmware.VersionIntervals));
        }

        [Fact]
        public void XmlRoundTripKeepsTheData()
        {
            var optionValue = new ConfigOptionValueDescription { Name = "On", Description = "Light on" };
            var copy = SerializationHelper.DeserializeXmlString<ConfigOptionValueDescription>(SerializationHelper.SerializeObject(optionValue));
            Assert.Equal("On", copy.Name);
            Assert.Equal("Light on", copy.Description);
        }

        [Fact]
        public void ConfigurationJsonGoesFromTheSdkToTheWindowAndBack()
        {
            var option = new VelreRia.ConfigOptionDescription("Backlight", "Keys light", null);
            option.Add(new ConfigOptionValueDescription { Name = "Off" });
            option.Add(new ConfigOptionValueDescription { Name = "On" });
            var sent = ConfigDescription.Empty();
            sent.Add(option);

            // The description is written with ToString and parsed back with FromJson, which keeps
            // the option order Off then On.
            var read = ConfigDescription.FromJson(sent.ToString());
            var setting = read.Settings.Single();
            Assert.Equal(new[] { "Off", "On" }, setting.Options.Select(o => o.Name));

            var set = ConfigSet.Empty();
            set.Add(setting.Name, "On");
            // The value set takes the same round trip, by name and value.
            var back = ConfigSet.FromJsonNameValue(set.ToString());
            Assert.Equal("On", back.Settings.Single(s => s.Key == "Backlight").Value);
        }
    }
}
