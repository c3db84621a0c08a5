/*
 * Carries the failing progress status and message of a firmware update; its type alone makes a
 * result report failure.
 */
using GNAudio.DeviceApis.FirmwareUpdate;

namespace CydaZo.FirmwareUpdate
{
    internal class FirmwareUpdateError : FirmwareUpdateResult
    {
        public FirmwareUpdateProgressStatus Status { get; }
        public string Message { get; }

        public FirmwareUpdateError(FirmwareUpdateProgressStatus status, string message)
        {
            Status = status;
            Message = message;
        }
    }
}
