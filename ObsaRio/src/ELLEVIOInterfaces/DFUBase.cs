using System.Threading;
using CommonUpdateState = Updater.Common.Enums.Sdk;
using ObsaRio.ELLEVIOEnums;
using ELLEVIOUtils;

namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// What the HID DFU and Airoha HID updates share: the firmware file, the client's status and
    /// finish callbacks with their context, and the token that aborts the update. A completed or
    /// failed step ends the device's update: it goes back to Idle and the finish callback hears the
    /// result.
    /// </summary>
    public abstract class DFUBase
    {
        protected readonly string FirmwareFilePath;
        protected readonly UpdateStatusCallback StatusCallback;
        protected readonly UpdateDeviceCallback FinishCallback;
        protected readonly CancellationTokenSource TokenSource;
        protected readonly ulong Context;

        protected DFUBase(string firmwareFilePath, UpdateStatusCallback statusCallback, UpdateDeviceCallback finishCallback, CancellationTokenSource tokenSource, ulong context)
        {
            FirmwareFilePath = firmwareFilePath;
            StatusCallback = statusCallback;
            FinishCallback = finishCallback;
            TokenSource = tokenSource;
            Context = context;
        }

        /// <summary>A null device (an abort before any device started) reports with device ID -1.</summary>
        public void UpdateStatus(Device device, CommonUpdateState.State state, EventUpdateType eventType, int percent)
        {
            StatusCallback?.Invoke(device?.DeviceID ?? -1, (int)state, (int)eventType, percent, Context);
            if (device == null || (eventType != EventUpdateType.CompletedType && eventType != EventUpdateType.ErrorType))
                return;

            device.CurrentState = GlobalState.Idle;
            var result = eventType == EventUpdateType.CompletedType ? DeviceServiceOperationResult.Success
                : TokenSource.IsCancellationRequested ? DeviceServiceOperationResult.UpgradeAborted : DeviceServiceOperationResult.DeviceDownloadingFailed;
            FinishCallback?.Invoke(result.ToSdkOperationResult(), device.SerializeObject(), Context);
        }

        public void AbortUpdate() => TokenSource.Cancel();
    }
}
