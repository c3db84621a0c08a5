/*
 * Represents a firmware update outcome whose success is decided by its runtime type: a plain
 * result means success, and a FirmwareUpdateError means failure.
 */
using GNAudio.DeviceApis.FirmwareUpdate;

namespace CydaZo.FirmwareUpdate
{
    public class FirmwareUpdateResult
    {
        public bool Success => this is not FirmwareUpdateError;

        public static FirmwareUpdateResult Ok() => new FirmwareUpdateResult();

        public static FirmwareUpdateResult Failed(FirmwareUpdateProgressStatus status, string message) => new FirmwareUpdateError(status, message);

        protected FirmwareUpdateResult()
        {
            
        }
    }
}
