/*
 * Turns SDK error codes into short human-readable English messages. The int overload checks a raw
 * code against SdkErrorCodes and passes it to the enum overload. That overload's switch maps each
 * handled code to one fixed text. Several codes share a text, so a message cannot always be traced
 * back to a single code.
 */
using System;
using Updater.Common.Enums.Sdk;
namespace ELLEVIOUtils
{
    public static class SdkMessageBuilder
    {
        /// <summary>
        /// A raw integer must equal a declared SdkErrorCodes member; a number with no member is
        /// treated as an error rather than given a generic message.
        /// </summary>
        public static string GetSdkErrorMessage(int code)
        {
            // Enum.IsDefined accepts only values equal to a declared member, so a number that
            // matches no member fails here even though a direct cast would succeed.
            if (!Enum.IsDefined(typeof(SdkErrorCodes), code))
            {
                // The thrown type is the base Exception and its message includes the number, so
                // callers must catch Exception to handle unknown codes.
                throw new Exception($"Unknown SDK error code {code}");
            }
            // After the check above, the cast always names a declared member.
            return GetSdkErrorMessage((SdkErrorCodes)code);
        }
        /// <summary>
        /// Can also be called directly with any SdkErrorCodes value, including a cast number with
        /// no member. Such values match no case and come back as an empty string, as do declared
        /// members without a case.
        /// </summary>
        public static string GetSdkErrorMessage(SdkErrorCodes code)
        {
            // Starting from empty means every path through the switch returns a string, never
            // null.
            string message = string.Empty;
            switch (code)
            {
                // Stacked labels share one text. The server, device and general unknown-error
                // codes all read "Unknown error", so the source cannot be recovered from the
                // message.
                case SdkErrorCodes.UnknownErrorServer:
                case SdkErrorCodes.UnknownErrorDevice:
                case SdkErrorCodes.UnknownError:
                    message = "Unknown error";
                    break;
                case SdkErrorCodes.NotInitialized:
                    message = "Updater SDK not initialized";
                    break;
                case SdkErrorCodes.AsyncInvocationFailed:
                    message = "Failed to invoke async SDK operation";
                    break;
                // A cancelled device-service operation and a user interruption read the same.
                // UpgradeAborted, further down, has its own separate wording.
                case SdkErrorCodes.DeviceServiceOperationCancelled:
                case SdkErrorCodes.UserInterrupted:
                    message = "Operation cancelled by user";
                    break;
                case SdkErrorCodes.ForbiddenInOfflineMode:
                    message = "Operation is forbidden in offline mode";
                    break;
                case SdkErrorCodes.DLLDependencyMissing:
                    message = "Dependency DLL library is missing";
                    break;
                case SdkErrorCodes.ConnectedDevicesDetectionFailed:
                    message = "Device detection failed";
                    break;
                case SdkErrorCodes.CertificateInstallationFailed:
                    message = "Application certificate installation failed";
                    break;
                // ServerConnectionFailed, ServerOperationFailed, DataServerError,
                // InvalidServerResponse and ServerNotAvailable each get a distinct text, so these
                // server problems stay distinguishable by message.
                case SdkErrorCodes.ServerConnectionFailed:
                    message = "Server connection failed";
                    break;
                case SdkErrorCodes.ServerOperationFailed:
                    message = "Server operation failed";
                    break;
                case SdkErrorCodes.ReadDBFailed:
                    message = "Failed to read local DB file";
                    break;
                case SdkErrorCodes.LoadDevicesFailed:
                    message = "Failed to load device list";
                    break;
                case SdkErrorCodes.AccessViolation:
                    message = "Memory access violation";
                    break;
                case SdkErrorCodes.ReadPSKeyFailed:
                    message = "Failed to read device PSKey";
                    break;
                case SdkErrorCodes.WritePSKeyFailed:
                    message = "Failed to write device PSKey";
                    break;
                // FailedToReadDeviceHidData, further down, produces this identical text. Log the
                // numeric code as well when the two must be told apart.
                case SdkErrorCodes.ReadHIDDataFailed:
                    message = "Failed to read device HID data";
                    break;
                case SdkErrorCodes.GetDeviceNameFailed:
                    message = "Failed to read device name";
                    break;
                case SdkErrorCodes.GetFirmwareVersionFailed:
                    message = "Failed to read device firmware version";
                    break;
                case SdkErrorCodes.GetDeviceHIDInterfaceNumbersFailed:
                    message = "Failed to read device HID interface numbers";
                    break;
                case SdkErrorCodes.GetDeviceUSBInfoFailed:
                    message = "Failed to read device USB information";
                    break;
                case SdkErrorCodes.GetDeviceArrivalProcessingFailed:
                    message = "Failed to process device arrival event";
                    break;
                case SdkErrorCodes.GetDeviceRemoveProcessingFailed:
                    message = "Failed to process device removal event";
                    break;
                case SdkErrorCodes.GetDevicePathFailed:
                    message = "Failed to read device path";
                    break;
                case SdkErrorCodes.DatabaseUnavailable:
                    message = "SDK database not available";
                    break;
                case SdkErrorCodes.UnknownOperatingSystem:
                    message = "Failed to detect operating system";
                    break;
                case SdkErrorCodes.DataServerError:
                    message = "Failed to read data from remote server";
                    break;
                case SdkErrorCodes.InvalidData:
                    message = "Invalid data";
                    break;
                case SdkErrorCodes.SwitchToDFUModeFailed:
                    message = "Failed to switch device to DFU mode";
                    break;
                case SdkErrorCodes.SerializationFailed:
                    message = "Failed to serialize object";
                    break;
                case SdkErrorCodes.DeviceNotFound:
                    message = "Device not found";
                    break;
                case SdkErrorCodes.DeviceModelNotFound:
                    message = "Device model not found";
                    break;
                case SdkErrorCodes.DeviceReconfiguringFailed:
                    message = "Device reconfiguring failed";
                    break;
                case SdkErrorCodes.DeviceDownloadingFailed:
                    message = "Device firmware download failed";
                    break;
                case SdkErrorCodes.DeviceVerifyingFailed:
                    message = "Device firmware verification failed";
                    break;
                case SdkErrorCodes.CoreConfigurationNotFound:
                    message = "Matching core configuration not found";
                    break;
                case SdkErrorCodes.DriverNotFound:
                    message = "Driver file not found";
                    break;
                case SdkErrorCodes.DriverFileCorrupted:
                    message = "Driver file corrupted";
                    break;
                case SdkErrorCodes.DriverInstallerMissing:
                    message = "Driver installer is missing";
                    break;
                case SdkErrorCodes.DriverInstallerError:
                    message = "Driver installer internal error";
                    break;
                case SdkErrorCodes.DriverInstallationFailed:
                    message = "Driver installation failed";
                    break;
                case SdkErrorCodes.FirmwareNotFound:
                    message = "Firmware not found";
                    break;
                case SdkErrorCodes.FirmwareFileCorrupted:
                    message = "Firmware file corrupted";
                    break;
                case SdkErrorCodes.FirmwareFileMissing:
                    message = "Firmware file missing";
                    break;
                case SdkErrorCodes.FirmwareNotValidForMode:
                    message = "Firmware file not valid for current device mode";
                    break;
                case SdkErrorCodes.UpgradeInProgress:
                    message = "Another upgrade is in progress";
                    break;
                case SdkErrorCodes.NoActiveUpgrade:
                    message = "No active device upgrade";
                    break;
                case SdkErrorCodes.DeviceUpgradeNotSupported:
                    message = "Device upgrade not supported for current device";
                    break;
                case SdkErrorCodes.NotCompatibleDevicesForUpgrade:
                    message = "Not compatible devices are selected for an upgrade";
                    break;
                case SdkErrorCodes.UpgradeAborted:
                    message = "Upgrade was cancelled by user";
                    break;
                case SdkErrorCodes.BatteryLevelInsufficient:
                    message = "Device battery level insufficient";
                    break;
                case SdkErrorCodes.DeviceSettingsReadFailed:
                    message = "Failed to read device settings";
                    break;
                case SdkErrorCodes.DeviceConfigurationReadFailed:
                    message = "Failed to read device configuration";
                    break;
                case SdkErrorCodes.DeviceConfigurationWriteFailed:
                    message = "Failed to write device configuration";
                    break;
                case SdkErrorCodes.DeviceConfigurationReadInProgress:
                    message = "Another device configuration read is in progress";
                    break;
                case SdkErrorCodes.DeviceConfigurationWriteInProgress:
                    message = "Another device configuration write is in progress";
                    break;
                case SdkErrorCodes.DeviceConfigurationInvalidFormat:
                    message = "Invalid configuration format provided";
                    break;
                case SdkErrorCodes.DeviceConfigurationInvalidData:
                    message = "Invalid configuration data provided";
                    break;
                case SdkErrorCodes.DeviceConfigurationInvalidVersion:
                    message = "Latest firmware not installed";
                    break;
                case SdkErrorCodes.DeviceConfigurationFailed:
                    message = "Device configuration failed";
                    break;
                // Partial success is mapped through this same method as the failures; the method
                // makes no distinction between the two kinds of outcome.
                case SdkErrorCodes.DeviceConfigurationPartialSuccess:
                    message = "Device configuration partially succeeded";
                    break;
                case SdkErrorCodes.OpenTestEngineFailed:
                    message = "Failed to open test engine";
                    break;
                case SdkErrorCodes.FailedToReadDeviceHidData:
                    message = "Failed to read device HID data";
                    break;
                case SdkErrorCodes.CertificateNotInstalled:
                    message = "Application certificate is not installed";
                    break;
                case SdkErrorCodes.InvalidServerResponse:
                    message = "Unexpected remote server response";
                    break;
                case SdkErrorCodes.ServerNotAvailable:
                    message = "Remote server not available";
                    break;
                // This label sets no text, so it returns the empty starting value, the same as a
                // code with no case.
                case SdkErrorCodes.DeviceConfigurationInterrupted:
                    break;
            }
            // Either the text of the matched case or the empty starting value. No formatting or
            // localisation is applied here.
            return message;
        }
    }
}
