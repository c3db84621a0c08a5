/*
 * Reports connected headsets and their data to callers, and runs firmware upgrades and driver
 * installation in the background. Most queries look a device up by DeviceID in _AvailableDevices,
 * then read its core configuration or device model and map each outcome to a
 * DeviceServiceOperationResult. Exceptions are logged and returned as result codes rather than
 * thrown. Firmware queries offer only enabled firmwares whose version intervals contain the
 * device's current version. StartUpgrade and InstallDriversAsync return as soon as their work is
 * scheduled and deliver the outcome later through the caller's callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelreRia;
using RenriVel;
using ObsaRio.Extensions;
using ObsaRio.ELLEVIOAirohaHidLibrary;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOGenericHidLibrary;
using ObsaRio.ELLEVIOHidDfuLibrary;
using ObsaRio.ELLEVIOInterfaces;
using ELLEVIOUtils;
namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        private HIDDFUUpdate HID_DFU_Update;
        private AirohaHidUpdate AirohaHidUpdate;
        private Action<Device> DeviceAttachedEvent;
        private Action<Device> DeviceDetachedEvent;
        private AttachedDeviceCallback DeviceAttachedStringEvent;
        private DetachedDeviceCallback DeviceDetachedStringEvent;
        private DevicePropertiesUpdatedCallback DevicePropertiesUpdatedEvent;
        private DeviceBatteryLevelCallback DeviceBatteryLevelChangedEvent;
        /// <summary>
        /// Replaced with a new source on every StartUpgrade call, so it always holds the source
        /// made for the most recent upgrade request.
        /// </summary>
        private CancellationTokenSource upgradeDeviceCancelTokenSource;
        private IntPtr _UsbEventHandle;
        private static DeviceService _Instance = null;

        private List<DeviceModel> _DeviceModelCatalog;

        /// <summary>
        /// The null-conditional makes this false, not a NullReferenceException, when
        /// DetectedDevices is null, and Any makes it false when the collection is empty.
        /// </summary>
        public bool HasConnectedDevices => DetectedDevices?.Any() == true;

        public DeviceServiceOperationResult GetAvailableDevices(out Device[] devices)
        {
            // Assigned before the try so the out value is an empty array, not null, when the
            // projection throws and UnknownError is returned.
            devices = Array.Empty<Device>();
            try
            {
                // Each detected entry wraps a Device in its device member; ToArray takes a
                // snapshot, so later changes to DetectedDevices do not alter the returned array.
                devices = DetectedDevices.Select(d => d.device).ToArray();
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting connected headsets.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetSerializedAvailableDevices(out string serializedDevices)
        {
            serializedDevices = string.Empty;

            try
            {
                var operationResult = GetAvailableDevices(out var devices);
                // GetAvailableDevices catches its own exceptions, so a failure there comes back as
                // a result code and is passed through unchanged, leaving serializedDevices empty.
                if (operationResult != DeviceServiceOperationResult.Success) return operationResult;

                serializedDevices = SerializationHelper.SerializeObject(devices);

                return DeviceServiceOperationResult.Success;
            }
            catch (InvalidOperationException ex)
            {
                LogWriter.Error($"Exception caught when serializing devices.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.SerializationFailed;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting serialized available devices.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetHeadsetDetails(int deviceId, out string deviceDetails)
        {
            deviceDetails = string.Empty;
            try
            {
                // FirstOrDefault returns the first device with this ID, so when IDs repeat, later
                // devices with the same ID are never seen by any of these lookups.
                var device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;
                deviceDetails = SerializationHelper.SerializeObject(device);

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting headset details for deviceId={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetDeviceName(int deviceId, out string deviceName)
        {
            deviceName = string.Empty;
            try
            {
                var device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                // An unknown ID is reported as DeviceNotFound, and the out value keeps the empty
                // string assigned above.
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;

                deviceName = device.Name;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting device name for deviceId={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetCurrentFirmwareVersion(int deviceId, out string deviceFWVersion)
        {
            deviceFWVersion = string.Empty;
            try
            {
                Device device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;

                // Either the device read or its StringVersion can be null. Both leave
                // deviceFWVersion null rather than empty and lead to the logged UnknownError
                // below.
                deviceFWVersion = device.GetCurrentFirmwareVersion()?.StringVersion;
                if (deviceFWVersion == null)
                {
                    LogWriter.Error($"Failed to read device ID={device.DeviceID} current FW version.");
                    return DeviceServiceOperationResult.UnknownError;
                }
                else
                {
                    return DeviceServiceOperationResult.Success;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting current firmware version for deviceID={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetDeviceFirmwareReleaseNoteUrl(int deviceId, out string releaseNote)
        {
            releaseNote = string.Empty;
            try
            {
                Device device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;

                // The version already stored on the device is preferred, and the device is queried
                // only when FWVersion is null.
                var deviceFWVersion = device.FWVersion ?? device.GetCurrentFirmwareVersion()?.StringVersion;

                // Matching is exact string equality on VersionString, so a device reporting "1.2"
                // does not match a catalogue entry "1.2.0", and the result is FirmwareNotFound.
                Firmware fwDetails = GetFirmwareByVersion(device, deviceFWVersion);
                if (fwDetails == null) return DeviceServiceOperationResult.FirmwareNotFound;

                releaseNote = fwDetails.URLReleaseNote;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting release note URL for deviceID={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetDeviceRegulatoryCertificationUrl(int deviceId, out string regCertUrl)
        {
            regCertUrl = string.Empty;
            try
            {
                var device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;
                // These URL lookups check only that the device and its model exist. Unlike the
                // firmware and image queries, they do not check _DatabaseAvailable.
                if (device.DeviceModel == null) return DeviceServiceOperationResult.DeviceModelNotFound;

                regCertUrl = device.DeviceModel.UrlRegulatoryCertification;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting regulatory certification URL for deviceID={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetDeviceUserManualUrl(int deviceId, out string usrManUrl)
        {
            usrManUrl = string.Empty;
            try
            {
                var device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;
                if (device.DeviceModel == null) return DeviceServiceOperationResult.DeviceModelNotFound;

                usrManUrl = device.DeviceModel.UrlUserManual;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting user manual URL for deviceID={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Resolves the ID to a device and defers to the Device overload; an unknown ID gives a
        /// null device, which that overload turns into a null result.
        /// </summary>
        private Firmware GetFirmwareByVersion(int deviceId, string firmwareVersion)
        {
            var device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
            return GetFirmwareByVersion(device, firmwareVersion);
        }

        private Firmware GetFirmwareByVersion(Device device, string firmwareVersion)
        {
            // A null device or a device without a current core configuration yields null, which
            // callers treat as FirmwareNotFound.
            var coreConfig = device?.CurrentCoreConfiguration;
            if (coreConfig == null) return null;

            // Disabled firmwares never match, even when their version string is equal.
            return coreConfig.Firmwares.FirstOrDefault(f => f.IsEnabled && f.VersionString == firmwareVersion);
        }

        public DeviceServiceOperationResult GetLatestFirmwareVersion(int deviceId, out string deviceFWVersion)
        {
            deviceFWVersion = string.Empty;
            try
            {
                // Returns DatabaseUnavailable before any device lookup, so a valid device ID still
                // fails while the database flag is false.
                if (!_DatabaseAvailable) return DeviceServiceOperationResult.DatabaseUnavailable;

                Device device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;

                var coreConfig = device.CurrentCoreConfiguration;
                if (coreConfig == null) return DeviceServiceOperationResult.CoreConfigurationNotFound;
                // A missing or empty firmware list is FirmwareNotFound. A non-empty list where no
                // firmware passes the filter below still reaches the Success return.
                if (coreConfig.Firmwares == null || !coreConfig.Firmwares.Any()) return DeviceServiceOperationResult.FirmwareNotFound;

                // A firmware is offered only if it is enabled and the device's current FWVersion
                // lies in one of its VersionIntervals. Max then picks the highest passing Version,
                // so if 2.0 and 2.1 both pass, 2.1's string is returned.
                var latestVersion = coreConfig.Firmwares
                    .Where(f => f.IsEnabled && VersionInterval.IsVersionInIntervals(new ELLEVIOUtils.Version(device.FWVersion), f.VersionIntervals))
                    .Max(f => f.Version);
                // The null-conditional guards against a null Max result; in that case the out
                // value becomes null, not the empty string.
                deviceFWVersion = latestVersion?.StringVersion;

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting latest firmware version for deviceId={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetAvailableFirmwareVersions(int deviceId, out string[] deviceFWVersions)
        {
            deviceFWVersions = Array.Empty<string>();
            try
            {
                if (!_DatabaseAvailable) return DeviceServiceOperationResult.DatabaseUnavailable;

                Device device = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;

                var coreConfig = device.CurrentCoreConfiguration;
                if (coreConfig == null) return DeviceServiceOperationResult.CoreConfigurationNotFound;
                if (coreConfig.Firmwares == null || !coreConfig.Firmwares.Any()) return DeviceServiceOperationResult.FirmwareNotFound;

                // Same filter as GetLatestFirmwareVersion, but every passing version is returned
                // in catalogue order without sorting. The array may be empty while the result is
                // Success.
                deviceFWVersions = coreConfig.Firmwares
                    .Where(f => f.IsEnabled && VersionInterval.IsVersionInIntervals(new ELLEVIOUtils.Version(device.FWVersion), f.VersionIntervals))
                    .Select(fw => fw.VersionString).ToArray();

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting available firmware versions for deviceID={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult GetHeadsetImage(int deviceId, out byte[] deviceImage)
        {
            deviceImage = null;
            try
            {
                if (!_DatabaseAvailable) return DeviceServiceOperationResult.DatabaseUnavailable;

                Device device = _AvailableDevices.FirstOrDefault(d => d.DeviceID == deviceId);
                if (device == null) return DeviceServiceOperationResult.DeviceNotFound;

                var deviceModel = device.DeviceModel;
                if (deviceModel == null) return DeviceServiceOperationResult.DeviceModelNotFound;

                // The out value is set before validation, so an empty icon array is still handed
                // back together with InvalidData.
                deviceImage = deviceModel.IconBytes;
                if (deviceImage != null && deviceImage.Length > 0)
                {
                    return DeviceServiceOperationResult.Success;
                }

                LogWriter.Error($"Device model IconBytes was {(deviceImage == null ? "null" : "empty")}");
                return DeviceServiceOperationResult.InvalidData;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when getting headset image for deviceID={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Returns true for every driver, so InstallDrivers schedules an installation task for each
        /// enabled driver that matches the OS bitness.
        /// </summary>
        public bool ShouldDriversBeInstalled(Driver driver) => true;
        public DeviceServiceOperationResult StartUpgrade(int deviceId, UpdateStatusCallback statusCallBack, UpdateDeviceCallback finishCallback, ulong context, string firmwareFilePath = null, string externalFlashFirmwareFilePath = null, string externalFlashSettingsJson = null, bool isReportOnly = false)
        {
            ManualResetEvent invocationComplete = new ManualResetEvent(false);

            try
            {
                LogWriter.Info($"Starting upgrade for device ID={deviceId}");
                LogWriter.Trace($"Upgrade data: deviceID={deviceId}, context={context}, " +
                                $"firmwareFilePath={firmwareFilePath}, externalFlashFirmwareFilePath={externalFlashFirmwareFilePath}, externalFlashSettingsJson={externalFlashSettingsJson}, " +
                                $"isReportOnly={isReportOnly}");

                // Each call creates a new source and overwrites the field, so only the newest
                // source stays reachable through the field.
                upgradeDeviceCancelTokenSource = new CancellationTokenSource();
                CancellationToken token = upgradeDeviceCancelTokenSource.Token;

                // Run it on a separate thread.
                Task.Factory.StartNew(() => { UpgradeWorkflow(deviceId, finishCallback, context, firmwareFilePath, statusCallBack, externalFlashFirmwareFilePath, externalFlashSettingsJson, isReportOnly); });

                // Success means only that the workflow was scheduled. Progress, completion and any
                // failure inside UpgradeWorkflow reach the caller through statusCallBack and
                // finishCallback.
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught while trying to start an upgrade.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                invocationComplete.Set();
                invocationComplete.Dispose();
            }
        }

        /// <summary>
        /// Only the path part of the URI is used, so a query string or fragment is not part of the
        /// returned file name. A relative string makes the Uri constructor throw
        /// UriFormatException, which propagates to the caller.
        /// </summary>
        private string ParseUrlFileName(string firmwareFileUrl)
        {
            Uri uri = new Uri(firmwareFileUrl);
            return Path.GetFileName(uri.LocalPath);
        }

        /// <summary>
        /// Turns any failure to create the firmware cache directory into a logged false instead of
        /// an exception; Directory.CreateDirectory also creates missing parent directories.
        /// </summary>
        private bool CheckAndCreateCacheDirectories()
        {
            try
            {
                if (!Directory.Exists(FirmwaresCachePath)) Directory.CreateDirectory(FirmwaresCachePath);
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught while trying to check and create cache directories.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return false;
            }
        }

        /// <summary>
        /// Recursively deletes the whole cache base directory. Failures, for example a file still
        /// open, are logged and swallowed, so callers continue with the cache possibly left in
        /// place.
        /// </summary>
        private void CleanupCache()
        {
            try
            {
                LogWriter.Debug($"Trying to clean cache.");
                if (Directory.Exists(CacheBasePath))
                {
                    Directory.Delete(CacheBasePath, true);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught while trying to delete the cache.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
        }

        public DeviceServiceOperationResult InstallDrivers()
        {
            try
            {
                var currentOS = DataService.Instance.CurrentOperatingSystem;
                // Without a recognised operating system entry, nothing is downloaded or installed.
                // The raw OS type and version numbers are logged to help diagnose why detection
                // failed.
                if (currentOS == null)
                {
                    LogWriter.Warn("Failed to determine current OS. Skipping driver installation.");
                    LogWriter.Debug($"OSType = {Environment.OSVersion.GetOSType()}, " +
                                       $"Major version = {Environment.OSVersion.Version.Major}, " +
                                       $"Minor version = {Environment.OSVersion.Version.Minor}");
                    return DeviceServiceOperationResult.UnknownOperatingSystem;
                }
                // Is64BitOperatingSystem reports the bitness of Windows, not of this process, so a
                // 32-bit process on 64-bit Windows still selects the 64-bit drivers.
                var environment64Bit = Environment.Is64BitOperatingSystem;
                LogWriter.Debug($"Detected {(environment64Bit ? "64 bit" : "Non-64 bit")} {currentOS.OSType} OS. Proceeding with driver installation.");
                // Keeps enabled drivers built for the detected bitness. Distinct removes
                // duplicates as Driver's own equality defines them, so a driver listed twice is
                // installed once when equality treats the two entries as equal.
                var drivers = currentOS.Drivers.Where(d => d.IsEnabled && d.Is64BitDriver == environment64Bit).Distinct().ToList();
                if (!drivers.Any())
                {
#pragma warning disable CS0612 // Type or member is obsolete
                    LogWriter.Warn($"Failed to find drivers for Current OS ID = {currentOS.OSId}");
#pragma warning restore CS0612 // Type or member is obsolete
                    return DeviceServiceOperationResult.DriverNotFound;
                }
                // The drivers base directory must exist before the parallel InstallDriver tasks
                // start, so it is created here once rather than by each task.
                if (!Directory.Exists(DriversBasePath))
                {
                    LogWriter.Debug($"Creating drivers directory at [{DriversBasePath}].");
                    Directory.CreateDirectory(DriversBasePath);
                }

                List<Task<DeviceServiceOperationResult>> tasks = new List<Task<DeviceServiceOperationResult>>();

                // Download drivers - install if not already installed
                foreach (var driver in drivers)
                {
                    if (ShouldDriversBeInstalled(driver))
                    {
                        // Each loop iteration has its own driver variable, so every task installs
                        // the driver it was created for. The tasks run concurrently on the thread
                        // pool.
                        tasks.Add(Task.Run(() => InstallDriver(driver)));
                    }
                    else
                    {
                        LogWriter.Info("Driver " + driver.Name + " is already installed. Skipping...");
                    }
                }

                Task[] taskArr = tasks.ToArray();
                // Blocks until every install finishes. If any task throws, WaitAll raises an
                // AggregateException, which the outer catch turns into UnknownError, and the
                // install directory below is then not removed.
                Task.WaitAll(taskArr);
                
                // The shared install working directory is deleted only after all tasks have
                // finished, so no task loses its files during installation.
                string tmpDirectory = Path.Combine(DriversBasePath, "install");
                if(Directory.Exists(tmpDirectory))
                {
                    Directory.Delete(tmpDirectory, true);
                }

                // All is true for an empty list, so having no tasks would also give Success. With
                // three drivers where one reports a failure, the result is
                // DriverInstallationFailed.
                if (tasks.All(t => t.Result == DeviceServiceOperationResult.Success))
                {
                    return DeviceServiceOperationResult.Success;
                }
                return DeviceServiceOperationResult.DriverInstallationFailed;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught during drivers installation.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public GeneralOperationResult InstallDriversAsync(InstallDriversCallback callback, ulong context)
        {
            ManualResetEvent invocationComplete = new ManualResetEvent(false);
            try
            {
                // Runs InstallDrivers on the thread pool, so this method returns right away; the
                // final result reaches the caller only through callback.
                Task.Run(() => 
                {
                    var result = InstallDrivers();

                    // Waits for the finally block below to signal the event and then 100 ms more,
                    // so the callback runs only after this method has reached its return, even if
                    // the install finishes at once.
                    invocationComplete.WaitOne();
                    invocationComplete.Dispose();
                    Thread.Sleep(100);

                    // The device-level result is converted to the SDK result type before it is
                    // passed back along with the caller's context.
                    callback(result.ToSdkOperationResult(), context);
                });

                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                // Reached only if scheduling the task throws; exceptions inside the task are not
                // caught here.
                return GeneralOperationResult.AsyncInvocationFailed;
            }
            finally
            {
                // Set in finally so the waiting task is released both after a normal return and
                // after the catch path.
                invocationComplete.Set();
            }
        }
    }
}
