/*
 * Checks that a single-bit HID setting on register 5 of a simulated headset is read from, and
 * written to, that bit alone.
 */
using DeviceSim;
using ObsaRio;
using ObsaRio.ELLEVIOGenericHidLibrary;
using VelreRia;
using Xunit;

namespace Tests.ObsaRio
{
    [Collection("Logging")]
    public class DeviceConfigurationTests
    {
        [Fact]
        public void ASingleBitHidSettingIsReadAndWrittenOnItsBitAlone()
        {
            var headset = SimulatedUsb.CreateDefault(7);
            SimulatedUsb.Attach(headset);
            try
            {
                var device = new Device { DeviceProperties = new USBClass.DeviceProperties { DevicePath = headset.DevicePath } };
                // xxxx1xxx marks bit 3, value 0x08. 0x09 has that bit set and 0xF1 has it clear,
                // and turning it on gives 0xF1 | 0x08 = 0xF9 with the other seven bits kept.
                var bit3 = new HIDConfiguration(5, HIDConfigurationMethod.SingleBit, 0, new ByteData("xxxx1xxx", true), null, 0);

                GenericHid.WriteRegisters(headset.DevicePath, 5, new byte[] { 0x09 });
                Assert.True(device.IsConfigurationSet(bit3, device.ReadConfigurationHID(), out _));

                GenericHid.WriteRegisters(headset.DevicePath, 5, new byte[] { 0xF1 });
                Assert.False(device.IsConfigurationSet(bit3, device.ReadConfigurationHID(), out _));
                Assert.True(device.ApplyConfiguration(bit3, "On"));
                Assert.Equal(0xF9, device.ReadConfigurationHID()[5]);
            }
            finally
            {
                SimulatedUsb.Detach(headset);
            }
        }
    }
}
