/*
 * Watches Windows device-change messages for USB devices whose interface name carries a known
 * vendor or vendor/product ID, taken from the device model catalog when the database is available
 * and otherwise from the configured vendor list. Removals go straight into EventClass. Arrivals
 * wait one second and are dropped if a newer arrival at the same location replaces them.
 * FindConnectedDevices uses SetupAPI to list the present devices, and GetEventType turns raw
 * connect and disconnect events into return codes based on each device's state and disconnect
 * timer. UpdateStatus runs the firmware upgrade state machine on the form's thread, starting each
 * stage when the previous one reports completion.
 */
using VelreRia;
using RenriVel;
using ObsaRio.DeferredErrors;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        #region Variables

        /// <summary>
        /// Standard Windows values: WM_DEVICECHANGE, its DBT_DEVICEARRIVAL and
        /// DBT_DEVICEREMOVECOMPLETE wParam codes, and the DIGCF_PRESENT and DIGCF_DEVICEINTERFACE
        /// flags for SetupDiGetClassDevs.
        /// </summary>
        private const int WmDeviceChange = 0x0219;
        private const int DbtDeviceArrival = 0x8000;
        private const int DbtDeviceRemoveComplete = 0x8004;
        private const uint DigcfPresent = 0x02;
        private const uint DigcfDeviceInterface = 0x10;

        /// <summary>
        /// Driver and cache folders sit under the application's base directory, so they move with
        /// the install location and not with the working directory.
        /// </summary>
        private static readonly string DriversBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers");
        private static readonly string CacheBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
        private static readonly string FirmwaresCachePath = Path.Combine(CacheBasePath, "firmwares");
        private static readonly string ResetConfigurationString = "RESET";
        private static readonly int BatteryLevelThreshold = 25;
        /// <summary>
        /// These flags and queues are static, so every DeviceService instance in the process sees
        /// the same upgrade and configuration state.
        /// </summary>
        private static bool IsUpgradeInProgress = false;
        private static bool PostUpgradeDbReadFlag = false;
        private static int UpgradingProductId = -1;
        private static object IsUpgradeInProgressLock = new object();
        private static bool IsConfigurationInProgress = false;
        private static object IsConfigurationInProgressLock = new object();
        private static readonly object _ReadConfigurationQueueLock = new object();
        /// <summary>
        /// A plain Dictionary is not thread-safe, so any access from more than one thread has to go
        /// through _ReadConfigurationQueueLock.
        /// </summary>
        private static readonly Dictionary<int, ReadConfigurationQueueItem> ReadConfigurationQueue = new Dictionary<int, ReadConfigurationQueueItem>();
        private static readonly WriteConfigurationMetaData WriteConfigurationMetaData = ObsaRio.WriteConfigurationMetaData.Empty();
        private static readonly object _CancellationLock = new object();
        /// <summary>
        /// A list of pairs, not a dictionary, so the same ulong key can appear more than once.
        /// </summary>
        private static readonly List<KeyValuePair<ulong, CancellationTokenSource>> _CancellationTokens = new List<KeyValuePair<ulong, CancellationTokenSource>>();

        public static object _AddRemoveDeviceLock = new object();

        private static object _SyncLock = new object();
        private static object _SyncLockDeviceStatus = new object();

        #endregion Variables

        /// <summary>
        /// Only WM_DEVICECHANGE with an arrival or remove-complete code is handled here. Every
        /// other message and wParam falls through to base.WndProc.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmDeviceChange)
            {
                switch (m.WParam.ToInt32())
                {
                    case DbtDeviceArrival:
                        try
                        {
                            // An empty path means the device matched none of the known IDs or
                            // could not be read. The handler returns at once, before base.WndProc.
                            string prePath = GetDevicePath(m.LParam);

                            if (string.IsNullOrEmpty(prePath))
                            {
                                return;
                            }

                            LogWriter.Debug("PREARRIVAL for " + prePath);

                            // A null result means the device's properties could not be resolved
                            // from its path, and the arrival is dropped.
                            var prop = ELLEVIOUsbViewManager.GetDevice(prePath);

                            if (prop != null)
                            {
                                var prearrivalEvt = new WindowsEvent(RaiseEvent.Connect, prop);

                                // The list is locked because the delayed threads below remove
                                // entries from it concurrently.
                                lock (EventClass.Instance.preEventList)
                                {
                                    //remove all previous connect events for same device
                                    EventClass.Instance.preEventList.RemoveAll(x => x.eventType == RaiseEvent.Connect && x.deviceProperty.DeviceLocation.Equals(prop.DeviceLocation));
                                    EventClass.Instance.preEventList.Add(prearrivalEvt);
                                }

                                LogWriter.Trace("id = " + prearrivalEvt.id);

                                // Debounce: the thread waits one second and queues the event only
                                // if it is still pending. Example: arrivals A and B at the same
                                // location 300 ms apart. B's RemoveAll removes A, so A's thread
                                // finds nothing to remove and logs a replacement. Only B is
                                // queued, about one second after it arrived.
                                new Thread(() =>
                                {
                                    // A background thread does not keep the process alive if the
                                    // application shuts down during the one-second wait.
                                    Thread.CurrentThread.IsBackground = true;
                                    Thread.Sleep(1000);
                                    // If Remove finds nothing, a later arrival at the same location
                                    // removed this event, and it is dropped without being queued.
                                    bool isPending = false;
                                    lock (EventClass.Instance.preEventList)
                                    {
                                        isPending = EventClass.Instance.preEventList.Remove(prearrivalEvt);
                                    }
                                    if (isPending)
                                    {
                                        LogWriter.Debug("ARRIVAL: Add device " + prearrivalEvt.id + ", " + prearrivalEvt.deviceProperty.DevicePath + ", " + prearrivalEvt.deviceProperty.DeviceLocation + " to event list");
                                        EventClass.Instance.AddEvent(prearrivalEvt);
                                    }
                                    else
                                    {
                                        LogWriter.Debug("Another connect replaced event" + prearrivalEvt.id);
                                    }
                                }).Start();
                            }
                            else
                            {
                                LogWriter.Debug("Can get properties, return");
                            }
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                            // Failures are logged and published as deferred errors instead of
                            // thrown, so the message loop keeps running and base.WndProc is still
                            // reached.
                            DeferredErrorNotifier.PublishErrorMessage(ObsaRio.ELLEVIOEnums.SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.GetDeviceArrivalProcessingFailed));
                        }
                        break;
                    // Removals are not debounced, and no properties are looked up for them.
                    case DbtDeviceRemoveComplete:
                        try
                        {
                            string path = GetDevicePath(m.LParam);

                            if (string.IsNullOrEmpty(path))
                            {
                                return;
                            }

                            LogWriter.Debug("REMOVE: remove device " + path);

                            // Only DevicePath is filled in, so whatever consumes this event can
                            // identify the device by path alone.
                            USBClass.DeviceProperties property = new USBClass.DeviceProperties();
                            property.DevicePath = path;

                            EventClass.Instance.AddEvent(new WindowsEvent(RaiseEvent.Disconnect, property));
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                            DeferredErrorNotifier.PublishErrorMessage(ObsaRio.ELLEVIOEnums.SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.GetDeviceRemoveProcessingFailed));
                        }
                        break;
                }
            }

            // Lets the form's default processing see every message, including the handled
            // device-change ones, unless an early return above was taken.
            base.WndProc(ref m);
        }

        /// <summary>
        /// USB notification registration needs a real window handle, so it runs only after
        /// base.OnHandleCreated has created one. The handle it returns is kept in _UsbEventHandle.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);

            _UsbEventHandle = WinUsb.RegisterForUsbEvents(Handle, _DeviceClass);
        }

        /// <summary>
        /// Reads the device name from the broadcast structure that lParam points to and returns it
        /// in lowercase if it contains a known ID. Otherwise it returns an empty string. With the
        /// database available, both vendor and product must match; without it, the vendor alone is
        /// enough.
        /// </summary>
        private string GetDevicePath(nint broadcastHandle)
        {
            try
            {
                if (broadcastHandle == IntPtr.Zero)
                {
                    return string.Empty;
                }

                var devBroadcastDeviceinterface = (WinUsb.DeviceBroadcastInterface)Marshal.PtrToStructure(broadcastHandle, typeof(WinUsb.DeviceBroadcastInterface));

                if (devBroadcastDeviceinterface == null)
                {
                    return string.Empty;
                }

                // Lowercasing the name and each ID makes the Contains checks below
                // case-insensitive.
                var deviceNameString = devBroadcastDeviceinterface.Name.ToLowerInvariant();

                LogWriter.Debug("Device name: " + deviceNameString);

                if (_DatabaseAvailable)
                {
                    foreach (var deviceModel in _DeviceModelCatalog)
                    {
                        foreach (var coreConfig in deviceModel.CoreConfigurations)
                        {
                            // Example: VendorId 4660 and ProductId 1 give "VID_1234&PID_0001",
                            // which becomes "vid_1234&pid_0001" before the substring test.
                            var idString = "VID_" + coreConfig.VendorId.ToString("X4") + "&PID_" + coreConfig.ProductId.ToString("X4");
                            var id = idString.ToLowerInvariant();

                            if (deviceNameString.Contains(id))
                            {
                                return deviceNameString;
                            }
                        }
                    }
                }
                else
                {
                    // The setting is a comma-separated list of decimal vendor IDs. Example:
                    // "4660,abc" checks "vid_1234" and logs and skips "abc". int.TryParse accepts
                    // surrounding spaces, so "4660, 4661" also parses.
                    var vendorIdList = _Configuration.ElbeTecVendorIDs.Split(',');

                    if (vendorIdList != null)
                    {
                        foreach (var vendorId in vendorIdList)
                        {
                            int v;

                            if (!int.TryParse(vendorId, out v))
                            {
                                LogWriter.Error("Unable to convert '" + vendorId + "' to int from ElbeTecVendorIDList.");
                                continue;
                            }

                            var idString = "VID_" + v.ToString("X4");
                            var id = idString.ToLowerInvariant();

                            if (deviceNameString.Contains(id))
                            {
                                return deviceNameString;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                DeferredErrorNotifier.PublishErrorMessage(ObsaRio.ELLEVIOEnums.SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.GetDevicePathFailed));
            }

            // Reached when nothing matched or when an exception was caught. Both cases look the
            // same to WndProc, which ignores the message.
            return string.Empty;
        }

        /**
         * Get the device interface detail data to obtain device path
         * */
        internal string GetDevicePath(nint infoSet, ref WinUsb.DeviceInterfaceData deviceInterfaceData)
        {
            var requiredSize = 0u;

            WinUsb.DeviceInterfaceDetailData detailedInterfaceData = new WinUsb.DeviceInterfaceDetailData();

            var success = WinUsb.SetupDiGetDeviceInterfaceDetail(
                infoSet,
                ref deviceInterfaceData,
                IntPtr.Zero,
                0u,
                ref requiredSize,
                IntPtr.Zero);

            if (!success)
            {
                // The detail structure's size field must hold the value the API expects for the
                // current pointer width, which is why it depends on IntPtr.Size.
                detailedInterfaceData.Size = IntPtr.Size == 8 ? 8 : 5;

                var bufferSuccess = WinUsb.SetupDiGetDeviceInterfaceDetail(
                    infoSet,
                    ref deviceInterfaceData,
                    ref detailedInterfaceData,
                    requiredSize,
                    ref requiredSize,
                    IntPtr.Zero);

                if (!bufferSuccess)
                {
                    throw new Exception();
                }
            }

            // If the first call unexpectedly succeeds, the structure is never filled, and its
            // DevicePath is returned as constructed.
            return detailedInterfaceData.DevicePath;
        }

        /**
         * Find all connected devices based on DevID/VenID, return a list with Device path
         * */
        private List<string> FindConnectedDevices()
        {
            LogWriter.Trace("FindConnectedDevices Entering...");

            var connectedDevices = new List<string>();

            var usbDeviceClass = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

            var deviceInfoSet = WinUsb.SetupDiGetClassDevs(ref usbDeviceClass, null, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);

            try
            {
                if (_DatabaseAvailable)
                {
                    foreach (var deviceModel in _DeviceModelCatalog)
                    {
                        foreach (var coreConfig in deviceModel.CoreConfigurations)
                        {
                            var devPath = string.Empty;
                            var id = IdsToString(coreConfig.VendorId, coreConfig.ProductId);

                            var deviceInterfaceData = new WinUsb.DeviceInterfaceData();
                            // SetupDiEnumDeviceInterfaces needs the size field set to the
                            // marshalled structure size before each call.
                            deviceInterfaceData.Size = Marshal.SizeOf(deviceInterfaceData);

                            var index = 0u;
                            // Enumeration restarts at index 0 for every catalog ID. It ends when
                            // the API returns false, which happens once the index passes the last
                            // interface.
                            while (WinUsb.SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, ref usbDeviceClass, index, ref deviceInterfaceData))
                            {
                                devPath = GetDevicePath(deviceInfoSet, ref deviceInterfaceData);

                                // The match is a case-sensitive Contains against the lowercase ID
                                // from IdsToString. The second check keeps a path from being added
                                // twice when two IDs match it.
                                if (devPath.Contains(id) && !connectedDevices.Contains(devPath))
                                {
                                    LogWriter.Debug("add connected device " + devPath);

                                    connectedDevices.Add(devPath);
                                }

                                ++index;
                            }
                        }
                    }
                }
                else
                {
                    // Same fallback as the broadcast path: decimal vendor IDs from configuration,
                    // with unparsable entries logged and skipped.
                    var vendorIdList = _Configuration.ElbeTecVendorIDs.Split(',');

                    if (vendorIdList != null)
                    {
                        foreach (var vendorId in vendorIdList)
                        {
                            int v;

                            if (!int.TryParse(vendorId, out v))
                            {
                                LogWriter.Debug("Unable to converte '" + vendorId + "' to int from ElbeTecVendorIDList.");
                                continue;
                            }

                            var devPath = string.Empty;
                            var id = IdsToString(v);

                            var deviceInterfaceData = new WinUsb.DeviceInterfaceData();
                            deviceInterfaceData.Size = Marshal.SizeOf(deviceInterfaceData);

                            var index = 0u;
                            while (WinUsb.SetupDiEnumDeviceInterfaces(deviceInfoSet, 0, ref usbDeviceClass, index, ref deviceInterfaceData))
                            {
                                devPath = GetDevicePath(deviceInfoSet, ref deviceInterfaceData);

                                if (devPath.Contains(id) && !connectedDevices.Contains(devPath))
                                {
                                    LogWriter.Debug("add connected device " + devPath);

                                    connectedDevices.Add(devPath);
                                }
                                ++index;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                DeferredErrorNotifier.PublishErrorMessage(ObsaRio.ELLEVIOEnums.SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ConnectedDevicesDetectionFailed));
            }
            finally
            {
                // The info set is released in finally, so it is freed even when the scan throws
                // part-way.
                WinUsb.SetupDiDestroyDeviceInfoList(deviceInfoSet);

                LogWriter.Trace("FindConnectedDevices Exiting...");
            }

            LogWriter.Debug("return connectedDevices");

            return connectedDevices;
        }

        /// <summary>
        /// Two locations count as the same port if their first ten characters are equal, whatever
        /// follows. A location shorter than ten characters makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private bool IsPortsEqual(string location1, string location2)
        {
            string Port1 = location1.Substring(0, 10);
            string Port2 = location2.Substring(0, 10);

            return (Port1 == Port2);
        }

        /// <summary>
        /// Maps a raw event and the device's index in DetectedDevices (-1 if unknown) to a return
        /// code. A connect for an unknown device is Connect. A connect for a known device is
        /// Reboot, and it stops any pending disconnect timer. A disconnect is either reported now
        /// or held behind a timer while the device is busy.
        /// </summary>
        private ReturnCode GetEventType(RaiseEvent windowsEventType, USBClass.DeviceProperties deviceProperty, int index)
        {
            LogWriter.Trace("Entering..");

            if (windowsEventType == RaiseEvent.Connect)
            {
                LogWriter.Debug("CONNECT");

                // An index of -1 means no tracked device matches, so this is a first connection.
                if (index == -1)
                {
                    LogWriter.Debug("index = -1, so return ReturnCode.Connect");
                    LogWriter.Trace("Exiting.");
                    return ReturnCode.Connect;
                }

                var device = DetectedDevices[index];

                if (device != null)
                {
                    if (device.deviceDisconnectTimer.Enabled)
                    {
                        LogWriter.Debug("TIMERS - Stop deviceDisconnectTimer");

                        device.deviceDisconnectTimer.Stop();
                    }
                }

                // Clearing the flag records that a connect was the last event seen for this
                // device.
                device.device.IsDisconnectLastReceived = false;

                LogWriter.Debug("return ReturnCode.Reboot");
                LogWriter.Trace("Exiting.");

                return ReturnCode.Reboot;
            }
            else
            {
                // Every event other than Connect comes through here, including ForceDisconnect.
                LogWriter.Debug("DISCONNECT");

                if (index == -1)
                {
                    LogWriter.Debug("index = -1, so return ReturnCode.None");
                    LogWriter.Trace("Exiting.");
                    return ReturnCode.None;
                }

                var device = DetectedDevices[index];

                // A forced disconnect skips the busy-state timer logic and is reported at once.
                if (windowsEventType == RaiseEvent.ForceDisconnect)
                {
                    if (device != null && device.device != null)
                    {
                        device.device.IsDisconnectLastReceived = true;
                        LogWriter.Debug("return ReturnCode.ForceDisconnect");
                        LogWriter.Trace("Exiting.");
                        return ReturnCode.ForceDisconnect;
                    }
                    else
                    {
                        return ReturnCode.None;
                    }
                }

                // While the device is in any state other than Idle or WaitingForUpdate, a
                // disconnect is treated as possibly temporary. The timer starts, and None is
                // returned so the device stays tracked. A reconnect before the timer fires stops
                // it in the Connect branch above.
                if (device.device.CurrentState != GlobalState.Idle && device.device.CurrentState != GlobalState.WaitingForUpdate)
                {
                    // The timer is started only if it is not already running, so repeated
                    // disconnects do not restart it.
                    if (!device.deviceDisconnectTimer.Enabled)
                    {
                        if (device.device.DeviceProperties.Mode == ModeType.Bootloader && device.device.CurrentState == GlobalState.ApplyChanges)
                        {
                            // 120000 ms (two minutes) for a bootloader-mode device applying
                            // changes. Other busy states get 60000 ms.
                            device.deviceDisconnectTimer.Interval = 120000;
                        }
                        else
                        {
                            device.deviceDisconnectTimer.Interval = 60000;
                        }

                        LogWriter.Debug("TIMERS - Start deviceDisconnectTimer");

                        device.deviceDisconnectTimer.Start();
                    }

                    device.device.IsDisconnectLastReceived = true;

                    LogWriter.Debug("CurrentState is " + device.device.CurrentState.ToString() + ", return ReturnCode.None");
                    LogWriter.Trace("Exiting.");

                    return ReturnCode.None;
                }

                device.device.IsDisconnectLastReceived = true;

                LogWriter.Debug("return ReturnCode.Disconnect");
                LogWriter.Trace("Exiting.");

                return ReturnCode.Disconnect;
            }
        }

        /// <summary>
        /// Returns the smallest non-negative ID not held by any detected device. Example: with IDs
        /// {0, 1, 3} in use, 0 and 1 match, and 2 is returned. The search checks every device for
        /// each candidate and returns -1 only if the loop runs out.
        /// </summary>
        private int GetFreeDeviceID()
        {
            for (int i = 0; i < int.MaxValue; i++)
            {
                bool match = false;

                foreach (var detected in DetectedDevices)
                {
                    if (detected.device.DeviceID == i)
                    {
                        match = true;
                        break;
                    }
                }

                if (match == false)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Lowercase, at least four hex digits. Example: (4660, 1) gives "vid_1234&amp;pid_0001".
        /// Values above 0xFFFF produce more digits.
        /// </summary>
        private string IdsToString(int vendorId, int productId)
        {
            return $"vid_{vendorId:x4}&pid_{productId:x4}";
        }

        private string IdsToString(int vendorId)
        {
            return $"vid_{vendorId:x4}";
        }

        /// <summary>
        /// Returns false if a USB device is still found at the device's location. If the device is
        /// in DFU mode and deviceProps shares its non-empty ContainerID, the device takes on those
        /// properties and also counts as present. The calls in UpdateStatus pass no deviceProps, so
        /// that branch does not apply there.
        /// </summary>
        private bool IsDeviceDisconnected(Device device, USBClass.DeviceProperties deviceProps = null)
        {
            LogWriter.Trace("Entering...");

            var deviceProperties = new List<USBClass.DeviceProperties>();

            if (USBClass.GetUSBDevice(device.DeviceProperties.DeviceLocation, ref deviceProperties, false, device.DeviceModel, device.DeviceModel != null))
            {
                return false;
            }

            if (deviceProps != null && device.DeviceProperties.Mode == ModeType.Dfu)
            {
                if (!string.IsNullOrEmpty(device.DeviceProperties.ContainerID) &&
                    !string.IsNullOrEmpty(deviceProps.ContainerID) &&
                    device.DeviceProperties.ContainerID == deviceProps.ContainerID)
                {
                    LogWriter.Trace(
                        $"Overwriting device properties for DeviceID={device.DeviceID} with [" +
                        $"DevicePath={deviceProps.DevicePath}, " +
                        $"DeviceLocation={deviceProps.DeviceLocation}, " +
                        $"ContainerID={deviceProps.ContainerID}]");

                    // Replacing the properties keeps the same Device object, and therefore its
                    // DeviceID, once it has re-enumerated with a new path and location.
                    device.DeviceProperties = deviceProps;

                    return false;
                }
            }

            LogWriter.Debug("Delete device " + device.Name + " - " + device.DeviceProperties.DeviceLocation + " manually");

            LogWriter.Trace("Exiting..");

            return true;
        }

        /// <summary>
        /// Steps the upgrade state machine when a device reports progress. The lock serialises
        /// callers, and Invoke runs the action synchronously on the form's thread. For evt 2, each
        /// stage starts only when the reported state and the device's CurrentState match the
        /// expected pair. evt 3 ends the upgrade and may start the next waiting Classic or Adapter
        /// device.
        /// </summary>
        private void UpdateStatus(int deviceId, int state, int evt, int percent)
        {
            lock (_SyncLockDeviceStatus)
            {
                Action action = () =>
                {
                    try
                    {
                        // If no device has this ID, the next member access throws, and the catch
                        // at the end logs it.
                        var currentDevice = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);

                        // evt 0 and 1 are only forwarded to the device's callback, with no state
                        // change.
                        if (evt == 0 || evt == 1)
                        {
                            currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                        }
                        else if (evt == 2)
                        {
                            // Reconfiguring plus a state 2 report starts the download of
                            // DFUFileData.
                            if (state == 2 && currentDevice.CurrentState == GlobalState.Reconfiguring)
                            {
                                currentDevice.StartDownloading(currentDevice.DFUFileData);
                                currentDevice.CurrentState = GlobalState.Downloading;

                                currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                            }
                            else if (state == 4 &&
                                (currentDevice.CurrentState == GlobalState.Downloading || currentDevice.CurrentState == GlobalState.DownloadingVerifying))
                            {
                                // Verification starts on a worker thread, so this action returns
                                // without waiting for it. The state is set to Verifying only after
                                // StartVerifying returns.
                                _ = Task.Run(() =>
                                 {
                                     currentDevice.StartVerifying();
                                     currentDevice.CurrentState = GlobalState.Verifying;
                                 });
                            }
                            else if (state == 5 && currentDevice.CurrentState == GlobalState.Verifying)
                            {
                                var deviceProperties = new List<USBClass.DeviceProperties>();

                                // Before resetting, the code checks that the device is still
                                // present. IsDeviceDisconnected repeats the same lookup, so a
                                // device that vanishes between the two checks is also caught. Both
                                // cases go through CallUpdateStatus instead of resetting the
                                // device.
                                if (!USBClass.GetUSBDevice(currentDevice.DeviceProperties.DeviceLocation, ref deviceProperties, false, currentDevice.DeviceModel, currentDevice.DeviceModel != null))
                                {
                                    LogWriter.Debug("Delete device " + currentDevice.Name + " - " + currentDevice.DeviceProperties.DeviceLocation + " manually");

                                    currentDevice.CallUpdateStatus(5, 3, 0, false);
                                }
                                else if (IsDeviceDisconnected(currentDevice))
                                {
                                    currentDevice.CallUpdateStatus(5, 3, 0, false);
                                }
                                else
                                {
                                    if (currentDevice.EF_DFUFileData != null)
                                    {
                                        var isEFPsKeyConfigured = currentDevice.IsEFPsKeyConfigured();
                                        LogWriter.Debug($"Device {currentDevice.DeviceID} - EF DFU data is present, EFPsKey is {(isEFPsKeyConfigured ? "" : "not ")}configured");

                                        // The external-flash stage runs when the PS key is not
                                        // configured, or when it is and the device reports support
                                        // for it. Otherwise nothing further happens in this
                                        // branch.
                                        if (!isEFPsKeyConfigured || currentDevice.CheckEFSupport(currentDevice.EF_UpdateSettings.EFPSKey))
                                        {
                                            _ = Task.Run(() =>
                                            {
                                                // The state is set before ResetDevice is called, so
                                                // a report arriving during the reset already sees
                                                // ResetReconfiguringExternalFlash.
                                                currentDevice.CurrentState = GlobalState.ResetReconfiguringExternalFlash;
                                                currentDevice.ResetDevice();
                                            });
                                        }
                                    }
                                    else
                                    {
                                        _ = Task.Run(() =>
                                        {
                                            // Here the order is reversed: UpgradeCompleted is set
                                            // only after ResetDevice returns.
                                            currentDevice.ResetDevice();

                                            currentDevice.CurrentState = GlobalState.UpgradeCompleted;
                                        });
                                    }
                                }
                            }
                            else if ((state == 5 || state == 8) && currentDevice.CurrentState == GlobalState.UpgradeCompleted)
                            {
                                // After completion, a device that is still present is reported as
                                // state 1, evt 2 instead of the raw state it sent.
                                if (IsDeviceDisconnected(currentDevice))
                                {
                                    currentDevice.CallUpdateStatus(5, 3, 0, false);
                                }
                                else
                                {
                                    currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, 1, 2, percent, currentDevice.contextId);
                                }
                            }
                            else if (state == 6 && currentDevice.CurrentState == GlobalState.ReconfiguringExternalFlash)
                            {
                                // External flash repeats the main sequence: reconfigure (6),
                                // download (7), verify (8). Each step starts only from the state
                                // the previous step set.
                                currentDevice.StartDownloadingExternalFlash(currentDevice.EF_DFUFileData);
                                currentDevice.CurrentState = GlobalState.DownloadingExternalFlash;

                                currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                            }
                            else if (state == 7 && currentDevice.CurrentState == GlobalState.DownloadingExternalFlash)
                            {
                                currentDevice.StartVerifyingExternalFlash();
                                currentDevice.CurrentState = GlobalState.VerifyingExternalFlash;

                                currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                            }
                            else if (state == 8 && currentDevice.CurrentState == GlobalState.VerifyingExternalFlash)
                            {
                                if (IsDeviceDisconnected(currentDevice))
                                {
                                    currentDevice.CallUpdateStatus(8, 3, 0, false);
                                }
                                else
                                {
                                    _ = Task.Run(() =>
                                    {
                                        currentDevice.CurrentState = GlobalState.ResetUpdateExternalFlash;

                                        // If switching back to classic DFU fails, an evt 3 report
                                        // is sent for this device.
                                        if (!currentDevice.SwitchToClassicDFU())
                                        {
                                            currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, 3, 0, currentDevice.contextId);
                                        }
                                    });
                                }
                            }
                        }
                        else if (evt == 3)
                        {
                            // The callback is invoked before the device returns to Idle and before
                            // its subscriptions are cleared. Reversing that order would drop this
                            // final notification.
                            currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, 0, currentDevice.contextId);

                            currentDevice.CurrentState = GlobalState.Idle;

                            currentDevice.ClearUpdateStatusDeviceCallbackSubscriptions();
                            currentDevice.ClearSubscriptionCallFinishDeviceCallback();

                            // The global upgrade flag is released here, so another device's
                            // upgrade can begin.
                            ResetIsUpgradeInProgress();

                            var deviceProperties = new List<USBClass.DeviceProperties>();

                            if (!USBClass.GetUSBDevice(currentDevice.DeviceProperties.DeviceLocation, ref deviceProperties, false, currentDevice.DeviceModel, currentDevice.DeviceModel != null))
                            {
                                LogWriter.Debug("Delete device " + currentDevice.Name + " - " + currentDevice.DeviceProperties.DeviceLocation + " manually");

                                currentDevice.CurrentState = GlobalState.Idle;

                                // A device that vanished during the upgrade is queued as
                                // ForceDisconnect, which GetEventType reports at once instead of
                                // starting the disconnect timer.
                                EventClass.Instance.AddEvent(new WindowsEvent(RaiseEvent.ForceDisconnect, currentDevice.DeviceProperties));
                            }
                            else
                            {
                                // Only the first device waiting for update is continued, and only
                                // if it is in Classic or Adapter mode.
                                var device = DetectedDevices.Where(x => x.device.CurrentState == GlobalState.WaitingForUpdate).FirstOrDefault();

                                if (device != null)
                                {
                                    if (device.device.DeviceProperties.Mode == ModeType.Classic ||
                                        device.device.DeviceProperties.Mode == ModeType.Adapter)
                                    {
                                        //New Classic DFU Stage2
                                        ClassicDFUUpgradeNext(device);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error(LogWriter.GetExceptionString(ex));
                    }
                };

                // Invoke blocks until the action has run on the form's thread, so the lock is held
                // for the whole update.
                Invoke(action);
            }
        }

        /// <summary>
        /// Reads the whole file into a byte array. Returns null for an empty name or on any error.
        /// An empty file makes the CopyTo buffer size zero, which CopyTo rejects, so that case also
        /// returns null.
        /// </summary>
        protected byte[] GetFirmwareContent(string firmwareFile)
        {
            LogWriter.Trace("GetFirmwareContent Entering...");

            try
            {
                if (string.IsNullOrEmpty(firmwareFile))
                {
                    return null;
                }

                using (var stream = new FileStream(firmwareFile, FileMode.Open, FileAccess.Read))
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        stream.CopyTo(memoryStream, (int)stream.Length);
                        return memoryStream.ToArray();
                    }
                }
            }
            catch (System.Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return null;
            }
            finally
            {
                LogWriter.Trace("GetFirmwareContent Exiting...");
            }
        }
    }
}
