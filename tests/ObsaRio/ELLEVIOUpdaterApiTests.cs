using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ELLEVIOUtils;
using ObsaRio;
using ObsaRio.ELLEVIOEnums;
using Xunit;

namespace Tests.ObsaRio
{
    [Collection("Logging")]
    public class ELLEVIOUpdaterApiTests
    {
        [Fact]
        public void InitializeFindsTheAttachedHeadsetAndReportsIt()
        {
            var initialized = new TaskCompletionSource<int>();
            Assert.Equal(0, ELLEVIOUpdaterApi.Initialize((code, api, context) => initialized.SetResult(code), 7, SdkDataSourceMode.Offline));
            Assert.True(initialized.Task.Wait(10000));
            Assert.Equal(0, initialized.Task.Result);

            // The SDK enumerates the attached headset in the background; the client reads it as XML.
            Device[] devices = new Device[0];
            for (var watch = Stopwatch.StartNew(); devices.Length == 0 && watch.ElapsedMilliseconds < 10000; Thread.Sleep(100))
            {
                Assert.Equal(0, ELLEVIOUpdaterApi.Instance.GetSerializedAvailableDevices(out string xml));
                devices = SerializationHelper.DeserializeXmlString<Device[]>(xml);
            }
            Device device = devices.Single();
            Assert.Equal("Simulated Headset", device.Name);
            Assert.Equal("1.0.0", device.FWVersion);

            Assert.Equal(0, ELLEVIOUpdaterApi.Instance.GetCurrentFirmwareVersion(device.DeviceID, out string version));
            Assert.Equal("1.0.0", version);
        }
    }
}
