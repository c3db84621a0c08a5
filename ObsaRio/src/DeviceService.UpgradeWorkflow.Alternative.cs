/*
 * Starts a firmware upgrade for a detected device on a worker thread and returns Success to the
 * caller at once, so the real outcome arrives only through finishCallback. The worker waits until
 * the caller's return is under way, takes the global upgrade flag, and picks the main firmware
 * file. That file is either the caller's path or the latest version, fetched from a URL or the
 * data server and cached on disk. It then settles the external-flash firmware and settings, checks
 * battery and version compatibility across all detected devices with the same product id, and
 * dispatches to a mode-specific upgrade routine. Each failure after the flag is taken reports a
 * result through finishCallback and clears the flag with ResetIsUpgradeInProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using USBClass;
using RenriVel;
using CommonExceptions;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using ELLEVIOUtils;
using System.Threading.Tasks;
using ObsaRio.ELLEVIOServerInteraction;
using System.Net.Http;
using VelreRia;
using System.IO;
using Ionic.Zip;
using ObsaRio.DeviceFirmwareUpdater;
using USB_Connection_Packages;
using DFU_CLI;
using BlueCreationWrappers;
using ObsaRio.GUI;

namespace ObsaRio
{
    internal partial class DeviceService : System.Windows.Forms.Form, IDeviceService
    {
        #region UpgradeDeviceAndHelpers
        /// <summary>
        /// The return value only means the worker thread was started. Validation errors and the
        /// final result come through finishCallback, and per-device progress comes through
        /// statusCallBack. context is passed unchanged to every callback.
        /// </summary>
        public DeviceServiceOperationResult UpgradeDevice(int deviceId, string firmwareFilePath, string externalFlashFirmwareFilePath, string externalFlashSettingsJson, bool isReportOnly, UpdateStatusCallback statusCallBack, UpdateDeviceCallback finishCallback, ulong context)
        {
            // The worker blocks on this event until the calling thread sets it after Start, which
            // keeps the worker's callbacks from running before this method has handed back its
            // result.
            System.Threading.ManualResetEvent invocationComplete = new System.Threading.ManualResetEvent(false);
            // The token is taken from the shared source now and is used only to bound the firmware
            // download wait. The HID routines receive the source itself.
            CancellationToken token = upgradeDeviceCancelTokenSource.Token;

            // we need to return synchronously, so we will wait for populating the stack then invoke the return callback
            var glst = new System.Threading.Thread(abc =>
            {
                try
                {
                    // The lookup runs before the wait and yields null when no detected device has
                    // this id. Null is only acted on after the upgrade flag is taken, so a busy
                    // service reports UpgradeInProgress even for an unknown id.
                    DiscoverableDevice resultDevice = this.DetectedDevices.Where(x => x.device.DeviceID == deviceId).FirstOrDefault();

                    // Only the worker touches the event after Set, so disposing it here after the
                    // single wait is the last use.
                    invocationComplete.WaitOne();
                    invocationComplete.Dispose();

                    Thread.Sleep(100); // little delay for the return callback to happen
                    // This check comes before the flag is taken, so this early exit does not call
                    // ResetIsUpgradeInProgress.
                    if (DeviceService.IsConfigurationInProgressCheck())
                    {
                        RenriVel.LogWriter.Error($"Unable to start upgrade for device ID={deviceId} - device configuration operation is in progress.");
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationWriteInProgress), SerializationHelper.SerializeObject<Device>(resultDevice?.device ?? new Device() { DeviceID = deviceId }), context);
                        return;
                    }
                    // A false result means the flag is already held by another upgrade. From the
                    // else branch on, every exit must release the flag, because this call has
                    // taken it.
                    if (!DeviceService.SetUpgradeInProgress())
                    {
                        RenriVel.LogWriter.Error($"Unable to start upgrade for device ID={deviceId} - another upgrade is already in progress.");
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.UpgradeInProgress), SerializationHelper.SerializeObject<Device>(resultDevice?.device ?? new Device() { DeviceID = deviceId }), context);
                        return;
                    }
                    else if (resultDevice == null)
                    {
                        // The flag is held at this point, so it is released after reporting
                        // DeviceNotFound.
                        RenriVel.LogWriter.Error($"Unable to find device with ID={deviceId}.");
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceNotFound), SerializationHelper.SerializeObject<Device>(new Device() { DeviceID = deviceId }), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }

                    // The product id is stored in shared static state while the upgrade is set up.
                    // It becomes -1 only when the entry has no device object.
                    DeviceService.UpgradingProductId = resultDevice.device?.DeviceProperties.ProductId ?? -1;

                    // Five modes are accepted here, and every other mode is rejected before any
                    // firmware is fetched.
                    if (resultDevice.device.DeviceProperties.Mode != ModeType.HID_5126 
                        && resultDevice.device.DeviceProperties.Mode != ModeType.CLASSIC_DFU
                        && resultDevice.device.DeviceProperties.Mode != ModeType.HID_8670 
                        && resultDevice.device.DeviceProperties.Mode != ModeType.CLASSIC_DFU_ZHAOXUAN 
                        && resultDevice.device.DeviceProperties.Mode != ModeType.HID_AIROHA)
                    {
                        RenriVel.LogWriter.Error($"Unable to upgrade unsupported device mode {resultDevice.device.DeviceProperties.Mode} - only HID_5126, HID_8670 modes are supported.");
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceUpgradeNotSupported), SerializationHelper.SerializeObject<Device>(new Device()), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }

                    // start: validate FW file path
                    bool isDFUContentDownloaded = false;
                    // Both flags stay false when the caller supplies a firmware path. In that case
                    // the caller's external-flash path and JSON settings are used instead of the
                    // server's package data.
                    bool isEFFirmwareDownloaded = false;
                    Firmware fw = null;
                    FirmwareContent fwContent = null;

                    // An empty path means the service chooses the firmware, which is the latest
                    // version known for this device.
                    if (string.IsNullOrEmpty(firmwareFilePath))
                    {
                        isDFUContentDownloaded = true;
                        if (GetLatestFirmwareVersion(deviceId, out string fwr) != DeviceServiceOperationResult.Success)
                        {
                            RenriVel.LogWriter.Error($"Failed to get latest firmware version.");
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareNotFound), SerializationHelper.SerializeObject<Device>(new Device()), context);
                            ResetIsUpgradeInProgress();
                            return;
                        }

                        // Fetch ext flash parameters
                        fw = GetFirmwareByVersion(deviceId, fwr);
                        // fw also carries the external-flash package used further down, so it must
                        // be non-null before those steps.
                        if (fw == null)
                        {
                            RenriVel.LogWriter.Error($"Failed to find firmware for version [{fwr}]");
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareNotFound), SerializationHelper.SerializeObject<Device>(new Device()), context);
                            ResetIsUpgradeInProgress();
                            return;
                        }

                        // A URL-hosted firmware takes its cache name from the URL, and otherwise
                        // from the firmware name. Path.GetFileName keeps only the last segment, so
                        // a name like "sub/fw.dfu" is cached as "fw.dfu" directly inside
                        // FirmwaresCachePath.
                        bool fetchFMFromUrl = !string.IsNullOrEmpty(fw.URLFirmwareFile);
                        string fileName = Path.GetFileName(fetchFMFromUrl ? ParseUrlFileName(fw.URLFirmwareFile) : fw.Name);

                        var cachePath = Path.Combine(FirmwaresCachePath, fileName);
                        // A file already in the cache is reused as is, with no download and no
                        // content check. Only the format check below applies to it.
                        if (!File.Exists(cachePath))
                        {
                            if (fetchFMFromUrl)
                            {
                                Task<byte[]> task;
                                // The client is disposed only after the wait, so the request has
                                // finished or the wait has ended before disposal.
                                using (HttpClient httpClient = new HttpClient())
                                {
                                    task = httpClient.GetByteArrayAsync(fw.URLFirmwareFile);
                                    try
                                    {
                                        // A failed download surfaces here as an AggregateException
                                        // and is swallowed so the status checks below decide the
                                        // result. Cancelling the token makes Wait throw
                                        // OperationCanceledException instead, which reaches the
                                        // outer catch and reports UnknownError.
                                        task.Wait(token);
                                    }
                                    catch (AggregateException)
                                    {
                                        // task status is checked below
                                    }
                                }

                                // The order matters because reading Result on a faulted or
                                // cancelled task rethrows. The first two checks short-circuit
                                // before Result is touched. An empty byte array is also treated as
                                // a failed download.
                                if (task.IsFaulted || task.IsCanceled || task.Result == null || !task.Result.Any())
                                {
                                    RenriVel.LogWriter.Error($"Failed to download firmware from Url [{fw.URLFirmwareFile}]");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DataServerError), SerializationHelper.SerializeObject<Device>(new Device()), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }

                                // The cache folders are created only on demand, just before the
                                // first write.
                                CheckAndCreateCacheDirectories();
                                File.WriteAllBytes(cachePath, task.Result);
                            }
                            else
                            {
                                // fwContent is kept after this download so the external-flash step
                                // can reuse it without a second request.
                                var result = DataServerService.Instance.GetFirmwareContent(fw.FirmwareId, out fwContent);
                                if (result != DeviceServiceOperationResult.Success)
                                {
                                    RenriVel.LogWriter.Error($"Failed to download firmware content for firmware Id = {fw.FirmwareId}");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DataServerError), SerializationHelper.SerializeObject<Device>(new Device()), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }

                                // Content is checked against the device mode before it is written,
                                // so corrupted content never enters the cache.
                                if (!IsFirmwareFileContentValid(resultDevice.device.DeviceProperties.Mode, fwContent))
                                {
                                    RenriVel.LogWriter.Error($"firmware content for firmware Id = {fw.FirmwareId} is corrupted.");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareFileCorrupted), SerializationHelper.SerializeObject<Device>(new Device()), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }

                                CheckAndCreateCacheDirectories();
                                // Only the DFU part is cached under the firmware's name. The EF
                                // part, if any, is written separately further down.
                                File.WriteAllBytes(cachePath, fwContent.Dfu);
                            }
                        }

                        // From here, downloaded and caller-supplied firmware go through the same
                        // existence and format checks.
                        firmwareFilePath = cachePath;
                    }

                    if (!File.Exists(firmwareFilePath))
                    {
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareFileMissing), SerializationHelper.SerializeObject<Device>(new Device()), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }

                    // The format is judged against the device mode, so a valid file for another
                    // mode fails with FirmwareNotValidForMode.
                    if (!IsFirmwareFileFormatValid(resultDevice.device.DeviceProperties.Mode, firmwareFilePath))
                    {
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareNotValidForMode), SerializationHelper.SerializeObject<Device>(new Device()), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }
                    // end: validate FW file path

                    // start: validate EF_FW file path
                    if (isDFUContentDownloaded)
                    {
                        // When the service chose the main firmware, external flash also follows
                        // the server package. The caller's EF path is only replaced when the
                        // package has enabled external-flash firmware, and otherwise it stays as
                        // given.
                        isEFFirmwareDownloaded = true;
                        if (!string.IsNullOrEmpty(externalFlashFirmwareFilePath))
                        {
                            RenriVel.LogWriter.Warn($"Device firmware is downloaded, however EF firmware path is provided. Ignoring...");
                        }

                        // External flash from the package applies only to firmware without a URL
                        // whose package is present and enabled.
                        if (string.IsNullOrEmpty(fw.URLFirmwareFile) && fw?.ExternalFlashFirmware is FirmwarePackage eff && eff.IsEnabled)
                        {
                            // fwContent is still null when the DFU file came from the cache, so
                            // the content is fetched here in that case.
                            if (fwContent == null)
                            {
                                var result = DataServerService.Instance.GetFirmwareContent(fw.FirmwareId, out fwContent);
                                if (result != DeviceServiceOperationResult.Success)
                                {
                                    RenriVel.LogWriter.Error($"Failed to download firmware content for firmware Id = {fw.FirmwareId}");
                                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DataServerError), SerializationHelper.SerializeObject<Device>(new Device()), context);
                                    ResetIsUpgradeInProgress();
                                    return;
                                }
                            }

                            // An enabled package with no EF bytes is reported as a missing
                            // firmware file rather than being skipped.
                            if (fwContent.EF == null)
                            {
                                RenriVel.LogWriter.Error($"External flash firmware was enabled for firmware {fw.FirmwareId} - {fw.Name} v{fw.Version} but firmware content for EF was empty!");
                                finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.FirmwareFileMissing), SerializationHelper.SerializeObject<Device>(new Device()), context);
                                ResetIsUpgradeInProgress();
                                return;
                            }

                            // The EF file is written into the cache folder under its package file
                            // name, replacing any earlier file with that name.
                            externalFlashFirmwareFilePath = Path.Combine(FirmwaresCachePath, Path.GetFileName(eff.Name));
                            File.WriteAllBytes(externalFlashFirmwareFilePath, fwContent.EF);
                        }
                    }

                    // efSettings stays null when no external-flash update applies, or when a
                    // caller EF path comes without settings JSON.
                    EFUpdateSettings efSettings = null;

                    // Whether DFU content was downloaded, or external settings are provided, we have to fetch EF update settings (if supported)
                    if (isEFFirmwareDownloaded)
                    {
                        // In downloaded mode any caller JSON is ignored, and settings are built
                        // from the package only when it is enabled.
                        if (!string.IsNullOrEmpty(externalFlashSettingsJson))
                        {
                            RenriVel.LogWriter.Warn($"EF firmware is downloaded, however EF Settings are provided. Ignoring...");
                        }

                        if (fw?.ExternalFlashFirmware is FirmwarePackage fwp && fwp.IsEnabled)
                        {
                            efSettings = new EFUpdateSettings(fwp);
                        }
                    }
                    else if (string.IsNullOrEmpty(externalFlashFirmwareFilePath))
                    {
                        // Without an EF firmware path, settings alone have nothing to apply to, so
                        // they are discarded with a warning.
                        if (!string.IsNullOrEmpty(externalFlashSettingsJson))
                        {
                            RenriVel.LogWriter.Warn($"Custom EF firmware is not set, however EF Settings are provided. Ignoring...");
                        }
                    }
                    else if (!string.IsNullOrEmpty(externalFlashSettingsJson))
                    {
                        // Caller-supplied settings are used only together with a caller EF path.
                        // Unparsable JSON ends the upgrade with InvalidData.
                        if (!EFUpdateSettings.ParseEFUpdateSettingsFromJSONString(externalFlashSettingsJson, out efSettings))
                        {
                            RenriVel.LogWriter.Error($"Failed to parse provided external flash settings JSON");
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.InvalidData), SerializationHelper.SerializeObject<Device>(new Device()), context);
                            ResetIsUpgradeInProgress();
                            return;
                        }
                    }
                    // end: validate EF_FW file path

                    List<DiscoverableDevice> resultMultipleDevices = this.DetectedDevices.Where(x => x.device.DeviceProperties.ProductId == resultDevice.device.DeviceProperties.ProductId).ToList();

                    // Every detected device sharing the product id is checked, not just the
                    // requested one. The HID reading is tried first, with GetBatteryLevel as a
                    // fallback when it is negative. A level still negative counts as unknown and
                    // does not block, so with a threshold of 20, a level of 15 fails while -1
                    // passes.
                    if (resultMultipleDevices.Any(it => { var bl = it.device.ReadBatteryLevelFromHid(); if (bl < 0) { bl = it.device.GetBatteryLevel(); } return bl >= 0 && bl < DeviceService.BatteryLevelThreshold; }))
                    {
                        RenriVel.LogWriter.Error($"At least one of upgrading {resultDevice.device.Name} devices has battery level < {DeviceService.BatteryLevelThreshold}%.");
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.BatteryLevelInsufficient), SerializationHelper.SerializeObject<Device>(new Device()), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }

                    // Version compatibility across the devices is checked only when the service
                    // chose the firmware. Caller-supplied files skip this check.
                    if (isDFUContentDownloaded && !IsDeviceVersionsValid(resultMultipleDevices))
                    {
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.NotCompatibleDevicesForUpgrade), SerializationHelper.SerializeObject<Device>(new Device()), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }

                    // For report only operation, return the operation result of the above validations.
                    if (isReportOnly)
                    {
                        // A report-only call ends after all validations with Success and releases
                        // the flag. Nothing is sent to the devices, but any download above has
                        // already been cached.
                        finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.Success), SerializationHelper.SerializeObject<Device>(new Device()), context);
                        ResetIsUpgradeInProgress();
                        return;
                    }

                    // Each device in the group gets ReadyToReconnect with zero progress values
                    // before the mode-specific routine starts.
                    foreach (var dev in resultMultipleDevices)
                    {
                        statusCallBack?.Invoke(dev.device.DeviceID, (int)UpdateStatus.ReadyToReconnect, 0, 0, context);
                    }

                    // The dispatch uses the requested device's mode for the whole group. On the
                    // dispatched branches this method does not release the upgrade flag.
                    switch (resultDevice.device.DeviceProperties.Mode)
                    {
                        case ModeType.HID_5126:
                            // The HID routines receive the cancellation source itself rather than
                            // the captured token.
                            StartHIDDFUUpgrade(resultMultipleDevices, firmwareFilePath, statusCallBack, finishCallback, upgradeDeviceCancelTokenSource, context);
                            break;
                        case ModeType.HID_8670:
                        case ModeType.CLASSIC_DFU:
                            // The classic DFU routines also receive the external-flash path and
                            // settings resolved above, which may be null or empty.
                            StartClassicDFUUpgrade(resultMultipleDevices, statusCallBack, finishCallback, context, firmwareFilePath, externalFlashFirmwareFilePath, efSettings);
                            break;
                        case ModeType.CLASSIC_DFU_ZHAOXUAN:
                            StartClassicDFUUpgrade(resultMultipleDevices, statusCallBack, finishCallback, context, firmwareFilePath, externalFlashFirmwareFilePath, efSettings);
                            break;
                        case ModeType.CLASSIC_DFU_ZHAOXUAN_BT:
                            StartClassicDFUUpgrade(resultMultipleDevices, statusCallBack, finishCallback, context, firmwareFilePath, externalFlashFirmwareFilePath, efSettings);
                            break;
                        case ModeType.HID_AIROHA:
                            // The Airoha HID routine takes only the main firmware path, so any
                            // external-flash path or settings are not passed to it.
                            StartAirohaHidUpgrade(resultMultipleDevices, firmwareFilePath, statusCallBack, finishCallback, upgradeDeviceCancelTokenSource, context);
                            break;
                        default:
                            // Modes outside the listed cases end here with
                            // DeviceUpgradeNotSupported and release the flag.
                            finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceUpgradeNotSupported), SerializationHelper.SerializeObject<Device>(new Device()), context);
                            ResetIsUpgradeInProgress();
                            break;
                    }

                }
                catch (Exception ex)
                {
                    // Any exception in the worker, including a cancelled download wait, is logged
                    // and reported as UnknownError, and the flag is reset.
                    RenriVel.LogWriter.Error("Exception caught while trying to start an upgrade.");
                    RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                    finishCallback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.UnknownError), SerializationHelper.SerializeObject<Device>(new Device()), context);
                    ResetIsUpgradeInProgress();
                }

            });
            // The thread must start before the event is set, and both must happen before
            // returning, so the worker's callbacks follow this return.
            glst.Start();
            invocationComplete.Set();
            // Success is returned even when the worker will later report a failure through
            // finishCallback.
            return DeviceServiceOperationResult.Success;
        }

        #endregion UpgradeDeviceAndHelpers
    }
}
