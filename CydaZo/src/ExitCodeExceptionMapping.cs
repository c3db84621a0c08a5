/*
 * Turns an exception from device lookup, validation or the firmware update into the process exit
 * code. Cases are checked top to bottom and the first match wins, so an exception whose type
 * derives from a type listed higher up gets that higher entry's code. A precondition failure is
 * passed on to MissingPreconditionExitCodeMapping, which picks a code from the missing
 * precondition it carries. Any exception type not listed here, including a plain Exception,
 * becomes UnknownError. Several exception types share one code, for example both protocol
 * exceptions map to UnsupportedProtocol.
 */
using System;
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Validation;
using GNAudio.DeviceApis.FirmwareUpdate.Preconditions;
using GNAudio.FirmwareUpdate.DeviceFirmwareUpdateInfo;
using CydaZo.Logging;

namespace CydaZo
{
    internal static class ExitCodeExceptionMapping
    {
        public static ExitCode GetExitCode(Exception ex)
        {
            switch (ex)
            {
                case DeviceInfoNotFoundException _:
                    return ExitCode.DeviceInfoXmlFileNotFound;
                case DeviceInfoFormatException _:
                    return ExitCode.DeviceInfoXmlFileSyntaxError;
                case CannotOpenFirmwareFileException _:
                    return ExitCode.CannotOpenFirmwareFile;
                case InvalidBuildVectorException _:
                    return ExitCode.InvalidBuildVector;
                case FirmwareUpdateNotSupportedForDeviceException _:
                    return ExitCode.FirmwareUpdateNotSupportedForThisDevice;
                case FirmwareUpdateNotSupportedInThisVersionException _:
                    return ExitCode.FirmwareUpdateNotSupportedByThisVersion;
                case RegionNotFoundInBuildVectorException _:
                    return ExitCode.RegionNotFoundInBuildVector;
                case LanguageNotFoundInBuildVectorException _:
                    return ExitCode.LanguageNotFoundInBuildVector;
                case TargetMismatchException _:
                    return ExitCode.FirmwareFileDoesNotMatchDevice;
                // The precondition exception carries its own status code, and that code decides
                // the exit code, so a NoUpdatesNeeded precondition ends as FirmwareAlreadyUpToDate
                // rather than as an error.
                case PreconditionNotSatisfiedException ps:
                    return MissingPreconditionExitCodeMapping.GetExitCode(ps.MissingPrecondition);
                case DowngradeNotAllowedException _:
                    return ExitCode.DowngradeNotAllowed;
                case FirmwareUpdateProtocolException _:
                    return ExitCode.UnsupportedProtocol;
                case UnknownFirmwareUpdateProtocolException _:
                    return ExitCode.UnsupportedProtocol;
                // OTA not being supported maps to a code that tells the user to connect a USB
                // cable, because an updater could not be created over the wireless link.
                case OtaNotSupportedException _:
                    return ExitCode.FailedToCreateOtaFwUpdaterConnectUsbCable;
                case HeadsetNotConnectedException _:
                    return ExitCode.HeadsetNotConnected;
                case FirmwareUpdateNotSupportedOnArmException _:
                    return ExitCode.FirmwareUpdateNotSupportedOnArmProcessor;
                case CreateFirmwareUpdaterException _:
                    return ExitCode.FailedToCreateFirmwareUpdater;
                case DeviceManagementException _:
                    return ExitCode.FailedToInitializeDeviceManager;
                case NoMatchingDeviceException _:
                    return ExitCode.NoMatchingDeviceAttached;
                case FailedToStartUpdateException _:
                    return ExitCode.FailedToStartFwUpdate;
                case FirmwareUpdateFailedException _:
                    return ExitCode.FirmwareUpdateFailed;
                case DeviceMatchingException _:
                    return ExitCode.ConflictingDeviceIds;
                case AmbiguousDeviceIdentificationException _:
                    return ExitCode.AmbiguousDeviceIds;
                case LogFileCreationException _:
                    return ExitCode.FailedToCreateLogFile;
                case UpdateProtocolNotSupportedOnConnectionException _:
                    return ExitCode.ProtocolNotSupportedOverConnection;
                // Anything unmatched, including a null exception, falls through to UnknownError.
                default:
                    return ExitCode.UnknownError;
            }
        }
    }
}
