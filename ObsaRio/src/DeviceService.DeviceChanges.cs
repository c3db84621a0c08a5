/*
 * Handles every USB arrival and removal reported to the headset service, all inside one lock.
 * OnDeviceChanged first stamps the incoming properties with a mode and a product name, taken from
 * the device-model catalogue when the database is available and from a configured
 * product-ID-to-name list otherwise. It then looks for a known DetectedDevices entry, by location,
 * container ID or path on arrival and by path otherwise. GetEventType turns the event and the
 * match index into Connect, Reboot, Disconnect, ForceDisconnect or None. On a reconnect, the
 * device's CurrentState chooses the next step, so update and configuration flows move forward one
 * step each time a reset brings the device back, with each step setting the next state before
 * resetting it again. Results go out through the attach, detach, data-changed and
 * properties-updated events, per-device callbacks and the write-configuration task source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VelreRia;
using CommonUpdateState = Updater.Common.Enums.Sdk;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using RenriVel;
using ObsaRio.ELLEVIODeviceStatistics;
using ELLEVIOUtils;
using Version = ELLEVIOUtils.Version;

namespace ObsaRio
{
    partial class DeviceService : Form, IDeviceService
    {
        /// <summary>
        /// Entry point for device change notifications. Catalogue stamping, list lookup and state
        /// handling all run under _AddRemoveDeviceLock, and any exception is logged by the outer
        /// catch instead of reaching the caller.
        /// </summary>
        public void OnDeviceChanged(RaiseEvent eventType, USBClass.DeviceProperties deviceProperty)
        {
            try
            {
                // The lock is held for the whole handler, so a second event waits until this one
                // finishes. That wait includes up to 3.5 seconds of sleeps in the disconnect
                // branch and any configuration read or write started from the Reboot branch.
                lock (_AddRemoveDeviceLock)
                {
                    LogWriter.Trace("Entering..");
                    // A null notification is only logged. Nothing is added, removed or raised.
                    if (deviceProperty == null)
                    {
                        LogWriter.Debug("deviceProperty is null, show DetectFailed and return");
                        LogWriter.Trace("Exiting.");
                        return;
                    }
                    // Stamps deviceProperty in place before matching. The mode tested by the HID
                    // lookup below and the name given to a new Device both come from here.
                    if (_DatabaseAvailable)
                    {
                        foreach (var deviceModel in _DeviceModelCatalog)
                        {
                            // The break only leaves this inner loop, so every model is still
                            // scanned. If several models hold a configuration with this vendor and
                            // product ID, the last one scanned sets Mode and ProductName.
                            foreach (var coreConf in deviceModel.CoreConfigurations)
                            {
                                if (coreConf.VendorId == deviceProperty.VendorId && coreConf.ProductId == deviceProperty.ProductId && deviceProperty.ProductId != 65535) // 65535: Invalid ProductIds work around
                                {
                                    LogWriter.Trace($"OnDeviceChanged - setting devProp for PID={deviceProperty.ProductId} [{deviceProperty.DevicePath}]");
                                    LogWriter.Trace($"OnDeviceChanged - PrevMode={deviceProperty.Mode}, newMode={coreConf.Mode}");
                                    // PreviousMode keeps the mode held before the catalogue mode
                                    // for this ID pair overwrites it.
                                    deviceProperty.PreviousMode = deviceProperty.Mode;
                                    deviceProperty.Mode = coreConf.Mode;
                                    deviceProperty.ProductName = deviceModel.ReleasedName;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Without the database, ElbeTecProductNames is read as comma-separated
                        // key:name pairs keyed by the decimal product ID. For example,
                        // "4660:Alpha,4661:Beta" names a device with ProductId 4661 Beta. Mode is
                        // not changed on this path. A repeated key makes ToDictionary throw, which
                        // reaches the outer catch and drops the whole event. An entry without a
                        // colon becomes both its own key and its own value.
                        var bluetoothDevices = _Configuration.ElbeTecProductNames.Split(',')
                            .ToDictionary(k => k.Split(':').First(), v => v.Split(':').Last());

                        if (bluetoothDevices.ContainsKey(deviceProperty.ProductId.ToString()))
                        {
                            deviceProperty.ProductName = bluetoothDevices[deviceProperty.ProductId.ToString()];
                        }
                    }

                    LogWriter.Debug("--------------------------------------------------------------------------------");
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): eventType = " + eventType.ToString());
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): device.Location = " + deviceProperty.DeviceLocation);
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): device.Path = " + deviceProperty.DevicePath);
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): device.ContainerID = " + deviceProperty.ContainerID);
                    LogWriter.Debug("--------------------------------------------------------------------------------");

                    // When no DetectedDevices entry matches, index stays -1 and searchDevice stays
                    // null. The index is passed to GetEventType and is reused by the disconnect
                    // branch.
                    int index = -1;
                    DiscoverableDevice searchDevice = null;
                    if (eventType == RaiseEvent.Connect)
                    {
                        if (deviceProperty?.DeviceLocation != null)
                        {
                            // Locations are compared ignoring case. Entries whose stored
                            // properties or location are null are skipped rather than compared.
                            searchDevice = DetectedDevices.FirstOrDefault(x => x.device.DeviceProperties?.DeviceLocation != null && string.Compare(x.device.DeviceProperties.DeviceLocation, deviceProperty.DeviceLocation, true) == 0);
                            // IndexOf on a null search result gives -1, so a failed search keeps
                            // the no-match value.
                            index = DetectedDevices.IndexOf(searchDevice);
                            if (index != -1)
                            {
                                LogWriter.Trace("OnDeviceChanged - found matching device by location " + deviceProperty.DeviceLocation);
                            }
                        }
                        
                        // This search runs only when the location search found nothing and the
                        // stamped mode is one of the two HID DFU modes. It tries the container ID
                        // first and the device path second.
                        if (index == -1 && (deviceProperty.Mode == ModeType.USB_DFU_HID_HID || deviceProperty.Mode == ModeType.USB_DFU_HID_SPP)) // try to find by containerId or Path for HID devices
                        {
                            // Container IDs are compared as strings, ignoring case. Stored empty
                            // GUIDs are skipped, so an unset container ID never matches.
                            searchDevice = DetectedDevices.FirstOrDefault(x => x.device.DeviceProperties?.ContainerID != null && x.device.DeviceProperties.ContainerID != Guid.Empty.ToString("B") && string.Compare(x.device.DeviceProperties.ContainerID.ToString(), deviceProperty.ContainerID.ToString(), true) == 0);
                            index = DetectedDevices.IndexOf(searchDevice);
                            if (index != -1)
                            {
                                LogWriter.Trace("OnDeviceChanged - found matching HID device by ContainerID " + deviceProperty.ContainerID);
                            }
                            else
                            {
                                searchDevice = DetectedDevices.FirstOrDefault(x => x.device.DeviceProperties?.DevicePath != null && (x.device.DeviceProperties.DevicePath).ToLower() == (deviceProperty.DevicePath).ToLower());
                                index = DetectedDevices.IndexOf(searchDevice);
                                if (index != -1)
                                {
                                    LogWriter.Trace("OnDeviceChanged - found matching HID device by DevicePath " + deviceProperty.DevicePath);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Events other than arrival match only by device path, lowercased on both
                        // sides. Location and container ID are not used here.
                        if (deviceProperty?.DevicePath != null)
                        {
                            searchDevice = DetectedDevices.FirstOrDefault(x => x.device.DeviceProperties?.DevicePath != null && (x.device.DeviceProperties.DevicePath).ToLower() == (deviceProperty.DevicePath).ToLower());
                            index = DetectedDevices.IndexOf(searchDevice);
                            if (index != -1)
                            {
                                LogWriter.Trace("OnDeviceChanged - found matching device by device path " + deviceProperty.DevicePath);
                            }
                        }
                    }
                    LogWriter.Debug("index = " + index);
                    LogWriter.Debug("------- do for device.Location = " + deviceProperty.DeviceLocation);

                    // GetEventType maps the raw event, the stamped properties and the match index
                    // to one ReturnCode, and only that code picks the branch below.
                    ReturnCode returnCode = GetEventType(eventType, deviceProperty, index);
                    switch (returnCode)
                    {
                        case ReturnCode.Connect:
                            {
                                // A new entry gets the next free ID and the interface list
                                // enumerated for its container ID. Its model is the first
                                // catalogue model whose configuration matches the vendor ID, the
                                // product ID, and a DeviceVersion equal to either BL_Version or
                                // SplitedDeviceVersion. DeviceModel is null when nothing matches
                                // or when the catalogue is null.
                                Device dev = new Device()
                                {
                                    DeviceID = GetFreeDeviceID(),
                                    Name = deviceProperty.ProductName,
                                    FriendlyName = deviceProperty.ProductName,
                                    IsDisconnectLastReceived = false,
                                    DeviceProperties = deviceProperty,
                                    interfaceList = ELLEVIOUsbViewManager.EnumerateDevicesByContainerID(deviceProperty.ContainerID),
                                    DeviceModel = _DeviceModelCatalog?.FirstOrDefault(x => x.CoreConfigurations.Any(conf => conf.ProductId == deviceProperty.ProductId && conf.VendorId == deviceProperty.VendorId && (conf.BL_Version == deviceProperty.DeviceVersion || conf.SplitedDeviceVersion == deviceProperty.DeviceVersion))),
                                };
                                // HID listening is started before the firmware, MAC and battery
                                // reads that follow.
                                dev.StartListeningForHidData();
                                
                                // A null version leaves FWVersion unset, and the statistics record
                                // below then receives that unset value.
                                Version fw = dev.GetCurrentFirmwareVersion();
                                if (fw != null)
                                {
                                    dev.FWVersion = fw.StringVersion;
                                }
                                dev.ReadMacAddress();
                                // The handler is attached before ReadBatteryLevelFromHid is
                                // called. Every battery report after that updates BatteryLevel and
                                // is forwarded as a battery level change under this
                                // device's ID.
                                dev.BatteryLevelDataReceived += (batteryLevel) =>
                                    {
                                        dev.BatteryLevel = batteryLevel;
                                        DeviceBatteryLevelChangedEvent?.Invoke(dev.DeviceID, dev.BatteryLevel);
                                    };
                                dev.ReadBatteryLevelFromHid();

                                // The device is added to DetectedDevices before
                                // DeviceAttachedEvent fires, so the list already holds it when
                                // listeners run.
                                DiscoverableDevice deviceToAdd = new DiscoverableDevice(dev);
                                DetectedDevices.Add(deviceToAdd);
                                DeviceAttachedEvent?.Invoke(dev);
                                LogWriter.Info($"Device {dev.Name} ID={dev.DeviceID} has been connected.");

                                // Statistics receive the vendor and product IDs along with
                                // whatever firmware version and MAC address the reads above
                                // produced.
                                DeviceStatisticsService.Instance.RecordConnectedDevice(dev.DeviceProperties.VendorId, dev.DeviceProperties.ProductId, dev.FWVersion, dev.MacAddress);

                                break;
                            }
                        case ReturnCode.Reboot:
                            {
                                LogWriter.Info($"Device {searchDevice?.device?.Name} ID={searchDevice?.device?.DeviceID} has been re-connected.");

                                // inner device reboot or DFU flow done
                                if (searchDevice.device.DeviceModel != null)
                                {
                                    // The mode is remapped from the device's own model, not from
                                    // the whole catalogue. Here the first matching configuration
                                    // wins, because this loop has no outer loop.
                                    var coreConfigurations = searchDevice.device.DeviceModel.CoreConfigurations;
                                    foreach (var coreConf in coreConfigurations)
                                    {
                                        if (coreConf.VendorId == deviceProperty.VendorId && coreConf.ProductId == deviceProperty.ProductId)
                                        {
                                            deviceProperty.PreviousMode = deviceProperty.Mode;
                                            deviceProperty.Mode = coreConf.Mode;
                                            break;
                                        }
                                    }
                                }

                                // reinitiate auto-reset timer if needed
                                if (deviceProperty.Mode.ToString().Contains("DFU"))
                                {
                                    // Any mode whose name contains DFU matches this test, which
                                    // covers USB_DFU and every USB_DFU_HID_* mode, so the timer
                                    // restarts on each reconnect in those modes.
                                    searchDevice.device.ResetSwitchToDfuDeviceResetTimer();
                                }

                                // Change detection compares the JSON forms of the stored and the
                                // new properties. Any field difference counts as a change and
                                // triggers a refresh, including the Mode and PreviousMode just
                                // set.
                                if (searchDevice.device.DeviceProperties == null ||
                                    JsonHelper.SerializeObject(searchDevice.device.DeviceProperties) != JsonHelper.SerializeObject(deviceProperty))
                                {
                                    searchDevice.device.DeviceProperties = deviceProperty;
                                    searchDevice.device.Name = deviceProperty.ProductName;
                                    searchDevice.device.FriendlyName = deviceProperty.ProductName;
                                    searchDevice.device.interfaceList =
                                        ELLEVIOUsbViewManager.EnumerateDevicesByContainerID(searchDevice.device.DeviceProperties.ContainerID);
                                    // An existing model is kept. The catalogue is searched only
                                    // when the device has no model yet.
                                    searchDevice.device.DeviceModel = searchDevice.device.DeviceModel ?? _DeviceModelCatalog?.FirstOrDefault(x => x.CoreConfigurations.Any(conf => conf.ProductId == deviceProperty.ProductId && conf.VendorId == deviceProperty.VendorId && (conf.BL_Version == deviceProperty.DeviceVersion || conf.SplitedDeviceVersion == deviceProperty.DeviceVersion)));
                                    
                                    searchDevice.device.StartListeningForHidData();

                                    // The reads done for a new device are repeated here, but the
                                    // battery handler is not attached a second time.
                                    Version fw = searchDevice.device.GetCurrentFirmwareVersion();
                                    if (fw != null)
                                    {
                                        searchDevice.device.FWVersion = fw.StringVersion;
                                    }

                                    searchDevice.device.ReadBatteryLevelFromHid();

                                    searchDevice.device.ReadMacAddress();

                                    // DevicePropertiesUpdatedEvent fires only when the serialized
                                    // properties differ.
                                    DevicePropertiesUpdatedEvent?.Invoke(searchDevice.device.DeviceID);
                                }
                                // Listening is started on every reconnect, whether or not the
                                // properties changed, before the state switch acts on the device.
                                searchDevice.device.StartListeningForHidData();                                
                                // Earlier steps set CurrentState before resetting the device, and
                                // it decides what this reconnect means. States not listed here do
                                // nothing further.
                                switch (searchDevice.device.CurrentState)
                                {
                                    case GlobalState.ResetUpdate:
                                        if (searchDevice != null)
                                        {
                                            // Only USB_DFU and USB_DFU_HID_BT start reconfiguring
                                            // with the stored DFUFileData. In any other mode the
                                            // device stays in ResetUpdate.
                                            if (searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU || searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU_HID_BT)
                                            {
                                                // This subscription is removed again in the
                                                // UpgradeCompleted branch once the update finishes.
                                                searchDevice.device.UpdateStatus += UpdateStatus;
                                                searchDevice.device.StartReconfiguring(searchDevice.device.DFUFileData);
                                                searchDevice.device.CurrentState = GlobalState.Reconfiguring;
                                            }
                                        }
                                        break;

                                    case GlobalState.Verifying:
                                        // device was disconnected while we are in "Verifying" state - treat it as a fail-safe and act accordingly (HID-DFU can handle it, BT-DFU will retry)
                                        if (IsDeviceDisconnected(searchDevice.device, deviceProperty))
                                        {
                                            // The action depends on the mode. The two classic
                                            // modes get the status call the UpgradeCompleted
                                            // branch uses for a lost device. HID-HID sends an
                                            // abort through HID_DFU_Update, and ANC aborts through
                                            // AirohaHidUpdate. If IsDeviceDisconnected returns
                                            // false, nothing is done.
                                            if (searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU || searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU_HID_BT)
                                            {
                                                searchDevice.device.CallUpdateStatus((int)GlobalState.DoneVerify, (int)EventUpdateType.ErrorType, 0, false);
                                            }
                                            else if (searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU_HID_HID)
                                            {
                                                HID_DFU_Update?.SendAbortState();
                                            }
                                            else if(searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU_HID_ANC)
                                            {
                                                AirohaHidUpdate?.AbortUpdate();
                                            }
                                        }
                                        break;

                                    case GlobalState.ApplyChanges:
                                        if (searchDevice != null && searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU_HID_ANC)
                                        {
                                            // For ANC devices, a reconnect during ApplyChanges is
                                            // reported as a completed download at 100 percent.
                                            AirohaHidUpdate?.UpdateStatus(searchDevice.device, CommonUpdateState.State.Downloading, EventUpdateType.CompletedType, 100);
                                        }
                                        break;

                                    case GlobalState.UpgradeCompleted:
                                        // Only the two classic DFU modes finish here. Other modes
                                        // reaching UpgradeCompleted are left as they are.
                                        if (searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU || searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU_HID_BT)
                                        {
                                            // Returning here leaves CurrentState at
                                            // UpgradeCompleted. It also skips the queued-device
                                            // step below, so no waiting device is started from
                                            // this event.
                                            if (IsDeviceDisconnected(searchDevice.device, deviceProperty))
                                            {
                                                searchDevice.device.CallUpdateStatus((int)GlobalState.DoneVerify, (int)EventUpdateType.ErrorType, 0, false); //for BT flow this triggers a retry

                                                return; //skip OperationSucceeded - the time will come if it gets re-attached again
                                            }

                                            searchDevice.device.CallUpdateStatus((int)GlobalState.DoneVerify, (int)EventUpdateType.CompletedType, 0, false);

                                            // The order matters here. The state becomes Idle and
                                            // the finish callback gets the serialized device
                                            // before the handlers and subscriptions are cleared,
                                            // so the callback sees the Idle state.
                                            searchDevice.device.CurrentState = GlobalState.Idle;
                                            searchDevice.device.CallFinishDeviceCallback(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.Success), SerializationHelper.SerializeObject(searchDevice.device), searchDevice.device.contextId);
                                            searchDevice.device.UpdateStatus -= UpdateStatus;
                                            searchDevice.device.ClearSubscriptionCallFinishDeviceCallback();
                                            searchDevice.device.ClearUpdateStatusDeviceCallbackSubscriptions();

                                            //queued processing
                                            DiscoverableDevice reconnectedDevice = DetectedDevices.FirstOrDefault(x => x.device.CurrentState == GlobalState.WaitingForUpdate);
                                            // Updates run one device at a time. When one finishes,
                                            // the first entry found in WaitingForUpdate is started
                                            // through ClassicDFUUpgradeNext.
                                            if (reconnectedDevice != null)
                                            {
                                                ClassicDFUUpgradeNext(reconnectedDevice);
                                            }
                                        }
                                        break;
                                    case GlobalState.Idle:
                                        // Names and model are refreshed from the incoming
                                        // properties. Unlike the Reboot refresh above, DeviceModel
                                        // is replaced here, and it becomes null when nothing in
                                        // the catalogue matches.
                                        searchDevice.device.FriendlyName = deviceProperty.ProductName;
                                        searchDevice.device.Name = deviceProperty.ProductName;
                                        searchDevice.device.DeviceModel = _DeviceModelCatalog?.FirstOrDefault(x => x.CoreConfigurations.Any(conf => conf.ProductId == deviceProperty.ProductId && conf.VendorId == deviceProperty.VendorId && (conf.BL_Version == deviceProperty.DeviceVersion || conf.SplitedDeviceVersion == deviceProperty.DeviceVersion)));
                                        // Repeats the arrival-time stamping of deviceProperty, but
                                        // without the 65535 product ID exclusion.
                                        if (_DatabaseAvailable)
                                        {
                                            foreach (var deviceModel in _DeviceModelCatalog)
                                            {
                                                foreach (var coreConf in deviceModel.CoreConfigurations)
                                                {
                                                    if (coreConf.VendorId == deviceProperty.VendorId && coreConf.ProductId == deviceProperty.ProductId)
                                                    {
                                                        deviceProperty.PreviousMode = deviceProperty.Mode;
                                                        deviceProperty.Mode = coreConf.Mode;
                                                        deviceProperty.ProductName = deviceModel.ReleasedName;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            var bluetoothDevices = _Configuration.ElbeTecProductNames.Split(',')
                                                .ToDictionary(k => k.Split(':').First(), v => v.Split(':').Last());

                                            if (bluetoothDevices.ContainsKey(deviceProperty.ProductId.ToString()))
                                            {
                                                deviceProperty.ProductName = bluetoothDevices[deviceProperty.ProductId.ToString()];
                                            }
                                        }

                                        break;

                                    case GlobalState.HidToDFUDeviceConfigurationReset:
                                        try
                                        {
                                            // The queue lookup and the configuration read both run
                                            // under _ReadConfigurationQueueLock. The result and
                                            // the text are only stored on the item here. Its
                                            // callback gets them later, when the device returns in
                                            // DeviceConfigurationReset.
                                            lock (_ReadConfigurationQueueLock)
                                            {
                                                LogWriter.Trace($"Trying to read configuration item from the read queue for device ID {searchDevice.device.DeviceID}");
                                                if (ReadConfigurationQueue.TryGetValue(searchDevice.device.DeviceID, out ReadConfigurationQueueItem qItem))
                                                {
                                                    searchDevice.device.CurrentState = GlobalState.LoadConfiguration;
                                                    qItem.Result = SdkOperationResultConverter.ToSdkOperationResult(ReadHeadsetConfiguration(searchDevice.device, out string configuration));
                                                    qItem.Configuration = configuration;
                                                }
                                                else
                                                {
                                                    LogWriter.Trace($"No device read configuration item found for device ID {searchDevice.device.DeviceID}");
                                                }
                                            }

                                            // A device in the pending write list gets
                                            // ApplyHeadsetConfiguration. The result is kept for
                                            // the final summary and also sent to the per-device
                                            // callback. Once an abort is requested, the device
                                            // gets DeviceConfigurationInterrupted instead and
                                            // nothing is recorded.
                                            if (WriteConfigurationMetaData.Devices.Any(d => d.DeviceID == searchDevice.device.DeviceID))
                                            {
                                                if (!WriteConfigurationMetaData.IsAbortRequested())
                                                {
                                                    searchDevice.device.CurrentState = GlobalState.DeviceConfiguration;
                                                    var applyHeadsetConfigurationResult = ApplyHeadsetConfiguration(searchDevice.device, WriteConfigurationMetaData.Configuration);

                                                    WriteConfigurationMetaData.Results.Add(applyHeadsetConfigurationResult);
                                                    WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(applyHeadsetConfigurationResult), WriteConfigurationMetaData.Context);
                                                }
                                                else
                                                {
                                                    WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationInterrupted), WriteConfigurationMetaData.Context);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            LogWriter.Error("Exception caught while processing device configuration.");
                                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                                        }
                                        finally
                                        {
                                            // The finally block runs on success, failure and
                                            // exception alike. The device is reset into
                                            // DeviceConfigurationReset, and its next reconnect
                                            // delivers the read callback and advances the write
                                            // queue.
                                            searchDevice.device.CurrentState = GlobalState.DeviceConfigurationReset;
                                            searchDevice.device.ResetDevice();
                                        }
                                        break;

                                    case GlobalState.DeviceConfigurationRestoreDefaultReset:
                                        // Restore-to-default records Success for the device
                                        // without sending anything to it here, then removes it
                                        // from the list. Unlike the write path, this branch
                                        // completes WriteConfigurationTcs itself once the last
                                        // device is gone, and it never resets the device.
                                        if (WriteConfigurationMetaData.Devices.Any(d => d.DeviceID == searchDevice.device.DeviceID))
                                        {
                                            if (!WriteConfigurationMetaData.IsAbortRequested())
                                            {
                                                searchDevice.device.CurrentState = GlobalState.DeviceConfiguration;
                                                var resetHeadsetConfigurationResult = DeviceServiceOperationResult.Success;

                                                WriteConfigurationMetaData.Results.Add(resetHeadsetConfigurationResult);
                                                WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(resetHeadsetConfigurationResult), WriteConfigurationMetaData.Context);
                                            }
                                            else
                                            {
                                                WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationInterrupted), WriteConfigurationMetaData.Context);
                                            }

                                            WriteConfigurationMetaData.Devices.RemoveAll(d => d.DeviceID == searchDevice.device.DeviceID);
                                            if (!WriteConfigurationMetaData.Devices.Any())
                                            {
                                                LogWriter.Debug("Finished resetting configuration for all devices, make a callback...");
                                                var resetHeadsetConfigurationResult = DeviceServiceOperationResult.Success;
                                                // All failed gives DeviceConfigurationFailed, some
                                                // failed gives DeviceConfigurationPartialSuccess,
                                                // and otherwise the result is Success. All is true
                                                // on an empty list, so when every device was aborted
                                                // and nothing was recorded, the summary is
                                                // DeviceConfigurationFailed.
                                                if (WriteConfigurationMetaData.Results.All(r => r != DeviceServiceOperationResult.Success))
                                                {
                                                    LogWriter.Trace("ResetHeadsetConfiguration failed for all devices, return DeviceConfigurationFailed.");
                                                    resetHeadsetConfigurationResult = DeviceServiceOperationResult.DeviceConfigurationFailed;
                                                }
                                                else if (WriteConfigurationMetaData.Results.Any(r => r != DeviceServiceOperationResult.Success))
                                                {
                                                    LogWriter.Trace("ResetHeadsetConfiguration failed for some devices, return DeviceConfigurationPartialSuccess.");
                                                    resetHeadsetConfigurationResult = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                                }

                                                WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(resetHeadsetConfigurationResult);
                                            }
                                        }
                                        break;

                                    case GlobalState.LoadConfiguration:
                                        // A device returning while still in LoadConfiguration or
                                        // DeviceConfiguration did not finish that step. It is
                                        // moved to the matching reset state and reset, so its next
                                        // reconnect reaches the cleanup branch below.
                                        LogWriter.Warn($"Attached device {searchDevice.device.DeviceID} found in an unexpected {searchDevice.device.CurrentState} state while at DFU mode. Reset the device.");
                                        searchDevice.device.CurrentState = GlobalState.LoadConfigurationFailReset;
                                        searchDevice.device.ResetDevice();
                                        break;

                                    case GlobalState.DeviceConfiguration:
                                        LogWriter.Warn($"Attached device {searchDevice.device.DeviceID} found in an unexpected {searchDevice.device.CurrentState} state while at DFU mode. Reset the device.");
                                        searchDevice.device.CurrentState = GlobalState.DeviceConfigurationReset;
                                        searchDevice.device.ResetDevice();
                                        break;

                                    case GlobalState.DeviceConfigurationReset:
                                    case GlobalState.LoadConfigurationFailReset:
                                        {
                                            // Cleanup after a configuration reset. The device goes
                                            // back to Idle first, then any queued read is removed
                                            // and its callback gets the stored result,
                                            // configuration and context.
                                            searchDevice.device.CurrentState = GlobalState.Idle;

                                            lock (_ReadConfigurationQueueLock)
                                            {
                                                if (ReadConfigurationQueue.TryGetValue(searchDevice.device.DeviceID, out ReadConfigurationQueueItem qItem))
                                                {
                                                    LogWriter.Trace($"Trying to remove a read configuration item from the read queue for device ID {searchDevice.device.DeviceID}");
                                                    ReadConfigurationQueue.Remove(searchDevice.device.DeviceID);

                                                    qItem.Callback?.Invoke(qItem.Result, qItem.Configuration, qItem.Context);
                                                }
                                            }

                                            // An abort or a cancelled token completes
                                            // WriteConfigurationTcs at once, even while other
                                            // devices are still listed. Otherwise the next device
                                            // is started, or, once the list is empty, the results
                                            // are summarised. [Success, Success] gives Success,
                                            // [Success, DeviceConfigurationFailed] gives
                                            // DeviceConfigurationPartialSuccess, and two failures
                                            // give DeviceConfigurationFailed.
                                            if (WriteConfigurationMetaData.Devices.Any(d => d.DeviceID == searchDevice.device.DeviceID))
                                            {
                                                LogWriter.Trace($"Removing device ID {searchDevice.device.DeviceID} from the write configuration queue.");
                                                WriteConfigurationMetaData.Devices.RemoveAll(d => d.DeviceID == searchDevice.device.DeviceID);

                                                if (WriteConfigurationMetaData.IsAbortRequested())
                                                {
                                                    WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(DeviceServiceOperationResult.DeviceConfigurationInterrupted);
                                                }
                                                else if (WriteConfigurationMetaData.CancellationToken?.IsCancellationRequested == true) // only if not abort
                                                {
                                                    WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(DeviceServiceOperationResult.DeviceServiceOperationCancelled);
                                                }
                                                else
                                                {
                                                    if (WriteConfigurationMetaData.Devices.Any())
                                                    {
                                                        ClassicDFUStartConfigureNext();
                                                    }
                                                    else
                                                    {
                                                        LogWriter.Debug("Finished setting configuration for all devices, make a callback...");
                                                        var applyHeadsetConfigurationResult = DeviceServiceOperationResult.Success;
                                                        if (WriteConfigurationMetaData.Results.All(r => r != DeviceServiceOperationResult.Success))
                                                        {
                                                            LogWriter.Trace("SetHeadsetConfiguration failed for all devices, return DeviceConfigurationFailed.");
                                                            applyHeadsetConfigurationResult = DeviceServiceOperationResult.DeviceConfigurationFailed;
                                                        }
                                                        else if (WriteConfigurationMetaData.Results.Any(r => r != DeviceServiceOperationResult.Success))
                                                        {
                                                            LogWriter.Trace("SetHeadsetConfiguration failed for some devices, return DeviceConfigurationPartialSuccess.");
                                                            applyHeadsetConfigurationResult = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                                        }

                                                        WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(applyHeadsetConfigurationResult);
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    case GlobalState.ResetReconfiguringExternalFlash:
                                        // The state is switched before
                                        // StartReconfiguringExternalFlash is called with the
                                        // stored EF_DFUFileData.
                                        searchDevice.device.CurrentState = GlobalState.ReconfiguringExternalFlash;
                                        searchDevice.device.StartReconfiguringExternalFlash(searchDevice.device.EF_DFUFileData);
                                        break;

                                    case GlobalState.ResetUpdateExternalFlash:
                                        LogWriter.Debug($"Starting ResetUpdateExternalFlash");
                                        // These initial values are replaced only when both EF PS
                                        // keys are configured. Without them, the partition block
                                        // is skipped and only the reset below runs.
                                        Int32 unitAddress = Int32.MinValue;
                                        string chipType = "0x50";

                                        LogWriter.Debug("Mode = " + searchDevice.device.DeviceProperties.Mode.ToString());
                                        // The name test accepts USB_DFU and every mode containing
                                        // USB_DFU, such as USB_DFU_HID_HID. Any other mode is
                                        // logged and left in its state.
                                        if (searchDevice.device.DeviceProperties.Mode.ToString().Contains("USB_DFU"))
                                        {
                                            if (searchDevice.device.IsEFPsKeyConfigured() && searchDevice.device.IsEFVersionPsKeyConfigured())
                                            {
                                                #region Handle EF
                                                unitAddress = searchDevice.device.EF_UpdateSettings.EFPSKey;
                                                LogWriter.Debug($"Custom EFPSKey = {searchDevice.device.EF_UpdateSettings.EFPSKey}");
                                                chipType = searchDevice.device.EF_UpdateSettings.EFChipType;
                                                LogWriter.Debug("Custom EFChipType = " + searchDevice.device.EF_UpdateSettings.EFChipType);
                                                // The EF version key, the version and the word shift
                                                // are only logged. Nothing below uses them.
                                                UInt16 pskeyEfVersion = (UInt16)searchDevice.device.EF_UpdateSettings.EFVersionPSKey;
                                                LogWriter.Debug($"Custom PSKeyEFVersion = {searchDevice.device.EF_UpdateSettings.EFVersionPSKey}");
                                                UInt16 efVersion = searchDevice.device.EF_UpdateSettings.EFVersion;
                                                LogWriter.Debug($"Custom EFVersion = {searchDevice.device.EF_UpdateSettings.EFVersion}");
                                                int wordShift = searchDevice.device.EF_UpdateSettings.WordShift;
                                                LogWriter.Debug($"Custom wordShift = {searchDevice.device.EF_UpdateSettings.WordShift}");

                                                try
                                                {
                                                    // chipType is read as a two-character prefix
                                                    // followed by hex digits. For "0x3F", Substring(2)
                                                    // is "3F" and lastPartition becomes 63. A shorter
                                                    // string, non-hex digits or a value above FF throws,
                                                    // and the catch below handles it.
                                                    byte lastPartition = Byte.Parse(chipType.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                                    // If the partition read from the device equals the
                                                    // EFLastPartition stored earlier, the external flash
                                                    // counts as not loaded and the write is skipped. A
                                                    // null read value skips this check.
                                                    byte? oldLastPartition = searchDevice.device.GetLastPartition(unitAddress);
                                                    if (oldLastPartition != null && searchDevice.device.EFLastPartition == oldLastPartition)
                                                    {
                                                        LogWriter.Error(string.Format("EF Not Loaded, previous device EF last partition [{0}] didn't change", searchDevice.device.EFLastPartition));
                                                        throw new Exception("EF Not Loaded");
                                                    }
                                                    // EFLastPartition is cleared before the write is
                                                    // attempted, even when that write then fails.
                                                    searchDevice.device.EFLastPartition = null;
                                                    LogWriter.Debug("Starting SetLastPartition");
                                                    if (!searchDevice.device.SetLastPartition(unitAddress, lastPartition))
                                                    {
                                                        LogWriter.Error("Failed to write last partition");
                                                        throw new Exception("EF LastPartition write failed");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // Both the unchanged-partition case and a failed
                                                    // write end here with the (6, 3, 0, false) status
                                                    // call. The reset below still runs afterwards.
                                                    searchDevice.device.CallUpdateStatus(6, 3, 0, false);
                                                    LogWriter.Error(LogWriter.GetExceptionString(ex));
                                                }
                                                #endregion
                                            }

                                            // The reset runs whether or not the EF step succeeded.
                                            // Only a successful reset moves the state to
                                            // UpgradeCompleted, which routes the next reconnect
                                            // through that branch. A failed reset leaves
                                            // ResetUpdateExternalFlash in place.
                                            if (searchDevice.device.ResetDevice())
                                            {
                                                LogWriter.Debug("Reset successful, return");
                                                LogWriter.Trace("Exiting.");
                                                searchDevice.device.CurrentState = GlobalState.UpgradeCompleted;
                                            }
                                        }
                                        else
                                        {
                                            LogWriter.Error($"Wrong device mode [{searchDevice.device.DeviceProperties.Mode}], expected [USB_DFU]");
                                        }
                                        break;
                                }
                            }
                            break;

                        case ReturnCode.Disconnect:
                        case ReturnCode.ForceDisconnect:
                            LogWriter.Info($"Device {searchDevice?.device?.Name} ID={searchDevice?.device?.DeviceID} has been disconnected.");
                            // A plain Disconnect is double-checked first. After 1.5 seconds, the
                            // stored location is probed up to four times, 500 ms apart, and the
                            // first probe that finds nothing continues to removal. If all four
                            // still find the device, the wait totals 1.5 + 4 × 0.5 = 3.5 seconds
                            // and the method returns without removing the entry or raising an
                            // event. ForceDisconnect skips this check.
                            if (returnCode != ReturnCode.ForceDisconnect)
                            {
                                // the below is a workaround for all BT based flows that fight DFU's need to reset the device to close the USB CDC interface in some "soft" manner
                                Thread.Sleep(1500);
                                List<USBClass.DeviceProperties> usbDeviceProps = new List<USBClass.DeviceProperties> { };
                                for (int i = 0; i < 4; i++) // 4x500ms retry
                                {
                                    // The probe uses the stored location and model of the entry
                                    // found by the path lookup above, addressed through index.
                                    if (USBClass.GetUSBDevice(DetectedDevices[index].device.DeviceProperties.DeviceLocation, ref usbDeviceProps, false, DetectedDevices[index].device.DeviceModel, _DatabaseAvailable) == false)
                                    {
                                        break; // device got really disconnected - continue down below
                                    }
                                    Thread.Sleep(500);
                                    if (i == 3) // 3x500ms retried - do not report disconnected device
                                    {
                                        LogWriter.Debug("Device is still connected to the port, prevent disconnect event");
                                        return;
                                    }
                                }
                            }
                            // The entry is taken by index and removed before DeviceDetachedEvent
                            // fires, so DetectedDevices no longer holds it when listeners run.
                            searchDevice = DetectedDevices[index];
                            DetectedDevices.RemoveAt(index);
                            if (searchDevice != null && searchDevice.device != null)
                            {
                                DeviceDetachedEvent?.Invoke(searchDevice.device);
                            }
                            break;
                        case ReturnCode.None:
                            // None leaves the list and every device untouched.
                            LogWriter.Warn("None, do nothing");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception from the lookup, a branch or a callback ends handling of this
                // event here. It is logged, the lock has already been released, and nothing is
                // rethrown to the notifier.
                LogWriter.Error("Exception caught while processing device changed event.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
        }
    }
}
