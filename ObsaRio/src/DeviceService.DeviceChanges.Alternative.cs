/*
 * Handles USB arrival and removal notifications for the device service. Each notification gets a
 * mode and product name, is matched against the DetectedDevices list, and is classified by
 * GetEventType into a new tracked Device, an update of a re-attached one, or a removal. For a
 * re-attached device, its CurrentState drives a state machine that carries firmware updates,
 * external-flash updates and configuration reads and writes across the device resets they cause.
 * Read work is tracked in ReadConfigurationQueue, guarded by _ReadConfigurationQueueLock. Write
 * work is tracked in WriteConfigurationMetaData, whose task source gets the aggregate result once
 * its device list empties. The whole handler runs under _AddRemoveDeviceLock, so notifications are
 * handled one at a time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using USBClass;
using VelreRia;
using RenriVel;
using ELLEVIOUtils;
using ObsaRio.ELLEVIOInterfaces;
using ObsaRio.ELLEVIOEnums;

namespace ObsaRio
{
    partial class DeviceService : Form, IDeviceService
    {
        /// <summary>
        /// Entry point for one device change notification. It stops early on a null deviceProperty,
        /// fills in Mode and ProductName, finds the matching entry in DetectedDevices, and lets
        /// GetEventType pick the action from the event type, the properties and the found index.
        /// Every exception is caught and logged at the bottom, so a failure never reaches the
        /// caller. Any state changes made before the throw stay in place.
        /// </summary>
        public void OnDeviceChanged(RaiseEvent eventType, DeviceProperties deviceProperty)
        {
            try
            {
                // The lock covers the whole handler, including the Thread.Sleep calls in the
                // disconnect path and every event and callback invoked below. Another notification
                // waits until this one finishes, and callback code that needs this lock on another
                // thread blocks meanwhile.
                lock (_AddRemoveDeviceLock)
                {
                    LogWriter.Trace("Entering..");
                    // A null deviceProperty is only logged; nothing is added, removed or updated.
                    if (deviceProperty == null)
                    {
                        LogWriter.Debug("deviceProperty is null, show DetectFailed and return");
                        LogWriter.Trace("Exiting.");
                        return;
                    }

                    // With the device database available, Mode and the released product name come
                    // from the catalog. Otherwise only ProductName is set, from the configured
                    // name list, and Mode stays as delivered.
                    if (_DatabaseAvailable)
                    {
                        foreach (var deviceModel in _DeviceModelCatalog)
                        {
                            foreach (var coreConfiguration in deviceModel.CoreConfigurations)
                            {
                                // A catalog entry matches on both VendorId and ProductId. A
                                // ProductId of 0xffff never matches, so such a device keeps the
                                // Mode and ProductName it arrived with.
                                if (coreConfiguration.VendorId == deviceProperty.VendorId && coreConfiguration.ProductId == deviceProperty.ProductId && deviceProperty.ProductId != 0xffff)
                                {
                                    LogWriter.Trace(string.Format("OnDeviceChanged - setting devProp for PID={0} [{1}]", deviceProperty.ProductId, deviceProperty.DevicePath));
                                    LogWriter.Trace(string.Format("OnDeviceChanged - PrevMode={0}, newMode={1}", deviceProperty.Mode, coreConfiguration.Mode));
                                    deviceProperty.PreviousMode = deviceProperty.Mode;
                                    deviceProperty.Mode = coreConfiguration.Mode;
                                    deviceProperty.ProductName = deviceModel.ReleasedName;
                                    // The break leaves only the inner loop, so the outer loop goes
                                    // on through later models. A later model with the same
                                    // VendorId and ProductId would apply again and set
                                    // PreviousMode to the mode just written.
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // The name list holds comma-separated entries, each keyed by the text
                        // before its first colon and valued by the text after its last colon;
                        // "4660:Model A" maps "4660" to "Model A". The key is compared with
                        // ProductId.ToString(), which is decimal, so ProductId 0x1234 looks up
                        // "4660". A repeated key makes ToDictionary throw, and the outer catch
                        // then drops the whole notification.
                        var ms = _Configuration.ElbeTecProductNames.Split(',').ToDictionary(k => k.Split(':').First(), v => v.Split(':').Last());
                        if (ms.ContainsKey(deviceProperty.ProductId.ToString()))
                        {
                            deviceProperty.ProductName = ms[deviceProperty.ProductId.ToString()];
                        }
                    }

                    LogWriter.Debug("--------------------------------------------------------------------------------");
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): eventType = " + eventType);
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): device.Location = " + deviceProperty.DeviceLocation);
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): device.Path = " + deviceProperty.DevicePath);
                    LogWriter.Debug("------- DeviceManager OnDeviceChanged(): device.ContainerID = " + deviceProperty.ContainerID);
                    LogWriter.Debug("--------------------------------------------------------------------------------");

                    // If no tracked device matches, index stays -1 and searchDevice stays null.
                    // GetEventType receives this index, and the Reboot and Disconnect branches
                    // below use searchDevice and DetectedDevices[index] directly.
                    var index = -1;
                    DiscoverableDevice searchDevice = null;
                    // An arrival is matched by DeviceLocation and, for the two HID modes, also by
                    // ContainerID. Any other event type is matched by DevicePath.
                    if (eventType == RaiseEvent.DEVICE_ARRIVED)
                    {
                        if (deviceProperty?.DeviceLocation != null)
                        {
                            searchDevice = DetectedDevices.FirstOrDefault((x) => { return x.device.DeviceProperties?.DeviceLocation == deviceProperty.DeviceLocation; });
                            index = DetectedDevices.IndexOf(searchDevice);
                            if (index != -1)
                            {
                                LogWriter.Trace("OnDeviceChanged - found matching device by location " + deviceProperty.DeviceLocation);
                            }
                        }
                        // The HID fallback runs only when the location search found nothing and
                        // Mode is HID_DFU or HID_Single. Mode here may already have been replaced
                        // from the catalog above.
                        if (index == -1 && (deviceProperty.Mode == ModeType.HID_DFU || deviceProperty.Mode == ModeType.HID_Single))
                        {
                            // ContainerID is tried before location here. A tracked device whose
                            // DeviceProperties is null compares as null, so it matches when the
                            // incoming ContainerID is also null.
                            searchDevice = DetectedDevices.FirstOrDefault((x) => { return x.device.DeviceProperties?.ContainerID == deviceProperty.ContainerID; });
                            index = DetectedDevices.IndexOf(searchDevice);
                            if (index != -1)
                            {
                                LogWriter.Trace("OnDeviceChanged - found matching HID device by ContainerID " + deviceProperty.ContainerID);
                            }
                            else
                            {
                                // This repeats the location search. When DeviceLocation is null
                                // the first search was skipped, so it runs here and matches the
                                // first tracked device whose location is also null, or whose
                                // DeviceProperties is null.
                                searchDevice = DetectedDevices.FirstOrDefault((x) => { return x.device.DeviceProperties?.DeviceLocation == deviceProperty.DeviceLocation; });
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
                        // A null DevicePath skips the search and leaves index at -1.
                        if (deviceProperty?.DevicePath != null)
                        {
                            searchDevice = DetectedDevices.FirstOrDefault((x) => { return x.device.DeviceProperties?.DevicePath == deviceProperty.DevicePath; });
                            index = DetectedDevices.IndexOf(searchDevice);
                            if (index != -1)
                            {
                                LogWriter.Trace("OnDeviceChanged - found matching device by device path " + deviceProperty.DevicePath);
                            }
                        }
                    }

                    LogWriter.Debug("index = " + index);
                    LogWriter.Debug("------- do for device.Location = " + deviceProperty.DeviceLocation);

                    // The switch handles the Connect, Reboot, Disconnect, ForceDisconnect and None
                    // results of GetEventType. Any other value takes no action.
                    var eventTypeName = GetEventType(eventType, deviceProperty, index);
                    switch (eventTypeName)
                    {
                        case ReturnCode.Connect:
                            {
                                // A newly seen device gets a fresh ID from GetFreeDeviceID and the
                                // interfaces enumerated for its ContainerID. The incoming
                                // properties object itself becomes its DeviceProperties, so later
                                // writes to deviceProperty reach this device.
                                Device dev = new Device()
                                {
                                    DeviceID = GetFreeDeviceID(),
                                    Name = deviceProperty.ProductName,
                                    FriendlyName = deviceProperty.ProductName,
                                    IsDisconnectLastReceived = false,
                                    DeviceProperties = deviceProperty,
                                    interfaceList = ELLEVIOUsbViewManager.EnumerateDevicesByContainerID(deviceProperty.ContainerID)
                                };
                                // The model is the first catalog entry with any core configuration
                                // matching VendorId and ProductId; with a null catalog it is null.
                                // Unlike the mapping at the top of the handler, a ProductId of
                                // 0xffff can match here.
                                dev.DeviceModel = _DeviceModelCatalog?.FirstOrDefault((x) => { return x.CoreConfigurations.Any(c => (c.VendorId == deviceProperty.VendorId && c.ProductId == deviceProperty.ProductId)); });
                                dev.StartListeningForHidData();
                                var version = dev.GetCurrentFirmwareVersion();
                                if (version != null)
                                {
                                    dev.FWVersion = version.StringVersion;
                                }
                                // The handler only logs. It is attached before
                                // ReadBatteryLevelFromHid, so any BatteryLevelDataReceived raised
                                // from that call already has a subscriber. It reads
                                // dev.DeviceProperties when the level arrives, not when it was
                                // attached.
                                dev.BatteryLevelDataReceived += (batteryLevel) =>
                                {
                                    if (dev.DeviceProperties != null)
                                    {
                                        LogWriter.Debug(string.Format("BatteryLevelDataReceived, Mode = {0}, bat = {1} , Device = [{2}]", dev.DeviceProperties.Mode.ToString(), batteryLevel.ToString(), dev.DeviceProperties.DeviceLocation));
                                    }
                                    else
                                    {
                                        LogWriter.Debug(string.Format("BatteryLevelDataReceived, bat = {0}.", batteryLevel.ToString()));
                                    }
                                };
                                dev.ReadBatteryLevelFromHid();
                                DiscoverableDevice discoveredDevice = new DiscoverableDevice(dev);
                                // The device is added to DetectedDevices before
                                // DeviceAttachedEvent fires, so subscribers already find it in the
                                // list. Later notifications can then match it by location,
                                // container or path.
                                DetectedDevices.Add(discoveredDevice);
                                DeviceAttachedEvent?.Invoke(dev);
                                LogWriter.Info(string.Format("Device {0} ID={1} has been connected.", dev.Name, dev.DeviceID));
                                break;
                            }
                        // Reboot handles an event for a device already in DetectedDevices;
                        // searchDevice is the entry found above. The device's CurrentState, set by
                        // earlier steps that reset it, chooses what happens after the properties
                        // are refreshed.
                        case ReturnCode.Reboot:
                            LogWriter.Info(string.Format("Device {0} ID={1} has been re-connected.", searchDevice?.device?.Name, searchDevice?.device?.DeviceID));
                            // The mode is derived again, this time only from the device's stored
                            // model. A VendorId and ProductId pair missing from that model leaves
                            // Mode as it was set at the top.
                            if (searchDevice.device.DeviceModel != null)
                            {
                                foreach (var core in searchDevice.device.DeviceModel.CoreConfigurations)
                                {
                                    if (core.VendorId == deviceProperty.VendorId && core.ProductId == deviceProperty.ProductId)
                                    {
                                        deviceProperty.PreviousMode = deviceProperty.Mode;
                                        deviceProperty.Mode = core.Mode;
                                        break;
                                    }
                                }
                            }
                            // Every mode whose name contains "DFU" restarts the switch-to-DFU
                            // timer; that covers USB_DFU, USB_SPP_DFU and HID_DFU.
                            if (deviceProperty.Mode.ToString().Contains("DFU"))
                            {
                                searchDevice.device.ResetSwitchToDfuDeviceResetTimer();
                            }
                            // Properties are compared through their JSON serialization, so any
                            // differing serialized field, such as a new DevicePath or Mode, counts
                            // as a change. Only then are names, interfaces, firmware version,
                            // battery level and MAC address refreshed and
                            // DevicePropertiesUpdatedEvent raised. An existing DeviceModel is
                            // kept, and a catalog lookup runs only when it is null.
                            if (searchDevice.device.DeviceProperties == null || JsonHelper.SerializeObject(searchDevice.device.DeviceProperties) != JsonHelper.SerializeObject(deviceProperty))
                            {
                                searchDevice.device.DeviceProperties = deviceProperty;
                                searchDevice.device.Name = deviceProperty.ProductName;
                                searchDevice.device.FriendlyName = deviceProperty.ProductName;
                                searchDevice.device.interfaceList = ELLEVIOUsbViewManager.EnumerateDevicesByContainerID(searchDevice.device.DeviceProperties.ContainerID);
                                searchDevice.device.DeviceModel = searchDevice.device.DeviceModel ?? _DeviceModelCatalog?.FirstOrDefault((x) => { return x.CoreConfigurations.Any(c => (c.VendorId == deviceProperty.VendorId && c.ProductId == deviceProperty.ProductId)); });
                                searchDevice.device.StartListeningForHidData();
                                var version = searchDevice.device.GetCurrentFirmwareVersion();
                                if (version != null)
                                {
                                    searchDevice.device.FWVersion = version.StringVersion;
                                }
                                searchDevice.device.ReadBatteryLevelFromHid();
                                searchDevice.device.ReadMacAddress();
                                DevicePropertiesUpdatedEvent?.Invoke(searchDevice.device.DeviceID);
                            }
                            // Listening is started again whether or not the properties changed, so
                            // after a change it is called twice in a row.
                            searchDevice.device.StartListeningForHidData();
                            // CurrentState carries multi-step operations across device resets.
                            // Each case either finishes the step the reset was waiting for, or
                            // sets a new state and resets or reconfigures the device so the next
                            // Reboot lands in the following case. States without a case here are
                            // left unchanged.
                            switch (searchDevice.device.CurrentState)
                            {
                                // A pending firmware update continues only once the device is back
                                // in USB_DFU or USB_SPP_DFU; in any other mode the state stays
                                // ResetUpdate and the next re-attach tries again. UpdateStatus is
                                // subscribed before StartReconfiguring so that progress raised
                                // from it is forwarded. It is unsubscribed again in
                                // UpgradeCompleted.
                                case GlobalState.ResetUpdate:
                                    {
                                        if (searchDevice != null)
                                        {
                                            if (searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU || searchDevice.device.DeviceProperties.Mode == ModeType.USB_SPP_DFU)
                                            {
                                                searchDevice.device.UpdateStatus += UpdateStatus;
                                                searchDevice.device.StartReconfiguring(searchDevice.device.DFUFileData);
                                                searchDevice.device.CurrentState = GlobalState.Reconfiguring;
                                            }
                                        }
                                    }
                                    break;
                                // While verifying, a device that IsDeviceDisconnected reports as
                                // disconnected aborts its update through the path for its mode.
                                // The USB DFU modes report the status pair (5, 3), HID_DFU sends
                                // the HID DFU updater's abort, and the other HID mode checked here
                                // calls its own updater's abort.
                                case GlobalState.Verifying:
                                    {
                                        if (IsDeviceDisconnected(searchDevice.device, deviceProperty))
                                        {
                                            if (searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU || searchDevice.device.DeviceProperties.Mode == ModeType.USB_SPP_DFU)
                                            {
                                                searchDevice.device.CallUpdateStatus(5, 3);
                                            }
                                            else if (searchDevice.device.DeviceProperties.Mode == ModeType.HID_DFU)
                                            {
                                                HID_DFU_Update?.SendAbortState();
                                            }
                                            else if (searchDevice.device.DeviceProperties.Mode == ModeType.HID_Airoha)
                                            {
                                                AirohaHidUpdate?.AbortUpdate();
                                            }
                                        }
                                    }
                                    break;
                                // Re-attaching in ApplyChanges reports the download as completed
                                // at 100, only for the HID mode checked here. Other modes do
                                // nothing.
                                case GlobalState.ApplyChanges:
                                    {
                                        if (searchDevice != null && searchDevice.device.DeviceProperties.Mode == ModeType.HID_Airoha)
                                        {
                                            AirohaHidUpdate?.UpdateStatus(searchDevice.device, global::ELLEVIOEnums.CommonUpdateState.State.Downloading, EventUpdateType.CompletedType, 100);
                                        }
                                    }
                                    break;
                                // External-flash update after a reset, done only in USB_DFU mode.
                                // When the needed PS keys are configured it writes the last
                                // partition, then it resets the device and moves to
                                // UpgradeCompleted if the reset succeeds.
                                case GlobalState.ResetUpdateExternalFlash:
                                    {
                                        LogWriter.Debug(string.Format("Starting ResetUpdateExternalFlash"));
                                        // These defaults stay in place when either PS key check
                                        // below fails. In that case SetLastPartition is not called
                                        // and only the reset runs.
                                        int EFPSKey = int.MinValue;
                                        string EFChipType = "0x50";
                                        LogWriter.Debug("Mode = " + searchDevice.device.DeviceProperties.Mode.ToString());
                                        // The check is by enum name, so USB_DFU passes while
                                        // USB_SPP_DFU does not, because "USB_SPP_DFU" does not
                                        // contain "USB_DFU". That mode goes to the error log and
                                        // its state is left unchanged.
                                        if (searchDevice.device.DeviceProperties.Mode.ToString().Contains("USB_DFU"))
                                        {
                                            // Both PS key checks must pass before the custom
                                            // settings are read. The version PS key, version and
                                            // word shift read here are only logged.
                                            if (searchDevice.device.IsEFPsKeyConfigured() && searchDevice.device.IsEFVersionPsKeyConfigured())
                                            {
                                                EFPSKey = searchDevice.device.EF_UpdateSettings.EFPSKey;
                                                LogWriter.Debug(string.Format("Custom EFPSKey = {0}", searchDevice.device.EF_UpdateSettings.EFPSKey));
                                                EFChipType = searchDevice.device.EF_UpdateSettings.EFChipType;
                                                LogWriter.Debug("Custom EFChipType = " + searchDevice.device.EF_UpdateSettings.EFChipType);
                                                int PSKeyEFVersion = searchDevice.device.EF_UpdateSettings.EFVersionPSKey;
                                                LogWriter.Debug(string.Format("Custom PSKeyEFVersion = {0}", searchDevice.device.EF_UpdateSettings.EFVersionPSKey));
                                                int EFVersion = searchDevice.device.EF_UpdateSettings.EFVersion;
                                                LogWriter.Debug(string.Format("Custom EFVersion = {0}", searchDevice.device.EF_UpdateSettings.EFVersion));
                                                int wordShift = searchDevice.device.EF_UpdateSettings.WordShift;
                                                LogWriter.Debug(string.Format("Custom wordShift = {0}", searchDevice.device.EF_UpdateSettings.WordShift));
                                                try
                                                {
                                                    // The chip type string is parsed as hex after
                                                    // dropping its first two characters, so "0x1A" gives
                                                    // 26. A string shorter than two characters, or one
                                                    // with non-hex digits, throws, and the catch below
                                                    // turns that into status (6, 3).
                                                    byte efOperatingChipType = byte.Parse(EFChipType.Substring(2), System.Globalization.NumberStyles.HexNumber);
                                                    var previousEFLastPartition = searchDevice.device.GetLastPartition(EFPSKey);
                                                    // The last partition read from the device is
                                                    // compared with the value stored on the device
                                                    // object. GetValueOrDefault turns a stored null into
                                                    // 0, so with nothing stored a read of 0 counts as
                                                    // unchanged and the step fails with "EF Not Loaded".
                                                    // A null read skips the check.
                                                    if (previousEFLastPartition != null && searchDevice.device.EFLastPartition.GetValueOrDefault() == previousEFLastPartition.GetValueOrDefault())
                                                    {
                                                        LogWriter.Error(string.Format("EF Not Loaded, previous device EF last partition [{0}] didn't change", searchDevice.device.EFLastPartition.GetValueOrDefault()));
                                                        throw new Exception("EF Not Loaded");
                                                    }
                                                    // The stored value is cleared before the write, so
                                                    // if the write fails the next comparison starts from
                                                    // null.
                                                    searchDevice.device.EFLastPartition = null;
                                                    LogWriter.Debug("Starting SetLastPartition");
                                                    if (!searchDevice.device.SetLastPartition(EFPSKey, efOperatingChipType))
                                                    {
                                                        LogWriter.Error("Failed to write last partition");
                                                        throw new Exception("EF LastPartition write failed");
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A failure in this block reports status (6, 3) and
                                                    // is logged. Execution still goes on to the device
                                                    // reset below, so the state can still move to
                                                    // UpgradeCompleted.
                                                    searchDevice.device.CallUpdateStatus(6, 3);
                                                    LogWriter.Error(LogWriter.GetExceptionString(ex));
                                                }
                                            }
                                            // If the reset fails, the state stays
                                            // ResetUpdateExternalFlash.
                                            if (searchDevice.device.ResetDevice())
                                            {
                                                LogWriter.Debug("Reset successful, return");
                                                LogWriter.Trace("Exiting.");
                                                searchDevice.device.CurrentState = GlobalState.UpgradeCompleted;
                                            }
                                        }
                                        else
                                        {
                                            LogWriter.Error(string.Format("Wrong device mode [{0}], expected [USB_DFU]", searchDevice.device.DeviceProperties.Mode));
                                        }
                                    }
                                    break;
                                // Completion is handled only in USB_DFU and USB_SPP_DFU. In other
                                // modes the state stays UpgradeCompleted until a later re-attach
                                // in one of those modes.
                                case GlobalState.UpgradeCompleted:
                                    {
                                        if (searchDevice.device.DeviceProperties.Mode == ModeType.USB_DFU || searchDevice.device.DeviceProperties.Mode == ModeType.USB_SPP_DFU)
                                        {
                                            // A device reported as disconnected gets status (5, 3)
                                            // and the handler returns at once. The state stays
                                            // UpgradeCompleted, the subscriptions are kept, and
                                            // the next queued update is not started.
                                            if (IsDeviceDisconnected(searchDevice.device, deviceProperty))
                                            {
                                                searchDevice.device.CallUpdateStatus(5, 3);
                                                return;
                                            }
                                            // On success the order is: report (5, 2), go Idle,
                                            // deliver the finish callback with the serialized
                                            // device, then drop the UpdateStatus subscription and
                                            // clear the callback subscriptions. The finish
                                            // callback is therefore raised before its subscribers
                                            // are cleared.
                                            searchDevice.device.CallUpdateStatus(5, 2);
                                            searchDevice.device.CurrentState = GlobalState.Idle;
                                            searchDevice.device.CallFinishDeviceCallback(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.Success), SerializationHelper.SerializeObject(searchDevice.device), searchDevice.device.contextId);
                                            searchDevice.device.UpdateStatus -= UpdateStatus;
                                            searchDevice.device.ClearSubscriptionCallFinishDeviceCallback();
                                            searchDevice.device.ClearUpdateStatusDeviceCallbackSubscriptions();
                                            // Queued updates are devices in DetectedDevices whose
                                            // state is WaitingForUpdate. Only the first one in
                                            // list order is started here, once the current update
                                            // completes.
                                            var devicesInQueue = DetectedDevices.FirstOrDefault((x) => { return x.device.CurrentState == GlobalState.WaitingForUpdate; });
                                            if (devicesInQueue != null)
                                            {
                                                ClassicDFUUpgradeNext(devicesInQueue);
                                            }
                                        }
                                    }
                                    break;
                                // On a plain re-attach the names come from deviceProperty as
                                // mapped at the top of the handler. The model is looked up again
                                // and becomes null if the catalog has no match.
                                case GlobalState.Idle:
                                    {
                                        searchDevice.device.FriendlyName = deviceProperty.ProductName;
                                        searchDevice.device.Name = deviceProperty.ProductName;
                                        searchDevice.device.DeviceModel = _DeviceModelCatalog?.FirstOrDefault((x) => { return x.CoreConfigurations.Any(c => (c.VendorId == deviceProperty.VendorId && c.ProductId == deviceProperty.ProductId)); });
                                        // This mapping repeats the top of the handler without the
                                        // 0xffff exclusion, after Name and FriendlyName were
                                        // already copied. It writes only to deviceProperty, and
                                        // the device holds that object only if the comparison
                                        // above replaced its properties with it.
                                        if (_DatabaseAvailable)
                                        {
                                            foreach (var deviceModel in _DeviceModelCatalog)
                                            {
                                                foreach (var coreConfiguration in deviceModel.CoreConfigurations)
                                                {
                                                    if (coreConfiguration.VendorId == deviceProperty.VendorId && coreConfiguration.ProductId == deviceProperty.ProductId)
                                                    {
                                                        deviceProperty.PreviousMode = deviceProperty.Mode;
                                                        deviceProperty.Mode = coreConfiguration.Mode;
                                                        deviceProperty.ProductName = deviceModel.ReleasedName;
                                                        break;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            var ms = _Configuration.ElbeTecProductNames.Split(',').ToDictionary(k => k.Split(':').First(), v => v.Split(':').Last());
                                            if (ms.ContainsKey(deviceProperty.ProductId.ToString()))
                                            {
                                                deviceProperty.ProductName = ms[deviceProperty.ProductId.ToString()];
                                            }
                                        }
                                    }
                                    break;
                                // Configuration work reaches this state after the device was
                                // reset. A pending read is carried out here and its result stored
                                // in the queue item; its callback is delivered later, in the
                                // DeviceConfigurationReset case. A pending write is applied and
                                // reported per device. The finally block always sets
                                // DeviceConfigurationReset and resets the device, so even after an
                                // exception the next Reboot finishes the bookkeeping.
                                case GlobalState.HidToDFUDeviceConfigurationReset:
                                    try
                                    {
                                        // The queue lock is held for the whole configuration read,
                                        // so other code taking _ReadConfigurationQueueLock waits
                                        // until the read finishes.
                                        lock (_ReadConfigurationQueueLock)
                                        {
                                            LogWriter.Trace(string.Format("Trying to read configuration item from the read queue for device ID {0}", searchDevice.device.DeviceID));
                                            if (ReadConfigurationQueue.TryGetValue(searchDevice.device.DeviceID, out var queueItem))
                                            {
                                                searchDevice.device.CurrentState = GlobalState.LoadConfiguration;
                                                queueItem.Result = SdkOperationResultConverter.ToSdkOperationResult(ReadHeadsetConfiguration(searchDevice.device, out string configuration));
                                                queueItem.Configuration = configuration;
                                            }
                                            else
                                            {
                                                LogWriter.Trace(string.Format("No device read configuration item found for device ID {0}", searchDevice.device.DeviceID));
                                            }
                                        }
                                        // Membership in the write batch is by DeviceID; null
                                        // entries in Devices never match because of the
                                        // null-conditional.
                                        if (WriteConfigurationMetaData.Devices.Any(x => { return x?.DeviceID == searchDevice.device.DeviceID; }))
                                        {
                                            // When an abort was requested, the configuration is
                                            // not applied and no result is added to Results; only
                                            // the interrupted callback is sent.
                                            if (!WriteConfigurationMetaData.IsAbortRequested())
                                            {
                                                searchDevice.device.CurrentState = GlobalState.DeviceConfiguration;
                                                var result = ApplyHeadsetConfiguration(searchDevice.device, WriteConfigurationMetaData.Configuration);
                                                WriteConfigurationMetaData.Results.Add(result);
                                                WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(result), WriteConfigurationMetaData.Context);
                                            }
                                            else
                                            {
                                                WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationInterrupted), WriteConfigurationMetaData.Context);
                                            }
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        LogWriter.Error("Exception caught while processing device configuration.");
                                        LogWriter.Error(LogWriter.GetExceptionString(e));
                                    }
                                    finally
                                    {
                                        searchDevice.device.CurrentState = GlobalState.DeviceConfigurationReset;
                                        searchDevice.device.ResetDevice();
                                    }
                                    break;
                                // Restore-default after a reset counts each device in the batch as
                                // Success without applying anything here, then removes it. The
                                // device that empties the batch completes WriteConfigurationTcs
                                // with the aggregate result. The state is set to
                                // DeviceConfiguration and is not reset here.
                                case GlobalState.DeviceConfigurationRestoreDefaultReset:
                                    if (WriteConfigurationMetaData.Devices.Any(x => { return x?.DeviceID == searchDevice.device.DeviceID; }))
                                    {
                                        if (!WriteConfigurationMetaData.IsAbortRequested())
                                        {
                                            searchDevice.device.CurrentState = GlobalState.DeviceConfiguration;
                                            var result = DeviceServiceOperationResult.Success;
                                            WriteConfigurationMetaData.Results.Add(result);
                                            WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(result), WriteConfigurationMetaData.Context);
                                        }
                                        else
                                        {
                                            WriteConfigurationMetaData.DeviceCallback?.Invoke(searchDevice.device.DeviceID, SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationInterrupted), WriteConfigurationMetaData.Context);
                                        }
                                        // Removal happens whether or not an abort was requested,
                                        // so each device leaves the batch after one pass through
                                        // this case.
                                        WriteConfigurationMetaData.Devices.RemoveAll(x => { return x?.DeviceID == searchDevice.device.DeviceID; });
                                        if (WriteConfigurationMetaData.Devices.Any() == false)
                                        {
                                            LogWriter.Debug("Finished resetting configuration for all devices, make a callback...");
                                            DeviceServiceOperationResult result = DeviceServiceOperationResult.Success;
                                            // All results failing gives DeviceConfigurationFailed,
                                            // some failing gives
                                            // DeviceConfigurationPartialSuccess, and none failing
                                            // keeps Success; [Success, any other result] gives
                                            // PartialSuccess. An empty Results, as when every
                                            // device was aborted, satisfies All and also gives
                                            // DeviceConfigurationFailed.
                                            if (WriteConfigurationMetaData.Results.All(r => r != DeviceServiceOperationResult.Success))
                                            {
                                                LogWriter.Trace("ResetHeadsetConfiguration failed for all devices, return DeviceConfigurationFailed.");
                                                result = DeviceServiceOperationResult.DeviceConfigurationFailed;
                                            }
                                            else if (WriteConfigurationMetaData.Results.Any(r => r != DeviceServiceOperationResult.Success))
                                            {
                                                LogWriter.Trace("ResetHeadsetConfiguration failed for some devices, return DeviceConfigurationPartialSuccess.");
                                                result = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                            }
                                            WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(result);
                                        }
                                    }
                                    break;
                                // A device re-attached while still in LoadConfiguration moves to
                                // LoadConfigurationFailReset and is reset, so the next Reboot runs
                                // the shared cleanup case. A read item still in the queue is then
                                // delivered with whatever Result it holds.
                                case GlobalState.LoadConfiguration:
                                    LogWriter.Warn(string.Format("Attached device {0} found in an unexpected {1} state while at DFU mode. Reset the device.", searchDevice.device.DeviceID, searchDevice.device.CurrentState));
                                    searchDevice.device.CurrentState = GlobalState.LoadConfigurationFailReset;
                                    searchDevice.device.ResetDevice();
                                    break;
                                // In the same way, DeviceConfiguration moves to
                                // DeviceConfigurationReset and reaches the same cleanup case after
                                // the reset.
                                case GlobalState.DeviceConfiguration:
                                    LogWriter.Warn(string.Format("Attached device {0} found in an unexpected {1} state while at DFU mode. Reset the device.", searchDevice.device.DeviceID, searchDevice.device.CurrentState));
                                    searchDevice.device.CurrentState = GlobalState.DeviceConfigurationReset;
                                    searchDevice.device.ResetDevice();
                                    break;
                                // Cleanup after a configuration reset makes the device Idle and
                                // removes any pending read, invoking its callback with the stored
                                // result. The device then leaves the write batch, which either
                                // completes, ends as interrupted or cancelled, or goes on with the
                                // remaining devices.
                                case GlobalState.DeviceConfigurationReset:
                                case GlobalState.LoadConfigurationFailReset:
                                    {
                                        // Idle is set before any callback runs, so code called
                                        // from the callbacks sees the device as idle.
                                        searchDevice.device.CurrentState = GlobalState.Idle;
                                        // This read of ReadConfigurationQueue takes
                                        // _ReadConfigurationQueueLock, like the read in
                                        // HidToDFUDeviceConfigurationReset.
                                        lock (_ReadConfigurationQueueLock)
                                        {
                                            // The item is removed before its callback is invoked.
                                            // The callback runs while both this lock and
                                            // _AddRemoveDeviceLock are held.
                                            if (ReadConfigurationQueue.TryGetValue(searchDevice.device.DeviceID, out var queueItem))
                                            {
                                                LogWriter.Trace(string.Format("Trying to remove a read configuration item from the read queue for device ID {0}", searchDevice.device.DeviceID));
                                                ReadConfigurationQueue.Remove(searchDevice.device.DeviceID);
                                                queueItem.Callback?.Invoke(queueItem.Result, queueItem.Configuration, queueItem.Context);
                                            }
                                        }
                                        if (WriteConfigurationMetaData.Devices.Any(x => { return x?.DeviceID == searchDevice.device.DeviceID; }))
                                        {
                                            LogWriter.Trace(string.Format("Removing device ID {0} from the write configuration queue.", searchDevice.device.DeviceID));
                                            WriteConfigurationMetaData.Devices.RemoveAll(x => { return x?.DeviceID == searchDevice.device.DeviceID; });
                                            // Abort takes priority over cancellation: an aborted
                                            // batch completes as DeviceConfigurationInterrupted
                                            // even if devices remain. A null CancellationToken
                                            // counts as not cancelled, because the test is against
                                            // != true.
                                            if (WriteConfigurationMetaData.IsAbortRequested())
                                            {
                                                WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(DeviceServiceOperationResult.DeviceConfigurationInterrupted);
                                            }
                                            else if (WriteConfigurationMetaData.CancellationToken?.IsCancellationRequested != true)
                                            {
                                                // With devices left, ClassicDFUStartConfigureNext is
                                                // called and WriteConfigurationTcs stays pending.
                                                // Only the device that empties the batch completes
                                                // it, using the same aggregation as the
                                                // restore-default case.
                                                if (WriteConfigurationMetaData.Devices.Any())
                                                {
                                                    ClassicDFUStartConfigureNext();
                                                }
                                                else
                                                {
                                                    LogWriter.Debug("Finished setting configuration for all devices, make a callback...");
                                                    DeviceServiceOperationResult result = DeviceServiceOperationResult.Success;
                                                    if (WriteConfigurationMetaData.Results.All(r => r != DeviceServiceOperationResult.Success))
                                                    {
                                                        LogWriter.Trace("SetHeadsetConfiguration failed for all devices, return DeviceConfigurationFailed.");
                                                        result = DeviceServiceOperationResult.DeviceConfigurationFailed;
                                                    }
                                                    else if (WriteConfigurationMetaData.Results.Any(r => r != DeviceServiceOperationResult.Success))
                                                    {
                                                        LogWriter.Trace("SetHeadsetConfiguration failed for some devices, return DeviceConfigurationPartialSuccess.");
                                                        result = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                                    }
                                                    WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(result);
                                                }
                                            }
                                            else
                                            {
                                                WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(DeviceServiceOperationResult.DeviceServiceOperationCancelled);
                                            }
                                        }
                                    }
                                    break;
                                // The state is set before StartReconfiguringExternalFlash is
                                // called, so anything raised from that call already sees
                                // ReconfiguringExternalFlash.
                                case GlobalState.ResetReconfiguringExternalFlash:
                                    searchDevice.device.CurrentState = GlobalState.ReconfiguringExternalFlash;
                                    searchDevice.device.StartReconfiguringExternalFlash(searchDevice.device.EF_DFUFileData);
                                    break;
                            }
                            break;
                        // For a plain Disconnect the device is polled at its stored location
                        // before being dropped; ForceDisconnect skips polling and removes it at
                        // once. Both index DetectedDevices[index] directly, so an index of -1
                        // makes the access throw. The outer catch then logs it and nothing is
                        // removed.
                        case ReturnCode.Disconnect:
                        case ReturnCode.ForceDisconnect:
                            LogWriter.Info(string.Format("Device {0} ID={1} has been disconnected.", searchDevice?.device?.Name, searchDevice?.device?.DeviceID));
                            if (eventTypeName != ReturnCode.ForceDisconnect)
                            {
                                // The poll waits 1500 ms, then checks the location up to 4 times.
                                // The first check that finds no device ends the loop and the
                                // removal goes ahead. Each check that finds the device waits 500
                                // ms, and finding it on all 4 checks cancels the removal. Worst
                                // case: 1500 + 4 × 500 = 3500 ms, all spent holding
                                // _AddRemoveDeviceLock.
                                Thread.Sleep(1500);
                                var copyList = new List<DeviceProperties>();
                                for (int i = 0; i < 4; i++)
                                {
                                    if (USBClass.GetUSBDevice(DetectedDevices[index].device.DeviceProperties.DeviceLocation, ref copyList, false, DetectedDevices[index].device.DeviceModel, _DatabaseAvailable, null))
                                    {
                                        Thread.Sleep(500);
                                        if (i == 3)
                                        {
                                            LogWriter.Debug("Device is still connected to the port, prevent disconnect event");
                                            return;
                                        }
                                        else
                                        {
                                            continue;
                                        }
                                    }
                                    break;
                                }
                            }
                            // searchDevice is re-read from the index, so the entry removed and
                            // passed to DeviceDetachedEvent is the one at the index found by the
                            // search above.
                            searchDevice = DetectedDevices[index];
                            DetectedDevices.RemoveAt(index);
                            if (searchDevice != null)
                            {
                                if (searchDevice.device != null)
                                {
                                    DeviceDetachedEvent?.Invoke(searchDevice.device);
                                }
                            }
                            break;
                        // None leaves DetectedDevices and all device state unchanged.
                        case ReturnCode.None:
                            LogWriter.Warn("None, do nothing");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any step, including callbacks and event handlers invoked
                // above, ends the handler here. Changes already made stay in place, such as a
                // device added to or removed from DetectedDevices.
                LogWriter.Error("Exception caught while processing device changed event.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
        }
    }
}
