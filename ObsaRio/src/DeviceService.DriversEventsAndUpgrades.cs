/*
 * Installs device drivers, validates firmware files against device modes, starts and cancels
 * firmware upgrades, and manages the event subscriptions that report device attach and detach.
 * InstallDriver takes a driver archive from disk, or downloads and caches it when offline mode is
 * off, checks and unpacks it, and runs the bundled DPInst.exe. Classic DFU upgrades mark every
 * target device as WaitingForUpdate and start only the first one. HID and Airoha upgrades are
 * handed to library objects that carry a CancellationTokenSource. Cancellation goes two ways:
 * device states and callbacks are reset for classic DFU, and upgradeDeviceCancelTokenSource is
 * cancelled for the token-driven upgrades. The attach and detach handlers tie these together by
 * cancelling a running configuration or upgrade when a device with the same Product ID appears or
 * disappears.
 */
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using ObsaRio.ELLEVIOServerInteraction;
using ELLEVIOUtils;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelreRia;

namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        /// <summary>
        /// Returns a result code in every case and never throws: any exception, including one from
        /// file I/O, unpacking or the installer process, is logged and mapped to UnknownError. A
        /// Success result can still mean a restart is pending.
        /// </summary>
        private DeviceServiceOperationResult InstallDriver(Driver driver)
        {
            try
            {
                RenriVel.LogWriter.Info("Installing " + driver.Name);

                // The archive is cached directly under DriversBasePath, so a driver downloaded
                // once is read from disk on later calls and is not fetched again.
                var driverFile = Path.Combine(DriversBasePath, driver.DriverArchiveName);
                if (!File.Exists(driverFile))
                {
                    // In offline mode a missing archive ends the install at once, because there is
                    // no way to fetch it.
                    if (_Configuration.OfflineModeEnabled)
                    {
                        RenriVel.LogWriter.Error("Driver file [" + driverFile + "] not found. Skipping installation since Offline mode enabled.");
                        return DeviceServiceOperationResult.DriverNotFound;
                    }
                    else
                    {
                        RenriVel.LogWriter.Info($"Driver file {driver.Name} [{driver.DriverId}] is missing. Proceeding to download.");

                        // The download result is checked before the bytes are used. On failure
                        // driverArchive is not written to disk and DataServerError is returned.
                        var downloadResult = DataServerService.Instance.GetDriverContent(driver.DriverId, out byte[] driverArchive);
                        if (downloadResult != DataServerOperationResult.Success)
                        {
                            RenriVel.LogWriter.Error($"Driver download failed with code {downloadResult.ToSdkOperationResult()} - {downloadResult}");
                            return DeviceServiceOperationResult.DataServerError;
                        }

                        // The downloaded bytes are stored under the cached file name so the next
                        // install takes the file-found branch below.
                        File.WriteAllBytes(driverFile, driverArchive);

                        RenriVel.LogWriter.Info("Driver successfully downloaded to [" + driverFile + "].");

                        driver.DriverArchive = driverArchive;
                    }
                }
                else
                {
                    RenriVel.LogWriter.Debug("Driver file [" + driverFile + "] found.");
                    var driverArchive = File.ReadAllBytes(driverFile);

                    // A zero-length cached file is rejected as corrupted rather than passed to the
                    // zip reader.
                    if (driverArchive.Length == 0)
                    {
                        RenriVel.LogWriter.Error("Could not read [" + driverFile + "] - file is empty.");
                        return DeviceServiceOperationResult.DriverFileCorrupted;
                    }

                    RenriVel.LogWriter.Debug("Successfully read [" + driverFile + "].");
                    driver.DriverArchive = driverArchive;
                }

                // Each driver is unpacked into its own folder, install\<driver name>, under the
                // drivers base path.
                var driverBasePath = Path.Combine(DriversBasePath, "install", driver.Name);
                // An existing folder is deleted with all of its contents, so extraction starts
                // from an empty tree and files left by an earlier install cannot be mixed with the
                // new ones or satisfy the DPInst.exe check below.
                if (Directory.Exists(driverBasePath))
                {
                    RenriVel.LogWriter.Debug("Found existing driver installation path - trying to remove its contents.");
                    Directory.Delete(driverBasePath, true);
                }
                else
                {
                    RenriVel.LogWriter.Debug("Creating new directory for driver installation.");
                    Directory.CreateDirectory(driverBasePath);
                }

                // The archive is read from the bytes held in driver.DriverArchive, which both
                // branches above fill, not from the file path.
                var readStream = new MemoryStream(driver.DriverArchive);
                var readOptions = new ReadOptions
                {
                    StatusMessageWriter = System.Console.Out
                };

                using (ZipFile zip = ZipFile.Read(readStream, readOptions))
                {
                    // Every entry is checked against the full extraction root before anything is
                    // written, so a bad entry aborts the install with nothing extracted.
                    var extractRoot = Path.GetFullPath(driverBasePath);
                    // The trailing separator keeps a sibling folder from passing the prefix test.
                    // Without it, root C:\d\install\Foo would also accept
                    // C:\d\install\FooBar\x.dll.
                    if (!extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        extractRoot += Path.DirectorySeparatorChar;
                    }

                    foreach (var entry in zip.Entries)
                    {
                        // Combining with the root and calling GetFullPath resolves segments such
                        // as "..". For example, an entry named ..\..\x.dll ends up above
                        // install\<name>, and the StartsWith test below then fails.
                        var entryPath = Path.GetFullPath(Path.Combine(extractRoot, entry.FileName));
                        if (!entryPath.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                        {
                            RenriVel.LogWriter.Error("Driver archive entry [" + entry.FileName + "] points outside of [" + driverBasePath + "] - aborting driver installation.");
                            return DeviceServiceOperationResult.DriverFileCorrupted;
                        }
                    }

                    // Extraction runs only after every entry passed the check above.
                    zip.ExtractAll(driverBasePath);
                }

                // The archive must carry DPInst.exe at its top level. An archive without it
                // unpacks but is reported as DriverInstallerMissing.
                var dpinstFloc = System.IO.Path.Combine(driverBasePath, "DPInst.exe");
                if (!File.Exists(dpinstFloc))
                {
                    RenriVel.LogWriter.Error("Installer file [" + dpinstFloc + "] not found - aborting driver installation.");
                    return DeviceServiceOperationResult.DriverInstallerMissing;
                }


                // The path argument is quoted so a driver name containing spaces still reaches the
                // installer as one argument.
                var driverInstallationArguments = $"/q /a /path \"{driverBasePath}\"";
                // The runas verb asks the shell to start the installer elevated, which is why
                // UseShellExecute is true and standard output is not redirected.
                using (var driverInstallerProcess = Process.Start(new ProcessStartInfo(dpinstFloc, driverInstallationArguments)
                {
                    Verb = "runas",
                    RedirectStandardOutput = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    UseShellExecute = true
                }))
                {

                // If the installer is still running when the wait ends, reading ExitCode throws,
                // and the outer catch turns that into UnknownError. The exit code counts as a
                // failure when it is negative, has the top bit set, or has any bit set in its
                // third byte. For example, 0x00010002 has 0x00010000 in that byte and so fails,
                // while 0x00000002 passes.
                driverInstallerProcess.WaitForExit(300000); // Wait a max of 5 minutes for the installer to finish
                                                            // https://docs.microsoft.com/en-us/windows/win32/sysinfo/system-error-codes

                if (driverInstallerProcess.ExitCode < 0
                   || (driverInstallerProcess.ExitCode & 0x80000000) > 0
                   || (driverInstallerProcess.ExitCode & 0x00FF0000) > 0
                  )
                {
                    RenriVel.LogWriter.Error($"Driver {driver.Name} installation failed with exit code {driverInstallerProcess.ExitCode}.");
                    return DeviceServiceOperationResult.DriverInstallerError;
                }

                // Bit 0x40000000 marks a pending restart. The install is still reported as Success
                // and only the log text differs. For example, 0x40000001 passes every failure test
                // above and lands here.
                if ((driverInstallerProcess.ExitCode & 0x40000000) > 0)
                {
                    RenriVel.LogWriter.Error("Successfully installed " + driver.Name + ". Computer restart required to complete the installation.");
                    return DeviceServiceOperationResult.Success;
                }

                RenriVel.LogWriter.Info("Successfully installed " + driver.Name + ".");
                return DeviceServiceOperationResult.Success;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged in two parts: a fixed message, then the formatted
                // exception text.
                RenriVel.LogWriter.Error("Exception caught during driver installation.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Checks only the file's format, per mode. The three PS key classic DFU modes share the
        /// DFU check. The Airoha mode also needs a target version that is not blank, parsed from
        /// the zip. Any other mode is reported invalid.
        /// </summary>
        private bool IsFirmwareFileFormatValid(ModeType mode, string file)
        {
            switch (mode)
            {
                case ModeType.PublicAudioClassic:
                    return ELLEVIOStructures.BINFileStructure.IsBinFile(file);

                case ModeType.PSKeyClassicDFU:
                case ModeType.PSKeyClassicDFUAlt:
                case ModeType.PSKeyClassicDFUBypassAlt:
                    return ELLEVIOStructures.DFUFileStructure.IsDFUFile(file);

                case ModeType.HID_AIROHA_1585:
                    return ELLEVIOStructures.AirohaZipFileStructure.IsZipFile(file)
                            && !String.IsNullOrWhiteSpace(ELLEVIOStructures.AirohaZipFileStructure.ParseTargetVersion(file));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks the loaded content, not the file format. PublicAudioClassic and the Airoha mode
        /// only compare the hash. PSKeyClassicDFUAlt also needs valid CRCs, and the EF part is
        /// checked only when it is present. Every other mode, including PSKeyClassicDFU and
        /// PSKeyClassicDFUBypassAlt, returns false here.
        /// </summary>
        private bool IsFirmwareFileContentValid(ModeType mode, FirmwareContent fwContent)
        {
            switch (mode)
            {
                case ModeType.PublicAudioClassic:
                    return fwContent.Dfu.IsFileHashMatches(fwContent.HashResult);

                case ModeType.PSKeyClassicDFUAlt:
                    return fwContent.Dfu.IsFileHashMatches(fwContent.HashResult)
                            && ELLEVIOStructures.DFUFileStructure.IsDFUFileHasValidCRC(fwContent.Dfu)
                            && (fwContent.EF is null || ELLEVIOStructures.DFUFileStructure.IsDFUFileHasValidCRCEF(fwContent.EF));

                case ModeType.HID_AIROHA_1585:
                    return fwContent.Dfu.IsFileHashMatches(fwContent.HashResult);


                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns false for an empty list, a missing core configuration or an empty firmware list.
        /// </summary>
        private bool IsDeviceVersionsValid(List<DiscoverableDevice> devicesWithTheSelectedProductId)
        {
            var firstDevice = devicesWithTheSelectedProductId.FirstOrDefault();

            if (firstDevice == null)
            {
                return false;
            }

            var coreConfig = firstDevice.device.CurrentCoreConfiguration;

            if (coreConfig == null)
            {
                return false;
            }

            if (coreConfig.Firmwares == null || !coreConfig.Firmwares.Any())
            {
                return false;
            }

            // The firmware entry is chosen by the first device's version alone: it is the first
            // enabled firmware whose intervals contain that version.
            var firmware = coreConfig.Firmwares
                        .Where(f => f.IsEnabled
                            && VersionInterval.IsVersionInIntervals(new ELLEVIOUtils.Version(firstDevice.device.FWVersion),
                                                                     f.VersionIntervals)
                        ).FirstOrDefault();

            if (firmware == null)
            {
                return false;
            }

            // Every device in the list, including the first, must fall in that same firmware's
            // intervals. For example, if the first device runs 1.2 and the chosen firmware covers
            // 1.0 to 1.5, a second device on 2.0 makes the whole set invalid, even if another
            // firmware entry covers 2.0.
            return devicesWithTheSelectedProductId
                    .All(device =>
                        VersionInterval.IsVersionInIntervals(new ELLEVIOUtils.Version(device.device.FWVersion), firmware.VersionIntervals)
                );
        }

        private void cancelClassicDFUUpdate()
        {
            // abort the current update of a device that is updating in PS keys mode
            var deviceInResetUpdate = DetectedDevices.Where(x => x.device.IsPSKeysModeType() && x.device.DeviceIsUpdating()).FirstOrDefault();
            // Only the first matching device is aborted. The abort runs on a background task so
            // the caller is not held up by the device.
            if (deviceInResetUpdate != null)
            {
                Task.Run(() =>
                {
                    deviceInResetUpdate.device.AbortUpdate();
                });
            }

            // set status back to Idle for updates that have not started
            foreach (var device in DetectedDevices.Where(x => x.device.CurrentState == GlobalState.WaitingForUpdate).ToList())
            {
                // The WaitingForUpdate filter was turned into a list before any task runs. That
                // matters because each task sets the state to Idle, which would otherwise change
                // the set being enumerated.
                Task.Run(() =>
                {
                    device.device.CurrentState = GlobalState.Idle;

                        // call finish callback of update with error canceled
                        device.device.CallFinishDeviceCallback(
                                        SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.UpgradeAborted),
                                        ELLEVIOUtils.SerializationHelper.SerializeObject(device.device),
                                        device.device.contextId);
                        // Subscriptions are cleared only after the finish callback has been raised
                        // with UpgradeAborted, so the caller's handler still receives the
                        // cancellation before it is detached.
                        device.device.ClearSubscriptionCallFinishDeviceCallback();
                        device.device.ClearUpdateStatusDeviceCallbackSubscriptions();
                    });
            }
        }

        /// <summary>
        /// Does nothing and returns NoActiveUpgrade unless an upgrade is in progress. The device
        /// attach and detach handlers also call it.
        /// </summary>
        public DeviceServiceOperationResult CancelFWUpgrade()
        {
            try
            {
                if (!IsUpgradeInProgressCheck())
                {
                    return DeviceServiceOperationResult.NoActiveUpgrade;
                }

                // Cancel current and pending classic DFU upgrades
                cancelClassicDFUUpdate();

                // aborts Airoha and ELLEVIO upgrades
                if (upgradeDeviceCancelTokenSource != null)
                {
                    // Cancelling the shared source signals every upgrade that was handed this
                    // token. No state is reset here; the code observing the token has to react to
                    // it.
                    upgradeDeviceCancelTokenSource.Cancel();
                }

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error("Exception caught cancelling firmware update.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Unlike CancelFWUpgrade, this skips the in-progress check and always cancels and resets.
        /// It then returns whatever ClearSubscriptions returns.
        /// </summary>
        public DeviceServiceOperationResult CeaseActivity()
        {
            if (upgradeDeviceCancelTokenSource != null)
            {
                upgradeDeviceCancelTokenSource.Cancel();
            }
            cancelClassicDFUUpdate();
            return ClearSubscriptions();
        }

        public DeviceServiceOperationResult SubscribeEvents(
            AttachedDeviceCallback Attached, 
            DetachedDeviceCallback Detached, 
            DevicePropertiesUpdatedCallback DevicePropertiesUpdated, 
            DeviceBatteryLevelCallback DeviceBatteryLevelChanged)
        {
            try
            {
                // Each handler is attached only when its event has no subscriber yet. A second
                // call therefore leaves the first caller's handlers in place, and
                // ClearSubscriptions must run before new ones can be attached. Null arguments are
                // ignored.
                if (DeviceAttachedStringEvent == null && Attached != null)
                {
                    DeviceAttachedStringEvent += Attached;
                }
                if (DeviceDetachedStringEvent == null && Detached != null)
                {
                    DeviceDetachedStringEvent += Detached;
                }
                if (DevicePropertiesUpdatedEvent == null && DevicePropertiesUpdated != null)
                {
                    DevicePropertiesUpdatedEvent += DevicePropertiesUpdated;
                }
                if (DeviceBatteryLevelChangedEvent == null && DeviceBatteryLevelChanged != null)
                {
                    DeviceBatteryLevelChangedEvent += DeviceBatteryLevelChanged;
                }

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error("Exception caught during event subscriptions.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult SubscribeBaseEvents(
            Action<Device> Attached,
            Action<Device> Detached)
        {
            try
            {
                // These events are multicast: each call adds another handler, and passing the same
                // delegate twice makes it run twice.
                if (Attached != null)
                {
                    DeviceAttachedEvent += Attached;
                }
                if (Detached != null)
                {
                    DeviceDetachedEvent += Detached;
                }

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error("Exception caught during base event subscriptions.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult UnsubscribeBaseEvents(
            Action<Device> Attached,
            Action<Device> Detached)
        {
            try
            {
                if (Attached != null)
                {
                    // Removing a delegate takes off one instance. A handler that was added twice
                    // needs two calls to be fully removed.
                    DeviceAttachedEvent -= Attached;
                }
                if (Detached != null)
                {
                    DeviceDetachedEvent -= Detached;
                }

                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error("Exception caught during base event unsubscriptions.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public DeviceServiceOperationResult ClearSubscriptions()
        {
            try
            {
                // DeviceBatteryLevelChangedEvent is reset here too, so SubscribeEvents can attach
                // a new battery handler.
                DeviceBatteryLevelChangedEvent = null;
                // Only the four string-style events are reset. Handlers added through
                // SubscribeBaseEvents stay attached.
                DeviceAttachedStringEvent = null;
                DeviceDetachedStringEvent = null;
                DevicePropertiesUpdatedEvent = null;
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error("Exception caught when clearing event subscriptions.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return DeviceServiceOperationResult.UnknownError;
            }
        }

        public GeneralOperationResult CancelAsyncCallback(ulong context)
        {
            try
            {
                // The lock keeps this cancel-and-remove pass from overlapping other code that uses
                // _CancellationTokens under _CancellationLock. Several entries can share one
                // context; all of them are cancelled and removed. An unknown context changes
                // nothing and still returns Success.
                lock (_CancellationLock)
                {
                    _CancellationTokens.ForEach(t =>
                    {
                        if (t.Key == context)
                        {
                            t.Value.Cancel();
                            // Each source is disposed right after Cancel, and the RemoveAll below
                            // drops it from the list so a disposed source is not found again.
                            t.Value.Dispose();
                        }
                    });
                    _CancellationTokens.RemoveAll(t => t.Key == context);
                }
                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error("Exception caught while cancelling async callback.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                return GeneralOperationResult.UnknownError;
            }
        }

        private void DeviceAttachedHandler(Device device)
        {
            if (IsConfigurationInProgressCheck())
            {
                // The configuration's device type is taken from the first device in its metadata.
                // A device of the same Product ID appearing mid-configuration requests an abort.
                var productId = WriteConfigurationMetaData.Devices.FirstOrDefault()?.DeviceProperties?.ProductId;

                // Compare Product ID values to be sure that it is the same device type
                if (device.DeviceProperties.ProductId == productId)
                {
                    RenriVel.LogWriter.Info($"Device with Product ID {device.DeviceProperties.ProductId} has been "
                                           + "connected during same type devices configuration. Trying to cancel "
                                           + "the configuration.");
                    WriteConfigurationMetaData.RequestAbort();
                }
                else
                {
                    RenriVel.LogWriter.Info($"Found no devices with Product ID {device.DeviceProperties.ProductId} " +
                                              "pending for a configuration");
                }
            }

            // A device of the type being upgraded showing up mid-upgrade cancels the upgrade
            // through CancelFWUpgrade.
            if (IsUpgradeInProgressCheck())
            {
                // Compare Product ID values to be sure that it is the same device type
                if (device.DeviceProperties.ProductId == UpgradingProductId)
                {
                    RenriVel.LogWriter.Info($"Device with Product ID {device.DeviceProperties.ProductId} has been "
                                           + "connected during same type devices upgrade. Trying to cancel the upgrade.");
                    CancelFWUpgrade();
                }
            }

            // Subscribers get the device as serialized text whether or not a configuration or
            // upgrade was cancelled above.
            DeviceAttachedStringEvent?.Invoke(ELLEVIOUtils.SerializationHelper.SerializeObject(device));
        }

        /// <summary>
        /// Mirrors DeviceAttachedHandler: losing a device whose Product ID matches a running
        /// configuration or upgrade aborts or cancels it, and then string subscribers are notified.
        /// </summary>
        private void DeviceDetachedHandler(Device device)
        {
            if (IsConfigurationInProgressCheck())
            {
                var productId = WriteConfigurationMetaData.Devices.FirstOrDefault()?.DeviceProperties?.ProductId;

                // Compare Product ID values to be sure that it is the same device type
                if (device.DeviceProperties.ProductId == productId)
                {
                    RenriVel.LogWriter.Info($"Device with Product ID {device.DeviceProperties.ProductId} has been "
                                           + "connected during same type devices configuration. Trying to cancel "
                                           + "the configuration.");
                    WriteConfigurationMetaData.RequestAbort();
                }
                else
                {
                    RenriVel.LogWriter.Info($"Found no devices with Product ID {device.DeviceProperties.ProductId} " +
                                              "pending for a configuration");
                }
            }

            if (IsUpgradeInProgressCheck())
            {
                // Compare Product ID values to be sure that it is the same device type
                if (device.DeviceProperties.ProductId == UpgradingProductId)
                {
                    RenriVel.LogWriter.Info($"Device with Product ID {device.DeviceProperties.ProductId} has been "
                                           + "disconnected during same type devices upgrade. Trying to cancel the upgrade.");
                    CancelFWUpgrade();
                }
            }

            DeviceDetachedStringEvent?.Invoke(ELLEVIOUtils.SerializationHelper.SerializeObject(device));
        }

        public static void SubscribeErrorMessageEvents(DeferredErrors.DeferredErrorHandler failureDelegate)
        {
            // Static, so handlers can subscribe to deferred errors without an instance of this
            // service.
            DeferredErrors.DeferredErrorNotifier.SubscribeErrorHandler(failureDelegate);
        }

        /// <summary>
        /// Both firmware files are loaded once and the same content objects are shared by every
        /// target device.
        /// </summary>
        private void StartClassicDFUUpgrade(List<DiscoverableDevice> devicesWithTheSelectedProductId,
                                            UpdateStatusCallback statusCallBack,
                                            UpdateDeviceCallback finishCallback,
                                            ulong context,
                                            string firmwareFilePath,
                                            string efFirmwareFilePath,
                                            EFUpdateSettings efUpdateSettings)
        {
            var dfuFileData = GetFirmwareContent(firmwareFilePath);
            var dfuEFFileData = GetFirmwareContent(efFirmwareFilePath);

            // Each device gets its data, callbacks and context before any update starts, so
            // whichever device runs later already has what it needs.
            foreach (DiscoverableDevice device in devicesWithTheSelectedProductId)
            {
                device.device.CurrentState = GlobalState.WaitingForUpdate;
                device.device.DFUFileData = dfuFileData;
                device.device.EF_DFUFileData = dfuEFFileData;
                device.device.EF_UpdateSettings = efUpdateSettings;
                device.device.SubscribeUpdateStatusCallbackEvent(statusCallBack);
                device.device.SubscribeFinishCallbackEvent(finishCallback);
                device.device.contextId = context;
            }

            // The first waiting device is searched for in DetectedDevices, not in the list passed
            // in. Only that one device is started here; the rest stay in WaitingForUpdate, the
            // state that cancelClassicDFUUpdate resets to Idle.
            var firstWaitingForUpdateDevice = DetectedDevices.FirstOrDefault(x => x.device.CurrentState == GlobalState.WaitingForUpdate);
            if (firstWaitingForUpdateDevice != null)
            {
                ClassicDFUUpgradeNext(firstWaitingForUpdateDevice);
            }
        }

        private void ClassicDFUUpgradeNext(DiscoverableDevice device)
        {
            // Runs on a background task, so the call returns before the device has switched modes
            // or started reconfiguring.
            Task.Factory.StartNew(() =>
            {
                if (device != null && device.device != null)
                {
                    device.device.CurrentState = GlobalState.ResetUpdate;

                    // A device already in a PS key DFU mode goes straight to reconfiguring with
                    // the shared DFU data. UpdateStatus is attached first so progress from the
                    // start is reported.
                    if (device.device.DeviceProperties.Mode == ModeType.PSKeyClassicDFU ||
                        device.device.DeviceProperties.Mode == ModeType.PSKeyClassicDFUBypassAlt)
                    {
                        device.device.UpdateStatus += UpdateStatus;
                        device.device.StartReconfiguring(device.device.DFUFileData, null);
                        device.device.CurrentState = GlobalState.Reconfiguring;
                    }
                    else
                    {
                        // Otherwise the device is asked to switch to classic DFU. Reconfiguring
                        // starts here only when the switch returns false and the device's mode is
                        // a PS key DFU mode. When the switch returns true, the device is left in
                        // ResetUpdate by this method.
                        if (!device.device.SwitchToClassicDFU())
                        {
                            if (device.device.DeviceProperties.Mode == ModeType.PSKeyClassicDFU ||
                              device.device.DeviceProperties.Mode == ModeType.PSKeyClassicDFUBypassAlt)
                            {
                                device.device.UpdateStatus += UpdateStatus;
                                device.device.StartReconfiguring(device.device.DFUFileData, null);
                                device.device.CurrentState = GlobalState.Reconfiguring;
                            }
                        }
                    }
                }
            });
        }

        private void StartHIDDFUUpgrade(List<DiscoverableDevice> devicesWithTheSelectedProductId,
                                        string firmwareFilePath,
                                        UpdateStatusCallback statusCallBack,
                                        UpdateDeviceCallback finishCallback,
                                        CancellationTokenSource tokenSource,
                                        ulong context)
        {
            // The new update object replaces any previous one held in HID_DFU_Update. It receives
            // the token source, which is how cancellation reaches this path.
            HID_DFU_Update = new ELLEVIOHidDfuLibrary.HIDDFUUpdate(firmwareFilePath, statusCallBack, finishCallback, tokenSource, context);
            HID_DFU_Update.StartUpdateHIDDfu(devicesWithTheSelectedProductId);
        }

        private void StartAirohaHidUpgrade(List<DiscoverableDevice> devicesWithTheSelectedProductId, 
                                           string firmwareFilePath, 
                                           UpdateStatusCallback statusCallBack, 
                                           UpdateDeviceCallback finishCallback, 
                                           CancellationTokenSource tokenSource, 
                                           ulong context)
        {
            // As with the HID path, the previous AirohaHidUpdate is replaced. Cancellation reaches
            // it only through the token source passed in here.
            AirohaHidUpdate = new ELLEVIOAirohaHidLibrary.AirohaHidUpdate(firmwareFilePath, statusCallBack, finishCallback, tokenSource, context);
            AirohaHidUpdate.StartUpdate(devicesWithTheSelectedProductId);
        }
    }
}
