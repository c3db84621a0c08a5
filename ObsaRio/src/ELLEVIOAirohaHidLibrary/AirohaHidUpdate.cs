using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommonUpdateState = Updater.Common.Enums.Sdk;
using ObsaRio.ELLEVIOInterfaces;

namespace ObsaRio.ELLEVIOAirohaHidLibrary
{
    /// <summary>
    /// Upgrades Airoha HID devices one after another by running the command-line updater
    /// (AirohaHidCliUpdaterWrapper) for each, on a background task. Exit code 0 completes the
    /// device's update; any other code fails it, unless the wrapper has already ended it.
    /// </summary>
    public class AirohaHidUpdate : DFUBase
    {
        public AirohaHidUpdate(string firmwareFilePath, UpdateStatusCallback statusCallback, UpdateDeviceCallback finishCallback, CancellationTokenSource tokenSource, ulong context)
            : base(firmwareFilePath, statusCallback, finishCallback, tokenSource, context)
        {
        }

        internal void StartUpdate(List<DiscoverableDevice> devices)
        {
            var updatingDevice = new AirohaHidUpdatingDevice { TargetVersion = ELLEVIOStructures.AirohaZipFileStructure.ParseTargetVersion(FirmwareFilePath) };
            Task.Run(() =>
            {
                foreach (var discoverable in devices)
                {
                    if (TokenSource.IsCancellationRequested)
                        break;
                    var device = discoverable.device;
                    device.CurrentState = GlobalState.Downloading;
                    var wrapper = new AirohaHidCliUpdaterWrapper(updatingDevice, FirmwareFilePath, TokenSource.Token);
                    wrapper.StatusUpdate += UpdateStatus;
                    // A timeout already ends the device's update in the wrapper.
                    bool endReported = false;
                    wrapper.StatusUpdate += (d, state, type, percent) => endReported |= d != null && type == EventUpdateType.ErrorType;
                    UpdateStatus(device, CommonUpdateState.State.Downloading, EventUpdateType.StartedType, 0);
                    int exitCode = wrapper.Update(device);
                    RenriVel.LogWriter.Info($"Airoha HID update of device ID={device.DeviceID} ended with code {exitCode}");
                    if (!endReported)
                        UpdateStatus(device, CommonUpdateState.State.Downloading, exitCode == 0 ? EventUpdateType.CompletedType : EventUpdateType.ErrorType, exitCode == 0 ? 100 : 0);
                }
                DeviceService.ResetIsUpgradeInProgress();
            });
        }
    }
}
