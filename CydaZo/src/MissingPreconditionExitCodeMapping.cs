/*
 * Turns a precondition status code from the firmware updater into the process exit code. Several
 * build-vector problems end up as a single InvalidBuildVector code, and the two target-mismatch
 * statuses and the two missing-region statuses each share one code too. Any status not listed
 * becomes the generic PreconditionsNotSatisfied. The overload for a protocol precondition status
 * reports only the first missing precondition, and an empty list counts as success.
 */
using GNAudio.DeviceApis.FirmwareUpdate;
using System.Linq;

namespace CydaZo
{
    internal static class MissingPreconditionExitCodeMapping
    {
        public static ExitCode GetExitCode(PreconditionStatusCode statusCode)
        {
            switch (statusCode)
            {
                // "No updates needed" comes in as a precondition status but is reported with its
                // own FirmwareAlreadyUpToDate code, so callers can tell it apart from a real
                // failure.
                case PreconditionStatusCode.NoUpdatesNeeded: return ExitCode.FirmwareAlreadyUpToDate;
                case PreconditionStatusCode.CannotOpenFirmwareFile: return ExitCode.CannotOpenFirmwareFile;
                case PreconditionStatusCode.InvalidBuildVector: return ExitCode.InvalidBuildVector;
                case PreconditionStatusCode.BuildVectorFirmwareFileIsMissing: return ExitCode.InvalidBuildVector;
                case PreconditionStatusCode.BuildVectorLanguageIsMissing: return ExitCode.InvalidBuildVector;
                case PreconditionStatusCode.BuildVectorFileMissing: return ExitCode.InvalidBuildVector;
                case PreconditionStatusCode.TargetMismatch: return ExitCode.FirmwareFileDoesNotMatchDevice;
                case PreconditionStatusCode.TargetMismatchInBuildVector: return ExitCode.FirmwareFileDoesNotMatchDevice;
                case PreconditionStatusCode.HeadsetNotDocked: return ExitCode.HeadsetNotDocked;
                case PreconditionStatusCode.RegionIsMissingInBuildVector: return ExitCode.RegionNotFoundInBuildVector;
                case PreconditionStatusCode.DfuLibNotAvailable: return ExitCode.FailedToLoadDfuDriver;
                case PreconditionStatusCode.LanguageIsMissingInBuildVector: return ExitCode.LanguageNotFoundInBuildVector;
                case PreconditionStatusCode.FirmwareUpdateFailed: return ExitCode.FirmwareUpdateFailed;
                case PreconditionStatusCode.HeadsetNotConnected: return ExitCode.HeadsetNotConnected;
                case PreconditionStatusCode.BatteryLevelTooLowForOtaUpdate: return ExitCode.BatteryLevelTooLowForOtaUpdate;
                case PreconditionStatusCode.ChargingCaseBatteryLevelTooLow: return ExitCode.ChargingCaseBatteryLevelTooLow;
                case PreconditionStatusCode.GnProtocolUpdateMethodNotSupportedOnArm: return ExitCode.FirmwareUpdateNotSupportedOnArmProcessor;
                case PreconditionStatusCode.TuneRegionIsMissingInBuildVector: return ExitCode.RegionNotFoundInBuildVector;
                // Statuses without an entry of their own, including Success passed in here, end as
                // PreconditionsNotSatisfied.
                default: return ExitCode.PreconditionsNotSatisfied;
            }
        }

        /// <summary>
        /// Only the first missing precondition sets the code, so the order of the list decides
        /// which one is reported. For example, a list of [HeadsetNotDocked, TargetMismatch] gives
        /// HeadsetNotDocked, and an empty list gives Success.
        /// </summary>
        internal static ExitCode GetExitCode(ProtocolPreconditionStatus preconditionStatus)
        {
            return preconditionStatus.MissingPreconditions.Any()
                ? GetExitCode(preconditionStatus.MissingPreconditions.First())
                : ExitCode.Success;
        }
        
    }
}
