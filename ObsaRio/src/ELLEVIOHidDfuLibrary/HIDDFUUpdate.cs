/*
 * Upgrades a list of HID DFU devices one at a time on a thread pool task and checks the shared
 * token before each device. After the loop it clears the upgrade-in-progress flag. Each device
 * gets a new library instance whose progress, done and abort events are forwarded to UpdateStatus.
 * CurrentDevice records the device being upgraded so that SendAbortState can report it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonUpdateState = Updater.Common.Enums.Sdk;
using ObsaRio.ELLEVIOInterfaces;

namespace ObsaRio.ELLEVIOHidDfuLibrary
{
    /// <summary>
    /// Upgrades HID DFU devices one after another through HIDDFULibrary, on a background task, and
    /// reports each device's progress, completion or failure.
    /// </summary>
    public class HIDDFUUpdate : DFUBase
    {
        /// <summary>
        /// Null outside an Upgrade call. An abort then reports without a device, so the finish
        /// callback is not invoked.
        /// </summary>
        private Device CurrentDevice;

        public HIDDFUUpdate(string firmwareFilePath, UpdateStatusCallback statusCallback, UpdateDeviceCallback finishCallback, CancellationTokenSource tokenSource, ulong context)
            : base(firmwareFilePath, statusCallback, finishCallback, tokenSource, context)
        {
        }

        internal void StartUpdateHIDDfu(List<DiscoverableDevice> devices)
        {
            Task.Run(() =>
            {
                foreach (var discoverable in devices)
                {
                    if (TokenSource.IsCancellationRequested)
                        break;
                    Upgrade(discoverable.device);
                }
                DeviceService.ResetIsUpgradeInProgress();
            });
        }

        /// <summary>Reports the current device as aborted and stops the running upgrade.</summary>
        public void SendAbortState()
        {
            AbortUpdate();
            // The token is cancelled first, so the base class maps this ErrorType to
            // UpgradeAborted rather than DeviceDownloadingFailed, and the current device returns
            // to Idle.
            UpdateStatus(CurrentDevice, CommonUpdateState.State.Aborting, EventUpdateType.ErrorType, 0);
        }

        private void Upgrade(Device device)
        {
            CurrentDevice = device;
            device.CurrentState = GlobalState.Downloading;
            var library = new HIDDFULibrary(TokenSource.Token);
            // Set by the done and abort events, so the status check below does not report a second
            // end for a device that the library already ended.
            bool ended = false;
            library.UpdateProgressEvent += (s, e) => UpdateStatus(device, CommonUpdateState.State.Downloading, EventUpdateType.ProgressType, e.Percent);
            library.UpdateDoneEvent += (s, e) => { ended = true; UpdateStatus(device, CommonUpdateState.State.Downloading, EventUpdateType.CompletedType, 100); };
            library.UpdateAbortEvent += (s, e) => { ended = true; UpdateStatus(device, CommonUpdateState.State.Aborting, EventUpdateType.ErrorType, 0); };

            UpdateStatus(device, CommonUpdateState.State.Downloading, EventUpdateType.StartedType, 0);
            var core = device.CurrentCoreConfiguration;
            // Without a core configuration, Usage and UsagePage are sent as 0. All four values are
            // cast to 16 bits.
            int result = library.upgradeWithConnect(FirmwareFilePath, (ushort)device.DeviceProperties.VendorId, (ushort)device.DeviceProperties.ProductId,
                (ushort)(core?.Usage ?? 0), (ushort)(core?.UsagePage ?? 0));
            // A non-zero status with no earlier event is logged and reported as ErrorType. Through
            // the base class this returns the device to Idle and tells the finish callback it
            // failed, or that it was aborted if the token is cancelled.
            if (!ended && result != (int)LibraryStatus.HIDDFU_ERROR_NONE)
            {
                RenriVel.LogWriter.Error($"HID DFU upgrade of device ID={device.DeviceID} failed: {(LibraryStatus)result}");
                UpdateStatus(device, CommonUpdateState.State.Downloading, EventUpdateType.ErrorType, 0);
            }
            // Cleared so that a later SendAbortState does not report a device whose upgrade has
            // already ended.
            CurrentDevice = null;
        }
    }
}
