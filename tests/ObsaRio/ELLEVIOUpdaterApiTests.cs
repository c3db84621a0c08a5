/*
 * Runs the updater SDK in offline mode against the simulated headsets. It checks device
 * enumeration, plug and rename events, driver install, the known-devices cache, offline refusals,
 * the configuration-write claim and unknown device ids. Every test first calls Initialize, which
 * waits for the SDK's asynchronous start callback. Results that arrive through callbacks are
 * turned into TaskCompletionSource or BlockingCollection waits with timeouts. Internal types the
 * public API does not expose are reached by reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ELLEVIOUtils;
using ObsaRio;
using ObsaRio.ELLEVIOEnums;
using DeviceSim;
using Updater.Common.Enums.Sdk;
using Xunit;

namespace Tests.ObsaRio
{
    [Collection("Logging")]
    public class ELLEVIOUpdaterApiTests
    {
        private static void Initialize()
        {
            var initialized = new TaskCompletionSource<int>();
            // Initialize returns 0 to accept the request, passing 7 as the context argument; the
            // code that matters reaches the callback later.
            Assert.Equal(0, ELLEVIOUpdaterApi.Initialize((code, api, context) => initialized.SetResult(code), 7, SdkDataSourceMode.Offline));
            Assert.True(initialized.Task.Wait(10000));
            Assert.Equal(0, initialized.Task.Result);
        }

        [Fact]
        public void InitializeFindsTheAttachedHeadsetAndReportsIt()
        {
            Initialize();

            // The SDK enumerates the attached headset in the background; the client reads it as XML.
            Device[] devices = new Device[0];
            // Enumeration finishes after Initialize returns, so the list is polled every 100 ms
            // for up to 10 s until it is not empty. Single then also requires exactly one attached
            // headset.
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

        [Fact]
        public void PluggingRenamingAndUnpluggingAHeadsetRaiseTheSubscribedEvents()
        {
            Initialize();
            var attached = new BlockingCollection<string>();
            var detached = new BlockingCollection<string>();
            var updated = new BlockingCollection<int>();
            // Subscriptions are cleared first so that only these three collections receive the
            // events.
            ELLEVIOUpdaterApi.Instance.ClearSubscriptions();
            Assert.Equal(0, ELLEVIOUpdaterApi.Instance.SubscribeEvents(attached.Add, detached.Add, updated.Add));
            var headset = SimulatedUsb.CreateDefault(5);

            SimulatedUsb.Attach(headset);
            // The headset found at start may be announced too; the plugged one follows.
            Device device;
            // Announcements are taken and skipped until one carries the plugged headset's instance
            // id as its location.
            do
            {
                Assert.True(attached.TryTake(out string attachedXml, 10000));
                device = SerializationHelper.DeserializeXmlString<Device>(attachedXml);
            }
            while (device.DeviceProperties.DeviceLocation != headset.InstanceId);
            // Each plug and unplug is announced once.
            Thread.Sleep(1000);
            // After a second of quiet, no further attach announcement for the same headset may be
            // queued.
            Assert.DoesNotContain(attached.ToArray(), x => SerializationHelper.DeserializeXmlString<Device>(x).DeviceProperties.DeviceLocation == headset.InstanceId);

            headset.Name = "Renamed Headset";
            SimulatedUsb.Reenumerate(headset);
            // Re-enumerating the renamed headset must raise the updated event with the device id
            // it already had.
            Assert.True(updated.TryTake(out int id, 15000));
            Assert.Equal(device.DeviceID, id);
            Assert.Equal(0, ELLEVIOUpdaterApi.Instance.GetDeviceName(id, out string name));
            Assert.Equal("Renamed Headset", name);

            SimulatedUsb.Detach(headset);
            Assert.True(detached.TryTake(out string xml, 15000));
            Assert.Equal(device.DeviceID, SerializationHelper.DeserializeXmlString<Device>(xml).DeviceID);
            Thread.Sleep(1000);
            Assert.DoesNotContain(detached.ToArray(), x => SerializationHelper.DeserializeXmlString<Device>(x).DeviceID == device.DeviceID);
            ELLEVIOUpdaterApi.Instance.ClearSubscriptions();
        }

        [Fact]
        public void DriverInstallWithoutTheOperatingSystemDataEndsInItsError()
        {
            Initialize();
            var installed = new TaskCompletionSource<int>();
            Assert.Equal(0, ELLEVIOUpdaterApi.Instance.InstallDrivers((code, context) => installed.SetResult(code), 3));
            Assert.True(installed.Task.Wait(10000));
            Assert.Equal((int)SdkErrorCodes.UnknownOperatingSystem, installed.Task.Result);
        }

        [Fact]
        public void AConnectedHeadsetIsInTheKnownDevicesCacheThatTheNextStartReads()
        {
            Initialize();
            var cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PRIROVIK", "ObsaRio", "known-devices.bin");
            // The cache is deleted first, so only a record written after this headset is plugged
            // can make the test pass.
            File.Delete(cache);
            var headset = SimulatedUsb.CreateDefault(6);
            SimulatedUsb.Attach(headset);
            try
            {
                // The next start is a new statistics service, which loads the enciphered cache file.
                var service = typeof(ELLEVIOUpdaterApi).Assembly.GetType("ObsaRio.ELLEVIODeviceStatistics.DeviceStatisticsService");
                bool known = false;
                for (var watch = Stopwatch.StartNew(); !known && watch.ElapsedMilliseconds < 15000; Thread.Sleep(200))
                {
                    // Activator.CreateInstance with true accepts a non-public constructor. Each
                    // pass builds a new instance, as the next start would, and passes are polled
                    // every 200 ms for up to 15 s.
                    var records = (IEnumerable<object>)service.GetMethod("GetKnownDevicesList").Invoke(Activator.CreateInstance(service, true), null);
                    known = records.Any(r => (string)r.GetType().GetProperty("MacAddress").GetValue(r) == headset.MacAddress);
                }
                Assert.True(known);
            }
            finally
            {
                SimulatedUsb.Detach(headset);
            }
        }

        [Fact]
        public void NotificationsAreRefusedOffline()
        {
            Initialize();
            // Since Initialize chose offline mode, the refusal comes back as the call's own return
            // value.
            Assert.Equal((int)SdkErrorCodes.ForbiddenInOfflineMode, ELLEVIOUpdaterApi.Instance.GetNotifications((code, json, context) => { }, 4));
        }

        [Fact]
        public void ARefusedConfigurationWriteLeavesTheRunningOneItsClaim()
        {
            Initialize();
            var service = typeof(ELLEVIOUpdaterApi).Assembly.GetType("ObsaRio.DeviceService");
            // A configuration write is running: it holds the claim.
            Assert.True((bool)service.GetMethod("SetConfigurationInProgress", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null, "{}", 1UL, null }));
            try
            {
                // Each refused set or reset must leave the claim, so the next one is refused too.
                for (var i = 0; i < 3; i++)
                {
                    var refused = new TaskCompletionSource<int>();
                    SetHeadsetConfigurationCallback callback = (code, succeeded, total, context) => refused.TrySetResult(code);
                    // The middle pass is a reset and the others are sets, so the test shows that a
                    // refused reset keeps the claim for the set after it. Each call accepts with
                    // 0, and the refusal comes through the callback.
                    Assert.Equal(0, i == 1 ? ELLEVIOUpdaterApi.Instance.ResetHeadsetConfiguration(1, null, callback, 8) : ELLEVIOUpdaterApi.Instance.SetHeadsetConfiguration(1, "{}", null, callback, 8));
                    Assert.True(refused.Task.Wait(10000));
                    Assert.Equal((int)SdkErrorCodes.DeviceConfigurationWriteInProgress, refused.Task.Result);
                }
            }
            finally
            {
                // Releases the claim even when an assertion fails, so later tests can write
                // configurations.
                service.GetMethod("ResetIsConfigurationInProgress").Invoke(null, null);
            }
        }

        [Fact]
        public void AnUnknownDeviceIdIsReportedAsNotFound()
        {
            Initialize();
            // No attached headset has the id 9999, and both lookups answer DeviceNotFound as their
            // return value.
            Assert.Equal((int)SdkErrorCodes.DeviceNotFound, ELLEVIOUpdaterApi.Instance.GetCurrentFirmwareVersion(9999, out string version));
            Assert.Equal((int)SdkErrorCodes.DeviceNotFound, ELLEVIOUpdaterApi.Instance.GetHeadsetDetails(9999, out string details));
        }
    }
}
