/*
 * Answers queries about connected headsets and runs firmware upgrades and driver installation for
 * them. Each query method first sets its out value to a default (empty string, empty array or
 * null), looks the device up by ID in _AvailableDevices, and turns any exception into a logged
 * UnknownError instead of letting it escape. Firmware queries consider only the enabled firmwares
 * of the device's current core configuration whose version intervals contain the device's firmware
 * version. StartUpgrade checks its inputs and picks a firmware, then runs UpdateDevice on a
 * background task and reports every outcome through finishCallback, polling with timers when the
 * device has to reconnect before the update can finish. InstallDrivers installs the drivers for
 * the current OS in parallel and waits for them all; InstallDriversAsync wraps it so that its
 * callback cannot run before the method has returned.
 */
using VelreRia;
using RenriVel;
using ObsaRio.Extensions;
using ObsaRio.ELLEVIOAirohaHelpers;
using ObsaRio.ELLEVIOAirohaHidLibrary;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOHidDfuLibrary;
using ObsaRio.HelperClasses;
using ELLEVIOUtils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObsaRio.ELLEVIOInterfaces;
using Version = ELLEVIOUtils.Version;

namespace ObsaRio
{
    /// <summary>
    /// DeviceService exposes the methods needed to communicate with the ELLEVIOManagero SDK.
    /// </summary>
    internal partial class DeviceService : Form, IDeviceService
    {
        #region Member variables

        private HIDDFUUpdate HID_DFU_Update;
        private AirohaHidUpdate AirohaHidUpdate;
        private Action<Device> DeviceAttachedEvent;
        private Action<Device> DeviceDetachedEvent;
        private AttachedDeviceCallback DeviceAttachedStringEvent;
        private DetachedDeviceCallback DeviceDetachedStringEvent;
        private DevicePropertiesUpdatedCallback DevicePropertiesUpdatedEvent;
        private DeviceBatteryLevelCallback DeviceBatteryLevelChangedEvent;
        /// <summary>
        /// Replaced on every StartUpgrade call. The upgrade task reads its token once at start, so
        /// replacing the field on a later call leaves the earlier task tied to its own source.
        /// </summary>
        private CancellationTokenSource upgradeDeviceCancelTokenSource;
        private IntPtr _UsbEventHandle;
        private static DeviceService _Instance;
        private List<DeviceModel> _DeviceModelCatalog;

        #endregion // Member variables

        /// <summary>
        /// True only when DetectedDevices is non-null and holds at least one entry; a null
        /// collection gives false rather than throwing.
        /// </summary>
        public bool HasConnectedDevices => DetectedDevices?.Any() ?? false;

        #region Public methods

        /// <summary>
        /// Gets the list of headsets connected to this device.
        /// </summary>
        /// <param name="devices"> [out] The list of detected connected headsets. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        /// <remarks>
        /// For the operation to report success, at least one headset must be connected.
        /// </remarks>
        public DeviceServiceOperationResult GetAvailableDevices(out Device[] devices)
        {
            // Assigned before the try so the caller gets an empty, non-null array even when the
            // projection below throws.
            devices = Array.Empty<Device>();
            try
            {
                // Projects each DetectedDevices entry to its device member. An empty collection
                // still returns Success with an empty array. A null collection makes Select throw,
                // which the catch reports as UnknownError.
                devices = DetectedDevices.Select(d => d.device).ToArray();
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error("Exception caught when getting connected headsets.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the list of headsets connected to this device serialized as a string.
        /// </summary>
        /// <param name="serializedDevices"> [out] The serialized list of detected connected headsets. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        /// <remarks>
        /// For the operation to report success, at least one headset must be connected.
        /// </remarks>
        public DeviceServiceOperationResult GetSerializedAvailableDevices(out string serializedDevices)
        {
            serializedDevices = string.Empty;
            try
            {
                // Delegates the lookup, and any non-success code from it is passed back unchanged.
                // GetAvailableDevices catches all of its own exceptions, so an
                // InvalidOperationException reaching the handler below comes from the
                // serialization step.
                var gatResult = GetAvailableDevices(out var availableDevices);
                if (gatResult != DeviceServiceOperationResult.Success) { return gatResult; }
                // Serializes the projected device objects, not the DetectedDevices entries that
                // wrap them.
                serializedDevices = SerializationHelper.SerializeObject(availableDevices);
                return DeviceServiceOperationResult.Success;
            }
            catch (InvalidOperationException exc)
            {
                LogWriter.Error("Exception caught when serializing devices.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.SerializationFailed;
            }
            catch (Exception exc)
            {
                LogWriter.Error("Exception caught when getting serialized available devices.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the details of a headset connected to this device.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="deviceDetails"> [out] The serialized details of the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        public DeviceServiceOperationResult GetHeadsetDetails(int deviceId, out string deviceDetails)
        {
            // Left as an empty string on every failure path, including DeviceNotFound.
            deviceDetails = string.Empty;
            try
            {
                // An unknown ID is rejected with DeviceNotFound before anything is serialized.
                var dev = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (dev == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                // Serializes the whole matched Device from _AvailableDevices. If several devices
                // share the ID, FirstOrDefault picks the first one in list order.
                deviceDetails = SerializationHelper.SerializeObject(dev);
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting headset details for deviceId={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the name of a headset connected to this device.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="deviceName"> [out] The name of the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        public DeviceServiceOperationResult GetDeviceName(int deviceId, out string deviceName)
        {
            deviceName = string.Empty;
            try
            {
                // Same ID lookup as the other query methods. A device whose Name is null still
                // returns Success, with a null deviceName.
                var dev = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (dev == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                deviceName = dev.Name;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting device name for deviceId={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the current FW version of a headset connected to this device.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="deviceFWVersion"> [out] The current FW version of the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        /// <remarks>
        /// If the FW version could not be directly read from the device, such as when a flex connection
        /// is lost during a firmware update, the FW version will be estimated based on the common version
        /// string between the device's previous FW version and the intended new FW version. If no such version
        /// string is found, <see cref="DeviceServiceOperationResult.UnknownError"/> will be returned.  
        /// Returns <see cref="DeviceServiceOperationResult.DeviceNotFound"/> if the device cannot be found.
        /// </remarks>
        public DeviceServiceOperationResult GetCurrentFirmwareVersion(int deviceId, out string deviceFWVersion)
        {
            deviceFWVersion = string.Empty;
            try
            {
                var dev = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (dev == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                // The null-conditional chain yields null when either the version object or its
                // StringVersion is null. In that case the out value is null, not the empty
                // default, and the result is UnknownError.
                deviceFWVersion = dev.GetCurrentFirmwareVersion()?.StringVersion;
                if (deviceFWVersion == null)
                {
                    LogWriter.Error(String.Format("Failed to read device ID={0} current FW version.", dev.DeviceID));
                    return DeviceServiceOperationResult.UnknownError;
                }
                else
                {
                    return DeviceServiceOperationResult.Success;
                }
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting current firmware version for deviceID={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the download URL of the release notes of the current FW version of a headset connected to this device. 
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="releaseNote"> [out] The URL of the release notes of the current FW version of the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        /// <remarks>
        /// If the FW version could not be directly read from the device, such as when a flex connection
        /// is lost during a firmware update, the FW version will be estimated based on the common version
        /// string between the device's previous FW version and the intended new FW version before the
        /// FW release note URL is retrieved. Returns <see cref="DeviceServiceOperationResult.FirmwareNotFound"/> 
        /// if none of the released firmware for this device match its current FW version. Returns 
        /// <see cref="DeviceServiceOperationResult.DeviceNotFound"/> if the device cannot be found.
        /// </remarks>
        public DeviceServiceOperationResult GetDeviceFirmwareReleaseNoteUrl(int deviceId, out string releaseNote)
        {
            releaseNote = string.Empty;
            try
            {
                var dev = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (dev == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                // Prefers the FWVersion property already held on the device and reads the firmware
                // version from the device only when that is null.
                var currentFw = dev.FWVersion ?? dev.GetCurrentFirmwareVersion()?.StringVersion;
                // Exact, case-sensitive string match against the enabled firmwares of the current
                // core configuration. A version such as "1.2" does not match a stored "1.2.0".
                var firmware = GetFirmwareByVersion(dev, currentFw);
                if (firmware == null) { return DeviceServiceOperationResult.FirmwareNotFound; }
                // The stored URL is returned as is, so a firmware without a release note URL still
                // gives Success with a null or empty value.
                releaseNote = firmware.URLReleaseNote;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting release note URL for deviceID={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the download URL of the regulatory certification of a headset connected to this device.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="regCertUrl"> [out] The URL of the regulatory certification of the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        /// <remarks>
        /// Returns <see cref="DeviceServiceOperationResult.DeviceModelNotFound"/> if the device model cannot be found.
        /// </remarks>
        public DeviceServiceOperationResult GetDeviceRegulatoryCertificationUrl(int deviceId, out string regCertUrl)
        {
            regCertUrl = string.Empty;
            try
            {
                var dev = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (dev == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                // A device with no model is told apart from a missing device, so callers can tell
                // the two cases apart.
                if (dev.DeviceModel == null) { return DeviceServiceOperationResult.DeviceModelNotFound; }
                regCertUrl = dev.DeviceModel.UrlRegulatoryCertification;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting regulatory certification URL for deviceID={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the download URL of the user manual of a headset connected to this device.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="usrManUrl"> [out] The URL of the user manual of the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        /// <remarks>
        /// Returns <see cref="DeviceServiceOperationResult.DeviceModelNotFound"/> if the device model cannot be found.
        /// </remarks>
        public DeviceServiceOperationResult GetDeviceUserManualUrl(int deviceId, out string usrManUrl)
        {
            usrManUrl = string.Empty;
            try
            {
                var dev = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (dev == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                // Same checks and order as GetDeviceRegulatoryCertificationUrl; only the model
                // property read differs.
                if (dev.DeviceModel == null) { return DeviceServiceOperationResult.DeviceModelNotFound; }
                usrManUrl = dev.DeviceModel.UrlUserManual;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting user manual URL for deviceID={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Resolves the ID first. An unknown ID passes a null device on, and the other overload
        /// returns null for it.
        /// </summary>
        private Firmware GetFirmwareByVersion(int deviceId, string firmwareVersion) =>
            GetFirmwareByVersion(_AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId), firmwareVersion);

        /// <summary>
        /// Returns null when the device or its core configuration is null. A null Firmwares list is
        /// not guarded, so FirstOrDefault throws ArgumentNullException, which callers such as
        /// GetDeviceFirmwareReleaseNoteUrl report as UnknownError. Disabled firmwares never match.
        /// </summary>
        private Firmware GetFirmwareByVersion(Device device, string firmwareVersion) =>
            device?.CurrentCoreConfiguration?
            .Firmwares
            .FirstOrDefault(f => f.IsEnabled && f.VersionString == firmwareVersion);

        /// <summary>
        /// Gets the latest available FW version for a specified device.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="deviceFWVersion"> [out] The latest firmware version string. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        public DeviceServiceOperationResult GetLatestFirmwareVersion(int deviceId, out string deviceFWVersion)
        {
            deviceFWVersion = string.Empty;
            try
            {
                // The database check comes first, so with no database the caller gets
                // DatabaseUnavailable even for an unknown device ID.
                if (!_DatabaseAvailable) { return DeviceServiceOperationResult.DatabaseUnavailable; }
                var device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                var coreConfig = device.CurrentCoreConfiguration;
                if (coreConfig == null) { return DeviceServiceOperationResult.CoreConfigurationNotFound; }
                // Null and empty firmware lists give the same FirmwareNotFound result.
                if (coreConfig.Firmwares == null || !coreConfig.Firmwares.Any()) { return DeviceServiceOperationResult.FirmwareNotFound; }

                // Keeps enabled firmwares whose intervals contain the device's FWVersion property,
                // then takes the highest Version. For example, with the device on 1.2.0: if 1.3.0
                // allows 1.2.0, 1.4.0 does not, and 1.5.0 is disabled, the result is "1.3.0". If
                // nothing qualifies, Max returns null for this reference-typed selector, so
                // Success is returned with a null version.
                deviceFWVersion = coreConfig.Firmwares
                    .Where(
                        f => f.IsEnabled &&
                        VersionInterval.IsVersionInIntervals(new Version(device.FWVersion), f.VersionIntervals)
                    )
                    .Max(f => f.Version)?
                    .StringVersion;

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting latest firmware version for deviceId={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the list of available FW versions for a specified headset.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="deviceFWVersions"> [out] The list of available FW versions for the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        public DeviceServiceOperationResult GetAvailableFirmwareVersions(int deviceId, out string[] deviceFWVersions)
        {
            deviceFWVersions = Array.Empty<string>();
            try
            {
                if (!_DatabaseAvailable) { return DeviceServiceOperationResult.DatabaseUnavailable; }
                var device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                var coreConfig = device.CurrentCoreConfiguration;
                if (coreConfig == null) { return DeviceServiceOperationResult.CoreConfigurationNotFound; }
                if (coreConfig.Firmwares == null || !coreConfig.Firmwares.Any()) { return DeviceServiceOperationResult.FirmwareNotFound; }

                // Same filter as GetLatestFirmwareVersion, but every qualifying VersionString is
                // returned in the list's own order, unsorted. When nothing qualifies, the result
                // is Success with an empty array.
                deviceFWVersions = coreConfig.Firmwares
                   .Where(
                       f => f.IsEnabled &&
                       VersionInterval.IsVersionInIntervals(new Version(device.FWVersion), f.VersionIntervals)
                   )
                    .Select(fw => fw.VersionString)
                    .ToArray();

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting available firmware versions for deviceID={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Gets the headset image.
        /// </summary>
        /// <param name="deviceId"> The device ID. </param>
        /// <param name="deviceImage"> [out] The image of the headset. </param>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.Success"/> if the operation was successful.
        /// - Any other enum value if otherwise.
        /// </returns>
        /// <remarks>
        /// Returns <see cref="DeviceServiceOperationResult.InvalidData"/> if image data is empty.
        /// </remarks>
        public DeviceServiceOperationResult GetHeadsetImage(int deviceId, out byte[] deviceImage)
        {
            // Starts as null, unlike the string methods, so a failure before the model is found
            // leaves no array at all.
            deviceImage = null;
            try
            {
                if (!_DatabaseAvailable) { return DeviceServiceOperationResult.DatabaseUnavailable; }
                var device = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (device == null) { return DeviceServiceOperationResult.DeviceNotFound; }
                var deviceModel = device.DeviceModel;
                if (deviceModel == null) { return DeviceServiceOperationResult.DeviceModelNotFound; }
                deviceImage = deviceModel.IconBytes;
                // A null and a zero-length icon both give InvalidData. The out parameter then
                // still holds whatever the model returned (null or the empty array), and only the
                // log line tells the two apart.
                if (deviceImage != null && deviceImage.Length > 0)
                {
                    return DeviceServiceOperationResult.Success;
                }
                else
                {
                    LogWriter.Error("Device model IconBytes was " + (deviceImage == null ? "null" : "empty"));
                    return DeviceServiceOperationResult.InvalidData;
                }
            }
            catch (Exception exc)
            {
                LogWriter.Error(String.Format("Exception caught when getting headset image for deviceID={0}.", deviceId));
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Returns true for every driver, so InstallDrivers queues an install task for each entry
        /// in its filtered list and never takes its skip branch.
        /// </summary>
        public bool ShouldDriversBeInstalled(Driver driver)
        {
            return true;
        }

        /// <summary>
        /// Start upgrade that will proceed to upgrading to latest available firmware version (publicly) or to firmware
        /// whose full path is contained in variable <paramref name="firmwareFilePath"/>.
        /// </summary>
        public DeviceServiceOperationResult StartUpgrade(int deviceId, UpdateStatusCallback statusCallBack, UpdateDeviceCallback finishCallback, ulong context,
            string firmwareFilePath = null, string externalFlashFirmwareFilePath = null, string externalFlashSettingsJson = null, bool isReportOnly = false)
        {
            var invocationComplete = new ManualResetEvent(false);
            try
            {
                LogWriter.Info($"Starting upgrade for device ID={deviceId}");
                LogWriter.Trace($"Upgrade data: deviceID={deviceId}, context={context}, " +
                    $"firmwareFilePath={firmwareFilePath}, " +
                    $"externalFlashFirmwareFilePath={externalFlashFirmwareFilePath}, " +
                    $"externalFlashSettingsJson={externalFlashSettingsJson}, " +
                    $"isReportOnly={isReportOnly}");

                // A new source is created for this call only; the token below is what the task
                // checks before and during the wait for the device to reconnect.
                upgradeDeviceCancelTokenSource = new CancellationTokenSource();
                var token = upgradeDeviceCancelTokenSource.Token;
                // Everything below runs on a background task. The caller learns the outcome only
                // through finishCallback, and the catch at the end of this method covers only
                // failures to schedule the task.
                Task.Factory.StartNew(() =>
                {
                    // The device is looked up inside the task, so a device removed after the call
                    // returns is reported as DeviceNotFound through the callback, while the method
                    // itself has already returned Success.
                    var upgradingDevice = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                    if (upgradingDevice != null)
                    {
                        // Create temporary paths needed for the update process (e.g. extract updater files etc.)
                        var currentDeviceChipRevisionFriendlyName = upgradingDevice.ChipRevision?.RemoveInvalidChars();
                        // Gives each upgrade its own folder: DataFolder, then
                        // TEMPORARY_FILES_FOLDER, then the cleaned chip revision, a hyphen and a
                        // 32-hex-digit GUID ("N" format has no hyphens). With a null chip revision
                        // the interpolation inserts nothing, so the folder name is just "-"
                        // followed by the GUID.
                        var extractedFilesHelperPath = Path.Combine(
                            DataService.DataFolder,
                            Constants.TEMPORARY_FILES_FOLDER,
                            $"{currentDeviceChipRevisionFriendlyName}" + $"-{Guid.NewGuid().ToString("N")}");
                        // Kept inside the per-upgrade folder so that the recursive delete in the
                        // finally block removes it as well.
                        var tempZipExtractPath = Path.Combine(extractedFilesHelperPath, "tempZipExtractPath");

                        try
                        {
                            // Read once from the device. This value is used both for the interval
                            // filter below and for every callback in this task.
                            string currentFirmwareVersion = upgradingDevice.GetCurrentFirmwareVersion()?.StringVersion;
                            // With no file chosen, the upgrade stops early if no latest version
                            // can be determined. The DeviceServiceOperationResult code is cast by
                            // number into DeviceUpdatedResult, so what the caller sees depends on
                            // the two enums sharing underlying values.
                            if (firmwareFilePath == null)
                            {
                                var latestGetResult = GetLatestFirmwareVersion(deviceId, out var latestFW);
                                if (latestGetResult != DeviceServiceOperationResult.Success)
                                {
                                    LogWriter.Warn($"Failed to get latest FW version for device ID={deviceId} in order to verify if upgrade is possible. For upgrade without selected fw file. Current fw version for device is ({currentFirmwareVersion}) ");
                                    finishCallback?.Invoke((DeviceUpdatedResult)latestGetResult, deviceId, currentFirmwareVersion, firmwareFilePath ?? latestFW, String.Empty, context);
                                    return;
                                }
                            }
                            // Checked before the filter below, because that filter builds a
                            // Version from this string for every firmware.
                            if (String.IsNullOrWhiteSpace(currentFirmwareVersion))
                            {
                                LogWriter.Warn($"Failed to get current device FW version for device ID={deviceId} in order to verify if upgrade is possible.");
                                finishCallback?.Invoke((DeviceUpdatedResult)DeviceServiceOperationResult.FirmwareNotFound, deviceId, currentFirmwareVersion, firmwareFilePath ?? null, String.Empty, context);
                                return;
                            }
                            // The filter below reads Firmwares straight off the core
                            // configuration, so a missing configuration has to stop the upgrade
                            // here.
                            if (upgradingDevice.CurrentCoreConfiguration == null)
                            {
                                LogWriter.Warn($"Failed to get current core configuration for device ID={deviceId} in order to verify if upgrade is possible.");
                                finishCallback?.Invoke((DeviceUpdatedResult)DeviceServiceOperationResult.CoreConfigurationNotFound, deviceId, currentFirmwareVersion, firmwareFilePath, String.Empty, context);
                                return;
                            }
                            // Get available FW versions for this device
                            var availableFirmwares = upgradingDevice
                                .CurrentCoreConfiguration
                                .Firmwares
                                .Where(
                                    f => f.IsEnabled &&
                                    VersionInterval.IsVersionInIntervals(new Version(currentFirmwareVersion), f.VersionIntervals)
                                )
                                .ToList();

                            // Despite its name and the FirmwareFilePath property it is assigned
                            // to, this ends up holding the chosen firmware's VersionString.
                            string firmwareFilePathToUse;
                            if (firmwareFilePath != null)
                            {
                                // Substring match: the caller's value must appear inside a
                                // firmware's Filename or URLFile, and the first match in list
                                // order wins. For example, "fw_2.1" matches both "fw_2.1.0.zip"
                                // and "fw_2.1.5.zip", whichever is listed first. A full local path
                                // that is longer than any stored name matches nothing.
                                var selectedFW = availableFirmwares
                                     .FirstOrDefault(f => f.Filename.Contains(firmwareFilePath) || f.URLFile.Contains(firmwareFilePath));
                                firmwareFilePathToUse = selectedFW?.VersionString;
                                if (firmwareFilePathToUse == null)
                                {
                                    LogWriter.Error($"Read-write firmware file is null ({firmwareFilePath}) and no matching firmware file was found on the server.");
                                    // The caller named a file, but no enabled firmware that allows
                                    // the current version contains it.
                                    finishCallback?.Invoke((DeviceUpdatedResult)DeviceServiceOperationResult.WorkingFirmwareNotFound, deviceId, currentFirmwareVersion, firmwareFilePath, String.Empty, context);
                                    return;
                                }
                            }
                            else
                            {
                                // Upgrade to latest available FW version 
                                var latestGetResult = GetLatestFirmwareVersion(deviceId, out var latestFW);

                                // An empty latest version with a Success result still ends the
                                // upgrade, and it is reported as FirmwareNotFound.
                                if (latestGetResult != DeviceServiceOperationResult.Success ||
                                    String.IsNullOrWhiteSpace(latestFW))
                                {
                                    LogWriter.Warn($"Failed to get latest FW version for device ID={deviceId} in order to verify if upgrade is possible.");
                                    // A failing lookup code is passed through by its numeric cast,
                                    // while Success with an empty version becomes
                                    // FirmwareNotFound.
                                    finishCallback?.Invoke((DeviceUpdatedResult)(latestGetResult == DeviceServiceOperationResult.Success ? DeviceServiceOperationResult.FirmwareNotFound : latestGetResult), deviceId, currentFirmwareVersion, firmwareFilePath ?? latestFW, String.Empty, context);
                                    return;
                                }

                                // GetLatestFirmwareVersion filters by the device's FWVersion
                                // property, but availableFirmwares was filtered by the version
                                // just read from the device. If the two differ, the latest version
                                // may be missing from this list and the upgrade ends with
                                // WorkingFirmwarePackageNotFound's counterpart,
                                // WorkingFirmwareNotFound.
                                var latestFirmware = availableFirmwares
                                    .FirstOrDefault(f => f.Version == new Version(latestFW));
                                firmwareFilePathToUse = latestFirmware?.VersionString;
                                if (latestFirmware == null)
                                {
                                    LogWriter.Error($"Failed to find matching firmware file on the server that com.");
                                    finishCallback?.Invoke((DeviceUpdatedResult)DeviceServiceOperationResult.WorkingFirmwareNotFound, deviceId, currentFirmwareVersion, firmwareFilePath ?? latestFW, String.Empty, context);
                                    return;
                                }

                                LogWriter.Info($"Starting an update to the latest FW version for device ID={deviceId}, " +
                                    $"Name={upgradingDevice.Name}, " +
                                    $"Current FW={(currentFirmwareVersion ?? "unknown")}, " +
                                    $"New FW={latestFW}");
                            }

                            LogWriter.Info($"Starting an update to FW version {firmwareFilePathToUse} for device ID={deviceId}, " +
                                $"Name={upgradingDevice.Name}, " +
                                $"Current FW={(currentFirmwareVersion ?? "unknown file value")}, " +
                                $"New FW={firmwareFilePathToUse}");
                            // Bundles every input UpdateDevice needs, including both callbacks and
                            // the filtered firmware list. The package path properties that the
                            // wait loop below deletes are read back from this same object after
                            // UpdateDevice returns.
                            var updateData = new FwUpdateData
                            {
                                Context = context,
                                UpdatingAppPath = DriversBasePath,
                                ExtractedFilesHelperPath = extractedFilesHelperPath,
                                TempZipExtractPath = tempZipExtractPath,
                                ExternalFlashFirmwareFilePath = externalFlashFirmwareFilePath,
                                ExternalFlashSettingsJson = externalFlashSettingsJson,
                                FirmwareFilePath = firmwareFilePathToUse,
                                IsReportOnlyUpdate = isReportOnly,
                                Device = upgradingDevice,
                                StatusCallback = statusCallBack,
                                FinishCallback = finishCallback,
                                BasicCacheFilesPath = CacheBasePath,
                                FirmwareFilesCheckPath = availableFirmwares,
                            };
                            // Cancellation is checked once before the update starts. After
                            // UpdateDevice begins, the token is checked again only inside the
                            // timer handlers of the reconnect wait.
                            if (token.IsCancellationRequested)
                            {
                                finishCallback(DeviceUpdatedResult.DeviceUpdateCancelled, deviceId, currentFirmwareVersion,
                                firmwareFilePath, String.Empty, context);
                                return;
                            }
                            // Ready to start update
                            switch (UpdateDevice(updateData))
                            {
                                // Two polling phases follow. First the task waits for the device
                                // to show up on USB again. Once it has, it waits for the device's
                                // isUpgradeFinished flag to become true or false. Both phases
                                // block this task with Thread.Sleep loops, so the finally block
                                // below runs only after polling ends.
                                case DeviceUpdatedResult.DeviceUpdateSucceededWaitingForDfuCommand:
                                    {
                                        // It normally takes about 36s for the headset to reboot into "DFU mode"
                                        int timeoutMilliseconds = 120000; // retry duration
                                        bool resultReported = false;

                                        while (true)
                                        {
                                            // The enclosing loop runs its body a single time,
                                            // since it ends with break. The using block disposes
                                            // the timer once its polling has stopped.
                                            using (System.Timers.Timer timer = new System.Timers.Timer())
                                            {
                                                // HID devices are polled every 500 ms and others
                                                // every 2000 ms. The 120000 ms budget therefore
                                                // allows about 240 or 60 polls.
                                                timer.Interval = upgradingDevice.IsHIDDeviceType == true ? 500 : 2000;
                                                timer.Elapsed += (o, e) =>
                                                {
                                                    // The budget is decremented at the end of each tick.
                                                    // With 500 ms ticks it first drops below zero after
                                                    // tick 241 (120000 - 241 × 500 = -500), so tick 242
                                                    // stops the timer and the wait after the loop
                                                    // reports the timeout.
                                                    if (timeoutMilliseconds < 0)
                                                    {
                                                        timer.Stop();
                                                        LogWriter.Warn($"Max retryMs reached, will stop till next timer intervel.");
                                                        return;
                                                    }
                                                    if (token.IsCancellationRequested)
                                                    {
                                                        // Reports cancellation without setting
                                                        // resultReported. The timeout report after the loop
                                                        // still requires a negative budget, so it does not
                                                        // normally fire as well.
                                                        finishCallback(DeviceUpdatedResult.DeviceUpdateCancelled, deviceId, currentFirmwareVersion,
                                                        firmwareFilePath, String.Empty, context);
                                                        timer.Stop();
                                                        return;
                                                    }
                                                    var hidPid = upgradingDevice.HidPid;
                                                    int vid = upgradingDevice.GetVendorID();
                                                    // The vendor ID is an int, so it is written in
                                                    // decimal and joined to the PID with a hyphen to
                                                    // form the key passed to the USB connection check.
                                                    bool isConnected = AudioDevice.isActConnectedToUsbDevice(vid + "-" + hidPid);

                                                    // Stop timer
                                                    if (isConnected)
                                                    {
                                                        // Stopped before the second phase so that no further
                                                        // ticks are raised while this handler blocks in the
                                                        // inner wait below.
                                                        timer.Stop();
                                                        // device/board connected
                                                        LogWriter.Debug("device is connected, VID-PID: " + vid + "-" + hidPid);

                                                        // retry duration
                                                        timeoutMilliseconds = 25 * (upgradingDevice.isBoardQuintic == true ? 9000 : 100);
                                                        while (true)
                                                        {
                                                            using (System.Timers.Timer timerDelay = new System.Timers.Timer())
                                                            {
                                                                timerDelay.Interval = upgradingDevice.isBoardQuintic == true ? 200 : 100;
                                                                timerDelay.Elapsed += (o, e) =>
                                                                {
                                                                    if (timeoutMilliseconds < 0)
                                                                    {
                                                                        timerDelay.Stop();
                                                                        LogWriter.Warn($"Max retryMs reached, will stop till next timer intervel.");
                                                                        return;
                                                                    }
                                                                    if (token.IsCancellationRequested)
                                                                    {
                                                                        finishCallback(DeviceUpdatedResult.DeviceUpdateCancelled, deviceId, currentFirmwareVersion,
                                                                        firmwareFilePath, String.Empty, context);
                                                                        timerDelay.Stop();
                                                                        return;
                                                                    }
                                                                    // Decremented before checking completion, so the
                                                                    // last poll that succeeds may still leave the budget
                                                                    // negative; a reported result keeps the timeout
                                                                    // report after the loop from firing as well.
                                                                    timeoutMilliseconds -= (int)timerDelay.Interval;


                                                                    // Stop timer
                                                                    if (upgradingDevice.isUpgradeFinished == true)
                                                                    {
                                                                        // Reached when isUpgradeFinished is true. A null
                                                                        // flag matches neither this branch nor the false
                                                                        // branch, so polling continues until the budget runs
                                                                        // out or cancellation is requested.
                                                                        timerDelay.Stop();
                                                                        try
                                                                        {
                                                                            // File.Exists returns false for a null or empty
                                                                            // path, so package paths that UpdateDevice did not
                                                                            // set are skipped. One try covers all five
                                                                            // deletions, so a failure stops the remaining ones,
                                                                            // but the error is only logged.
                                                                            if (File.Exists(updateData.AirohaPackageFilePathTws))
                                                                            {
                                                                                File.Delete(updateData.AirohaPackageFilePathTws);
                                                                                // Logs File.Exists after the delete, so a value of
                                                                                // false in the log confirms the file is gone.
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.AirohaPackageFilePathTws + ":" + File.Exists(updateData.AirohaPackageFilePathTws));
                                                                            }
                                                                            if (File.Exists(updateData.AirohaPackageFilePathBt))
                                                                            {
                                                                                File.Delete(updateData.AirohaPackageFilePathBt);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.AirohaPackageFilePathBt + ":" + File.Exists(updateData.AirohaPackageFilePathBt));
                                                                            }
                                                                            if (File.Exists(updateData.WorkingFirmwarePackagePath))
                                                                            {
                                                                                File.Delete(updateData.WorkingFirmwarePackagePath);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.WorkingFirmwarePackagePath + ":" + File.Exists(updateData.WorkingFirmwarePackagePath));
                                                                            }
                                                                            if (File.Exists(updateData.SettingsPackagePathTws))
                                                                            {
                                                                                File.Delete(updateData.SettingsPackagePathTws);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.SettingsPackagePathTws + ":" + File.Exists(updateData.SettingsPackagePathTws));
                                                                            }
                                                                            if (File.Exists(updateData.SettingsPackagePathBt))
                                                                            {
                                                                                File.Delete(updateData.SettingsPackagePathBt);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.SettingsPackagePathBt + ":" + File.Exists(updateData.SettingsPackagePathBt));
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            LogWriter.Error("Failed to CleanUp files for Airoha");
                                                                            LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                                                                        }
                                                                        // Set before the callback so that the timeout checks
                                                                        // after the wait loops do not report a second
                                                                        // result.
                                                                        resultReported = true;
                                                                        LogWriter.Debug("Airoha device update Successfully without UpgradeResultHandling");
                                                                        // The version reported is the caller's raw
                                                                        // firmwareFilePath argument when one was given.
                                                                        // Otherwise it is the version that updateData
                                                                        // resolves as the firmware to use.
                                                                        finishCallback(DeviceUpdatedResult.DeviceUpdateSucceeded, deviceId, currentFirmwareVersion, firmwareFilePath ??
                                                                            $"{updateData.TryGetDeviceFirmwareToUse().Value.StringVersion}", String.Empty, context);
                                                                    }
                                                                    else if (upgradingDevice.isUpgradeFinished == false)
                                                                    {
                                                                        // isUpgradeFinished is false: the same package
                                                                        // cleanup as the success branch, then the upgrade is
                                                                        // reported as GeneralDeviceUpdateError.
                                                                        timerDelay.Stop();
                                                                        try
                                                                        {
                                                                            if (File.Exists(updateData.AirohaPackageFilePathTws))
                                                                            {
                                                                                File.Delete(updateData.AirohaPackageFilePathTws);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.AirohaPackageFilePathTws + ":" + File.Exists(updateData.AirohaPackageFilePathTws));
                                                                            }
                                                                            if (File.Exists(updateData.AirohaPackageFilePathBt))
                                                                            {
                                                                                File.Delete(updateData.AirohaPackageFilePathBt);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.AirohaPackageFilePathBt + ":" + File.Exists(updateData.AirohaPackageFilePathBt));
                                                                            }
                                                                            if (File.Exists(updateData.WorkingFirmwarePackagePath))
                                                                            {
                                                                                File.Delete(updateData.WorkingFirmwarePackagePath);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.WorkingFirmwarePackagePath + ":" + File.Exists(updateData.WorkingFirmwarePackagePath));
                                                                            }
                                                                            if (File.Exists(updateData.SettingsPackagePathTws))
                                                                            {
                                                                                File.Delete(updateData.SettingsPackagePathTws);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.SettingsPackagePathTws + ":" + File.Exists(updateData.SettingsPackagePathTws));
                                                                            }
                                                                            if (File.Exists(updateData.SettingsPackagePathBt))
                                                                            {
                                                                                File.Delete(updateData.SettingsPackagePathBt);
                                                                                LogWriter.Debug("File deleted state of airoha package is " + updateData.SettingsPackagePathBt + ":" + File.Exists(updateData.SettingsPackagePathBt));
                                                                            }
                                                                        }
                                                                        catch (Exception ex)
                                                                        {
                                                                            LogWriter.Error("Failed to CleanUp files for Airoha");
                                                                            LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                                                                        }
                                                                        resultReported = true;
                                                                        LogWriter.Debug("Airoha device update was not successful, no com port found");
                                                                        finishCallback(DeviceUpdatedResult.GeneralDeviceUpdateError, deviceId, currentFirmwareVersion, firmwareFilePath,
                                                                        String.Empty, context);
                                                                    }
                                                                    if (token.IsCancellationRequested)
                                                                    {
                                                                        finishCallback(DeviceUpdatedResult.DeviceUpdateCancelled, deviceId, currentFirmwareVersion,
                                                                        firmwareFilePath, String.Empty, context);
                                                                        timerDelay.Stop();
                                                                        return;
                                                                    }
                                                                };
                                                                // Stop from any branch sets Enabled to false, and
                                                                // the 100 ms sleep loop below notices it.
                                                                timerDelay.Start();

                                                                while (timerDelay.Enabled)
                                                                {
                                                                    Thread.Sleep(100);
                                                                }
                                                                // Reports the timeout only when the budget ran out
                                                                // and neither branch of the completion check has
                                                                // reported an outcome.
                                                                if (timeoutMilliseconds < 0 && !resultReported)
                                                                {
                                                                    resultReported = true;
                                                                    LogWriter.Debug($"미니칩 hid device reconnect 요청 후 타임아웃 상황에 도달하였습니다." +
                                                                        $"디바이스 연결을 해제하여 주시기 바랍니다.");
                                                                    finishCallback(DeviceUpdatedResult.GeneralDeviceUpdateError, deviceId, currentFirmwareVersion,
                                                                    firmwareFilePath, String.Empty, context);
                                                                }
                                                                break;
                                                            }
                                                        }
                                                    }

                                                    // Runs on every outer tick, including the tick that
                                                    // ran the whole second phase. That ending phase
                                                    // therefore also loses one outer interval from the
                                                    // shared budget.
                                                    timeoutMilliseconds -= (int)timer.Interval;
                                                };

                                                timer.Start();

                                                // Blocks the upgrade task until the outer timer
                                                // stops, either on connection, on cancellation or
                                                // when the budget runs out.
                                                while (timer.Enabled)
                                                {
                                                    Thread.Sleep(100);
                                                }

                                                // The budget variable is shared between the two
                                                // phases; an inner timeout has already been
                                                // reported and sets resultReported.
                                                if (timeoutMilliseconds < 0 && !resultReported)
                                                {
                                                    LogWriter.Debug($"미니칩 hid device reconnect 요청 후 타임아웃 상황에 도달하였습니다." +
                                                        $"디바이스 연결을 해제하여 주시기 바랍니다.");
                                                    finishCallback(DeviceUpdatedResult.GeneralDeviceUpdateError, deviceId, currentFirmwareVersion,
                                                    firmwareFilePath, String.Empty, context);
                                                }
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                // Reported at once with no reconnect wait. The package files are
                                // not deleted on this path, though the finally block still removes
                                // the temporary folder.
                                case DeviceUpdatedResult.GeneralDeviceUpdateError:
                                    {
                                        LogWriter.Debug(" :device update error");
                                        finishCallback(DeviceUpdatedResult.GeneralDeviceUpdateError, deviceId, currentFirmwareVersion,
                                                firmwareFilePath, String.Empty, context);
                                        break;
                                    }
                                // Every other UpdateDevice result, apart from the two cases above,
                                // counts as success only when updateData can resolve a firmware to
                                // use. Otherwise it is reported as GeneralDeviceUpdateError,
                                // naming WorkingFirmwarePackageName.
                                default:
                                    {
                                        var upgradeData = updateData.TryGetDeviceFirmwareToUse();
                                        if (upgradeData.HasValue)
                                        {
                                            LogWriter.Debug($"{updateData.DeviceName}: device updated successfully");
                                            finishCallback(DeviceUpdatedResult.DeviceUpdateSucceeded, deviceId, currentFirmwareVersion, 
                                                firmwareFilePath ?? $"{upgradeData.Value.StringVersion}", String.Empty, context);
                                        }
                                        else
                                        {
                                            LogWriter.Warn("FW upgrade of Airoha device will start, but Airoha special data is not present.");
                                            finishCallback(DeviceUpdatedResult.GeneralDeviceUpdateError, deviceId, currentFirmwareVersion, 
                                                firmwareFilePath ?? updateData.WorkingFirmwarePackageName, String.Empty, context);
                                        }
                                        break;
                                    }
                            }
                        }
                        finally // finally required to clean temporary files in every scenario
                        {
                            // Runs after every exit from the try above, including the early
                            // returns. Failures while deleting are logged and never reach the
                            // caller.
                            try
                            {
                                // Healthy check, to be safe that it won't delete folders out of our path...
                                if (extractedFilesHelperPath.Contains(Path.Combine("GaiaDeviceFirmware", "temporary_files")))
                                {
                                    // Clean leftovers, they would't be needed anymore
                                    EllevioHelpers.DirectoryDeleteRecursively(extractedFilesHelperPath);
                                    LogWriter.Debug($"Temporary files from directory \"{extractedFilesHelperPath}\" - updating done and removed.");
                                }
                            }
                            catch (Exception exc)
                            {
                                LogWriter.Error("Failed to delete temporary files - updating done.");
                                LogWriter.Error(LogWriter.GetExceptionString(exc));
                            }
                        }
                    }
                    else
                    {
                        // No device matched the ID when the task ran, so no firmware versions are
                        // known and all three version fields are empty.
                        finishCallback(DeviceUpdatedResult.DeviceNotFound, deviceId, String.Empty, String.Empty, String.Empty, context);
                    }
                });
                // Success here means only that the background task was queued; the real result
                // arrives later through finishCallback.
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error("Exception caught while trying to start an upgrade.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                // Unlike InstallDriversAsync, the upgrade task never waits on this event, so it is
                // set and disposed here directly.
                invocationComplete.Set();
                invocationComplete.Dispose();
            }
        }

        private string ParseUrlFileName(string firmwareFileUrl)
        {
            // Throws UriFormatException for a relative or malformed string, and callers must
            // handle it. LocalPath leaves out any query string, so a URL whose path ends in
            // "/files/fw_1.zip?x=1" gives "fw_1.zip".
            var fwFileUri = new Uri(firmwareFileUrl);
            return Path.GetFileName(fwFileUri.LocalPath);
        }

        private bool CheckAndCreateCacheDirectories()
        {
            try
            {
                // Directory.CreateDirectory also creates any missing parent folders, so only the
                // innermost firmware cache folder needs checking.
                if (!Directory.Exists(FirmwaresCachePath))
                {
                    Directory.CreateDirectory(FirmwaresCachePath);
                }

                return true;
            }
            catch (Exception exc)
            {
                LogWriter.Error("Exception caught while trying to check and create cache directories.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                // A false result means the cache folder may not exist; the exception has only been
                // logged.
                return false;
            }
        }

        private void CleanupCache()
        {
            try
            {
                LogWriter.Debug("Trying to clean cache.");
                if (Directory.Exists(CacheBasePath))
                {
                    // Recursive delete of the whole cache root, including the firmware cache that
                    // CheckAndCreateCacheDirectories creates. Any error is logged and swallowed,
                    // so a file that is still open leaves the cache partly deleted.
                    Directory.Delete(CacheBasePath, true);
                }
            }
            catch (Exception exc)
            {
                LogWriter.Error("Exception caught while trying to delete the cache.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
            }
        }

        /// <summary>
        /// Installs all drivers required to access the headsets connected to this device.
        /// </summary>
        /// <returns>
        /// <a href="..\GNAEnums\DeviceServiceOperationResult.cs">DeviceServiceOperationResult</a>:
        /// - <see cref="DeviceServiceOperationResult.DriverInstallationFailed"/>: driver installation could not be completed.
        /// - <see cref="DeviceServiceOperationResult.DriverNotFound"/>: no drivers required could be found.
        /// - <see cref="DeviceServiceOperationResult.Success"/>: all drivers were installed successfully.
        /// - <see cref="DeviceServiceOperationResult.UnknownError"/>: an error happened while installing drivers.
        /// - <see cref="DeviceServiceOperationResult.UnknownOperatingSystem"/>: unable to detect current operating system.
        /// </returns>
        /// <remarks>
        /// All drivers files are extracted to: <see cref="DriversBasePath"/> folder. 
        /// </remarks>
        public DeviceServiceOperationResult InstallDrivers()
        {
            DeviceServiceOperationResult result;
            try
            {
                OS currentOS = DataService.Instance.CurrentOperatingSystem;
                // Without a matching OS record there is no driver list to install, so the OS
                // details are logged to help explain the failure.
                if (currentOS == null)
                {
                    LogWriter.Warn($"Failed to determine current OS. Skipping driver installation.");
                    LogWriter.Debug($"OSType = {System.Environment.OSVersion.GetOSType()}, " +
                                          $"Major version = {System.Environment.OSVersion.Version.Major}, " +
                                          $"Minor version = {System.Environment.OSVersion.Version.Minor}");
                    return DeviceServiceOperationResult.UnknownOperatingSystem;
                }
                LogWriter.Debug($"Detected {(System.Environment.Is64BitOperatingSystem ? "64 bit" : "Non-64 bit")} {currentOS.OSType} OS. Proceeding with driver installation.");

                // Keeps enabled drivers built for the same bitness as the running OS. Distinct
                // uses Driver's own equality, which is reference equality unless Driver overrides
                // it.
                var osDriversList = currentOS.Drivers
                    .Where(d => d.IsEnabled && d.Is64BitDriver == System.Environment.Is64BitOperatingSystem)
                    .Distinct()
                    .ToList();

                if (!osDriversList.Any())
                {
                    LogWriter.Warn($"Failed to find drivers for Current OS ID = {currentOS.OSId}");
                    return DeviceServiceOperationResult.DriverNotFound;
                }

                // Drivers are unpacked under this folder, so it must exist before any install task
                // starts.
                if (!Directory.Exists(DriversBasePath))
                {
                    LogWriter.Debug($"Creating drivers directory at [{DriversBasePath}].");
                    Directory.CreateDirectory(DriversBasePath);
                }


                var installDriversTasks = new List<Task<DeviceServiceOperationResult>>();

                foreach (var driver in osDriversList)
                {
                    if (ShouldDriversBeInstalled(driver))
                    {
                        // Each driver is installed on its own thread-pool task. Since C# 5 the
                        // foreach variable is new on every pass, so each lambda captures its own
                        // driver.
                        installDriversTasks.Add(Task.Run(() =>
                        {
                            return InstallDriver(driver);
                        }));
                    }
                    else
                    {
                        LogWriter.Info($"Driver {driver.Name} is already installed. Skipping...");
                    }
                }

                Task[] taskArray = installDriversTasks.ToArray();
                // If any task throws, WaitAll throws an AggregateException. The catch then reports
                // UnknownError, and the install folder below is not removed.
                Task.WaitAll(taskArray);

                // Remove "install" folder
                var installFolder = Path.Combine(DriversBasePath, "install");
                // Removed only after every task has finished, so no installer is still reading
                // from it.
                if (Directory.Exists(installFolder))
                {
                    Directory.Delete(installFolder, true);
                }

                // Every task must return Success. Individual failure codes are not passed on; any
                // failure gives DriverInstallationFailed.
                if (installDriversTasks.All(t => t.Result == DeviceServiceOperationResult.Success))
                {
                    return DeviceServiceOperationResult.Success;
                }
                result = DeviceServiceOperationResult.DriverInstallationFailed;
            }
            catch (Exception exc)
            {
                LogWriter.Error("Exception caught during drivers installation.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                result = DeviceServiceOperationResult.UnknownError;
            }
            return result;
        }

        public GeneralOperationResult InstallDriversAsync(InstallDriversCallback callback, ulong context)
        {
            // Ensures the background task cannot invoke the callback before this method has
            // reached its finally block and is about to return Success.
            var invocationComplete = new ManualResetEvent(false);
            try
            {
                Task.Run(() =>
                {
                    // Runs the whole synchronous installation, including its parallel wait, on a
                    // thread-pool thread.
                    var installDriversResult = InstallDrivers();
                    // Blocks until the finally block below sets the event. The task then owns the
                    // event and disposes it, so this method never disposes it.
                    invocationComplete.WaitOne();
                    invocationComplete.Dispose();
                    Thread.Sleep(100); // small delay before returning for user to see progress
                    // The callback receives the installation result converted to the SDK's result
                    // type, together with the caller's context value passed back unchanged.
                    callback(installDriversResult.ToSdkOperationResult(), context);
                });
                // Success means only that the task was scheduled; the installation outcome arrives
                // through the callback.
                return GeneralOperationResult.Success;
            }
            catch (Exception exc)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                // Returned when Task.Run itself throws. The event is still set in the finally
                // block, but no task is waiting on it.
                return GeneralOperationResult.AsyncInvocationFailed;
            }
            finally
            {
                // Runs on both the success and the failure path, which releases the waiting task
                // only once this method is about to return.
                invocationComplete.Set();
            }
        }

        #endregion // Public methods
    }
}
