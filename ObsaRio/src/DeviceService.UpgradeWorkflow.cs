/*
 * Starts a firmware upgrade for one detected device on a worker thread and returns at once. The
 * worker runs a fixed chain of checks: no configuration in progress, the shared
 * upgrade-in-progress flag is acquired, the device is found and its mode is supported. It then
 * resolves the device firmware file (a caller path, or the latest server version cached locally,
 * plus an optional external flash image and settings) and checks battery and versions across every
 * detected device sharing the product ID. Finally it hands the whole group to a mode-specific
 * upgrade routine. Each failure reports a result code through finishCallback and, once the flag is
 * held, clears it with ResetIsUpgradeInProgress; after a hand-off the flag is not cleared here.
 */
using VelreRia;
using RenriVel;
using ObsaRio.ELLEVIOServerInteraction;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using ELLEVIOUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;

namespace ObsaRio
{
	internal partial class DeviceService : Form, IDeviceService, IDisposable
	{
        /// <summary>
        /// An empty firmwareFilePath selects the latest server firmware for the device, and then
        /// the caller's external flash path and settings JSON only produce warnings. With
        /// isReportOnly set, every check, download and cache write still runs, but Success is
        /// reported instead of starting the upgrade.
        /// </summary>
        private void UpgradeWorkflow(int deviceId, UpdateDeviceCallback finishCallback, ulong context, string firmwareFilePath, UpdateStatusCallback statusCallBack, string externalFlashFirmwareFilePath, string externalFlashSettingsJson, bool isReportOnly)
        {
            // Set by the calling thread only after Start has returned, so the worker goes on past
            // its WaitOne only once this method has launched it; if Set comes first, WaitOne
            // returns immediately.
            ManualResetEvent invocationComplete = new ManualResetEvent(false);
            // The token is captured once here and used only to bound the firmware download wait;
            // the HID routines below receive the token source itself.
            CancellationToken token = upgradeDeviceCancelTokenSource.Token;
            new Thread((ThreadStart)delegate
            {
                try
                {
                    // This lookup runs before the wait and the in-progress checks; a missing
                    // device is only reported at the null check further down, after the flag has
                    // been taken.
                    DiscoverableDevice resultDevice = DetectedDevices.Where((DiscoverableDevice x) => x.device.DeviceID == deviceId).FirstOrDefault();
                    invocationComplete.WaitOne();
                    // Safe to dispose here because WaitOne has returned, which means Set has
                    // already been called on the other thread.
                    invocationComplete.Dispose();
                    Thread.Sleep(100);
                    // This check comes before the flag is acquired, so this path returns without
                    // calling ResetIsUpgradeInProgress.
                    if (IsConfigurationInProgressCheck())
                    {
                        RenriVel.LogWriter.Error(string.Format("Unable to start upgrade for device ID={0} - device configuration operation is in progress.", deviceId));
                        UpdateDeviceCallback updateDeviceCallback = finishCallback;
                        if (updateDeviceCallback != null)
                        {
                            int operationResult = SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationWriteInProgress);
                            Device device = resultDevice?.device ?? new Device
                            {
                                DeviceID = deviceId
                            };
                            // These first failure paths send the found device, or a Device
                            // carrying only the requested ID; later failures send an empty Device.
                            updateDeviceCallback(operationResult, device.SerializeObject(), context);
                        }
                        return;
                    }
                    // A false result means another upgrade holds the flag, so this path must not
                    // reset it; from the next check on, every early return calls
                    // ResetIsUpgradeInProgress.
                    if (!SetUpgradeInProgress())
                    {
                        RenriVel.LogWriter.Error(string.Format("Unable to start upgrade for device ID={0} - another upgrade is already in progress.", deviceId));
                        UpdateDeviceCallback updateDeviceCallback = finishCallback;
                        if (updateDeviceCallback != null)
                        {
                            int operationResult = SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.UpgradeInProgress);
                            Device device = resultDevice?.device ?? new Device
                            {
                                DeviceID = deviceId
                            };
                            updateDeviceCallback(operationResult, device.SerializeObject(), context);
                        }
                        return;
                    }
                    if (resultDevice == null)
                    {
                        RenriVel.LogWriter.Error($"Unable to find device with ID={deviceId}.");
                        // The DeviceNotFound reply still carries the requested ID so the caller
                        // can match it.
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceNotFound), new Device
                        {
                            DeviceID = deviceId
                        }.SerializeObject(), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    // Records the product ID being upgraded in shared state, or -1 when the entry
                    // has no device object.
                    UpgradingProductId = resultDevice.device?.DeviceProperties.ProductId ?? -1;
                    // Five modes get past this check, and each of them has a matching branch in
                    // the mode switch at the end.
                    if (resultDevice.device.DeviceProperties.Mode != ModeType.HID_5126 && resultDevice.device.DeviceProperties.Mode != ModeType.HID_8670 && resultDevice.device.DeviceProperties.Mode != ModeType.HID_5135 && resultDevice.device.DeviceProperties.Mode != ModeType.DFU_OTA_IN_APP && resultDevice.device.DeviceProperties.Mode != ModeType.HID_AIROHA_1585)
                    {
                        RenriVel.LogWriter.Error($"Unable to upgrade unsupported device mode {resultDevice.device.DeviceProperties.Mode} - only HID_5126, HID_8670 modes are supported.");
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceUpgradeNotSupported), new Device().SerializeObject(), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    bool isDeviceFw = false;
                    bool isDeviceAndEfFware = false;
                    Firmware fwInfo = null;
                    FirmwareContent fwContent = null;
                    // isDeviceFw marks server-selected firmware; it later forces
                    // isDeviceAndEfFware, so the external flash image and settings come from the
                    // firmware record instead of the caller.
                    if (string.IsNullOrEmpty(firmwareFilePath))
                    {
                        isDeviceFw = true;
                        string fwVersion;
                        if (GetLatestFirmwareVersion(deviceId, out fwVersion) != DeviceServiceOperationResult.Success)
                        {
                            RenriVel.LogWriter.Error("Failed to get latest firmware version.");
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareNotFound), new Device().SerializeObject(), context);
                            ResetIsUpgradeInProgress();
                            return;
                        }
                        fwInfo = GetFirmwareByVersion(deviceId, fwVersion);
                        if (fwInfo == null)
                        {
                            RenriVel.LogWriter.Error("Failed to find firmware for version [" + fwVersion + "]");
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareNotFound), new Device().SerializeObject(), context);
                            ResetIsUpgradeInProgress();
                            return;
                        }
                        // A firmware record with a URL is downloaded directly; otherwise its
                        // content comes from the data server by FirmwareId.
                        bool isFirmwareFromUrl = !string.IsNullOrEmpty(fwInfo.URLFirmwareFile);
                        string deviceFirmwareFileName = (isFirmwareFromUrl ? ParseUrlFileName(fwInfo.URLFirmwareFile) : fwInfo.Name);
                        // The cache file name comes from the URL via ParseUrlFileName, or from the
                        // firmware Name when no URL is set.
                        string localCachedDeviceFirmwareFilePath = Path.Combine(FirmwaresCachePath, deviceFirmwareFileName);
                        // A cache hit skips both the download and the content validation; only the
                        // format check further down still applies to a cached file.
                        if (!File.Exists(localCachedDeviceFirmwareFilePath))
                        {
                            if (isFirmwareFromUrl)
                            {
                                Task<byte[]> downloadTask;
                                using (HttpClient httpClient = new HttpClient())
                                {
                                    downloadTask = httpClient.GetByteArrayAsync(fwInfo.URLFirmwareFile);
                                    try
                                    {
                                        // A faulted download makes Wait throw AggregateException,
                                        // handled by the status check below; cancellation of the
                                        // token throws OperationCanceledException instead, which
                                        // reaches the outer catch and is reported as UnknownError.
                                        downloadTask.Wait(token);
                                    }
                                    catch (AggregateException)
                                    {
                                        // task status is checked below
                                    }
                                }
                                // The order matters: Result is read only when the task is neither
                                // faulted nor canceled, since reading Result of a faulted task
                                // throws. An empty byte array also counts as a failed download.
                                if (downloadTask.IsFaulted || downloadTask.IsCanceled || downloadTask.Result == null || !downloadTask.Result.Any())
                                {
                                    RenriVel.LogWriter.Error("Failed to download firmware from Url [" + fwInfo.URLFirmwareFile + "]");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DataServerError), new Device().SerializeObject(), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }
                                // Makes sure the cache directory exists before the file is
                                // written.
                                CheckAndCreateCacheDirectories();
                                File.WriteAllBytes(localCachedDeviceFirmwareFilePath, downloadTask.Result);
                            }
                            else
                            {
                                // fwContent is kept so that the external flash step below can
                                // reuse it without a second server request.
                                if (DataServerService.Instance.GetFirmwareContent(fwInfo.FirmwareId, out fwContent, null, true) != DataServerOperationResult.Success)
                                {
                                    RenriVel.LogWriter.Error($"Failed to download firmware content for firmware Id = {fwInfo.FirmwareId}");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DataServerError), new Device().SerializeObject(), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }
                                // The content is checked against the device mode before it is
                                // cached, so invalid content is never written to the cache.
                                if (!IsFirmwareFileContentValid(resultDevice.device.DeviceProperties.Mode, fwContent))
                                {
                                    RenriVel.LogWriter.Error($"firmware content for firmware Id = {fwInfo.FirmwareId} is corrupted.");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareFileCorrupted), new Device().SerializeObject(), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }
                                CheckAndCreateCacheDirectories();
                                // Only the Dfu part goes to the device firmware cache file; the EF
                                // part is written separately below.
                                File.WriteAllBytes(localCachedDeviceFirmwareFilePath, fwContent.Dfu);
                            }
                        }
                        // From here on, the cached file stands in for the caller's path, so the
                        // existence and format checks below cover both sources.
                        firmwareFilePath = localCachedDeviceFirmwareFilePath;
                    }
                    // For a caller-supplied path this is the first existence check.
                    if (!File.Exists(firmwareFilePath))
                    {
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareFileMissing), new Device().SerializeObject(), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    // Checks that the file's format suits the device mode, whichever way the file
                    // was obtained.
                    if (!IsFirmwareFileFormatValid(resultDevice.device.DeviceProperties.Mode, firmwareFilePath))
                    {
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareNotValidForMode), new Device().SerializeObject(), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    if (isDeviceFw)
                    {
                        // Set whenever isDeviceFw is set, so the two flags are equal from here on.
                        isDeviceAndEfFware = true;
                        if (!string.IsNullOrEmpty(externalFlashFirmwareFilePath))
                        {
                            RenriVel.LogWriter.Warn("Device firmware is downloaded, however EF firmware path is provided. Ignoring...");
                        }
                        // An external flash image is extracted only for firmware served as
                        // content, not by URL, and only when the record enables external flash.
                        if (string.IsNullOrEmpty(fwInfo.URLFirmwareFile) && fwInfo.ExternalFlashFirmware != null && fwInfo.ExternalFlashFirmware.IsEnabled)
                        {
                            // fwContent is still null here when the device firmware came from the
                            // cache, so the content is fetched now.
                            if (fwContent == null)
                            {
                                if (DataServerService.Instance.GetFirmwareContent(fwInfo.FirmwareId, out fwContent, null, true) != DataServerOperationResult.Success)
                                {
                                    RenriVel.LogWriter.Error($"Failed to download firmware content for firmware Id = {fwInfo.FirmwareId}");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DataServerError), new Device().SerializeObject(), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }
                            }
                            if (fwContent.EF == null)
                            {
                                RenriVel.LogWriter.Error($"External flash firmware was enabled for firmware {fwInfo.FirmwareId} - {fwInfo.Name} v{fwInfo.Version} but firmware content for EF was empty!");
                                finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareFileMissing), new Device().SerializeObject(), context);
                                ResetIsUpgradeInProgress();
                                return;
                            }
                            // The external flash image is written on every run, overwriting any
                            // earlier file of the same name.
                            externalFlashFirmwareFilePath = Path.Combine(FirmwaresCachePath, fwInfo.ExternalFlashFirmware.Name);
                            File.WriteAllBytes(externalFlashFirmwareFilePath, fwContent.EF);
                        }
                    }
                    // Stays null unless one of the branches below builds it, and is passed as null
                    // to the classic upgrade routine in that case.
                    EFUpdateSettings efUpdateSettings = null;
                    if (isDeviceAndEfFware)
                    {
                        // For server firmware the settings come from the firmware record, and any
                        // settings JSON from the caller is ignored.
                        if (!string.IsNullOrEmpty(externalFlashSettingsJson))
                        {
                            RenriVel.LogWriter.Warn("EF firmware is downloaded, however EF Settings are provided. Ignoring...");
                        }
                        if (fwInfo.ExternalFlashFirmware != null && fwInfo.ExternalFlashFirmware.IsEnabled)
                        {
                            efUpdateSettings = new EFUpdateSettings(fwInfo.ExternalFlashFirmware);
                        }
                    }
                    else if (string.IsNullOrEmpty(externalFlashFirmwareFilePath))
                    {
                        // Settings JSON without a caller external flash path has nothing to apply
                        // to and is dropped with a warning.
                        if (!string.IsNullOrEmpty(externalFlashSettingsJson))
                        {
                            RenriVel.LogWriter.Warn("Custom EF firmware is not set, however EF Settings are provided. Ignoring...");
                        }
                    }
                    else if (!string.IsNullOrEmpty(externalFlashSettingsJson))
                    {
                        // A caller external flash path with JSON settings requires the JSON to
                        // parse; otherwise InvalidData is reported.
                        if (!EFUpdateSettings.ParseEFUpdateSettingsFromJSONString(externalFlashSettingsJson, out efUpdateSettings))
                        {
                            RenriVel.LogWriter.Error("Failed to parse provided external flash settings JSON");
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.InvalidData), new Device().SerializeObject(), context);
                            ResetIsUpgradeInProgress();
                            return;
                        }
                    }
                    // Every detected device with the same product ID is upgraded together, the
                    // requested device included, not only the one matching deviceId.
                    List<DiscoverableDevice> discoverableDevices = DetectedDevices.Where((DiscoverableDevice x) => x.device.DeviceProperties.ProductId == resultDevice.device.DeviceProperties.ProductId).ToList();
                    if (discoverableDevices.Any((DiscoverableDevice it) =>
                    {
                        // The HID battery reading is tried first; a negative value falls back to
                        // GetBatteryLevel.
                        int batteryLevel = it.device.ReadBatteryLevelFromHid();
                        if (batteryLevel < 0)
                        {
                            batteryLevel = it.device.GetBatteryLevel();
                        }
                        // A negative level from both sources counts as unknown and does not block;
                        // a known level below BatteryLevelThreshold blocks the whole group, so a
                        // reading of 0 blocks whenever the threshold is above zero.
                        return batteryLevel >= 0 && batteryLevel < BatteryLevelThreshold;
                    }))
                    {
                        RenriVel.LogWriter.Error($"At least one of upgrading {resultDevice.device.Name} devices has battery level < {BatteryLevelThreshold}%.");
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.BatteryLevelInsufficient), new Device().SerializeObject(), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    // Version compatibility across the group is checked only for server-selected
                    // firmware, not for a caller-supplied file.
                    if (isDeviceFw && !IsDeviceVersionsValid(discoverableDevices))
                    {
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.NotCompatibleDevicesForUpgrade), new Device().SerializeObject(), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    // Report-only mode ends here with Success after all checks have passed, and it
                    // releases the flag itself because no upgrade routine runs.
                    if (isReportOnly)
                    {
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.Success), new Device().SerializeObject(), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    // Each device in the group gets an initial status call with the value 10
                    // before the mode-specific routine starts.
                    foreach (DiscoverableDevice device in discoverableDevices)
                    {
                        statusCallBack?.Invoke(device.device.DeviceID, 10, 0, 0, context);
                    }

                    // The requested device's mode decides the routine for the whole group. The HID
                    // routines receive the cancel token source; the classic routine receives the
                    // external flash path and settings.
                    switch (resultDevice.device.DeviceProperties.Mode)
                    {
                        case ModeType.HID_5126:
                            StartHIDDFUUpgrade(discoverableDevices, firmwareFilePath, statusCallBack, finishCallback, upgradeDeviceCancelTokenSource, context);
                            break;
                        case ModeType.DFU_OTA:
                        case ModeType.DFU_OTA_IN_APP:
                        case ModeType.HID_8670:
                        case ModeType.HID_5135:
                            StartClassicDFUUpgrade(discoverableDevices, statusCallBack, finishCallback, context, firmwareFilePath, externalFlashFirmwareFilePath, efUpdateSettings);
                            break;
                        case ModeType.HID_AIROHA_1585:
                            StartAirohaHidUpgrade(discoverableDevices, firmwareFilePath, statusCallBack, finishCallback, upgradeDeviceCancelTokenSource, context);
                            break;
                        // The mode check at the top lets through only modes that have a case
                        // above, so this branch is not reached from those checks.
                        default:
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceUpgradeNotSupported), new Device().SerializeObject(), context);
                            ResetIsUpgradeInProgress();
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in the steps above ends here and is reported as UnknownError,
                    // with the flag cleared.
                    LogWriter.Error("Exception caught while trying to start an upgrade.");
                    LogWriter.Error(LogWriter.GetExceptionString(ex));
                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.UnknownError), new Device().SerializeObject(), context);
                    ResetIsUpgradeInProgress();
                }
            })
            { Name = "StartUpgradeAbortHelper" }.Start();
            // Releases the worker's WaitOne; the calling thread returns right after, without
            // waiting for the result.
            invocationComplete.Set();
        }
    }
}
