/*
 * Drives the DFU engine wrapper through its reconfigure, download and verify stages against a
 * simulated headset. It then checks the headset's firmware version, its mode and the status events
 * the wrapper raised. Each test plugs a headset with its own number and detaches it before
 * asserting, so a failed assertion leaves nothing attached.
 */
using System.Collections.Generic;
using System.Text;
using DeviceSim;
using DFU_CLI;
using Xunit;

namespace Tests.DFUCLI
{
    public class DFUEngineWrapperTests
    {
        private static unsafe List<Status> Upgrade(SimulatedHeadset headset, byte[] image)
        {
            Module1.SleepScale = 0;
            var events = new List<Status>();
            using (var wrapper = new DFUEngineWrapper())
            {
                wrapper.ManagedCallbackEvent += events.Add;
                // fixed pins the array while the calls below hold its address. For the empty array
                // of the second test, the pointer is null and the length is 0.
                fixed (byte* data = image)
                {
                    // The stages the SDK runs one after another: reconfigure, download, verify.
                    wrapper.StartReconfiguring(headset.DevicePath, data, image.Length, null, 0, false);
                    wrapper.StartDownloading(headset.DevicePath, data, image.Length, null, 0, false);
                }
                wrapper.StartVerifying(headset.DevicePath);
            }
            return events;
        }

        private static SimulatedHeadset Plug(int n)
        {
            SimulatedHeadset headset = SimulatedUsb.CreateDefault(n);
            SimulatedUsb.Attach(headset);
            return headset;
        }

        [Fact]
        public void UpgradeWritesTheImageAndReportsEachStage()
        {
            SimulatedHeadset headset = Plug(21);
            byte[] image = new byte[3000];
            Encoding.ASCII.GetBytes("VERSION=2.1.0").CopyTo(image, 2000);

            List<Status> events = Upgrade(headset, image);
            SimulatedUsb.Detach(headset);

            Assert.Equal("2.1.0", headset.FirmwareVersion);
            Assert.Equal("HID", headset.Mode);
            Assert.Contains(events, s => s.State == 4 && s.Event == 1);
            Assert.DoesNotContain(events, s => s.Event == 3);
            // Only the events of kind 2 are gathered here, and their states must come in exactly
            // this order.
            Assert.Equal(new[] { 2, 4, 5 }, events.FindAll(s => s.Event == 2).ConvertAll(s => s.State));
        }

        [Fact]
        public void EmptyImageFailsTheDownloadAndKeepsTheFirmware()
        {
            SimulatedHeadset headset = Plug(22);

            List<Status> events = Upgrade(headset, new byte[0]);
            SimulatedUsb.Detach(headset);

            Assert.Equal("1.0.0", headset.FirmwareVersion);
            // With no data, state 4 reports event 3 rather than event 2, and the headset keeps its
            // default version 1.0.0.
            Assert.Contains(events, s => s.State == 4 && s.Event == 3);
            Assert.DoesNotContain(events, s => s.State == 4 && s.Event == 2);
        }
    }
}
