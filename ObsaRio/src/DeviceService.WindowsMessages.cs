/*
 * Turns Windows device-change messages into connect and disconnect events, and keeps only device
 * paths that contain a known id. The ids come from the device model catalog, or from a configured
 * vendor id list when no database is available. Arrivals wait one second per device location
 * before being queued, while removals are queued at once. GetEventType then decides whether an
 * event is a new device, a tracked device coming back, or a drop to wait out with a timer.
 * UpdateStatus runs on the form's thread and moves a firmware upgrade from stage to stage by
 * matching the stage a device reports against its current state, forwarding progress and errors to
 * the device's callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelreRia;
using ObsaRio.DeferredErrors;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;

namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        #region Members
        /// <summary>
        /// All paths are rooted at the application's base directory rather than the working
        /// directory, so they resolve the same wherever the process starts; FirmwaresCachePath
        /// resolves to &lt;base&gt;\cache\firmwares.
        /// </summary>
        private static readonly string DriversBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "drivers");
        private static readonly string CacheBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cache");
        private static readonly string FirmwaresCachePath = Path.Combine(CacheBasePath, "firmwares");

        private static readonly string ResetConfigurationString = "RESET";
        private static readonly int BatteryLevelThreshold = 25;

        /// <summary>
        /// Static, so a single upgrade flag is shared by every DeviceService instance;
        /// IsUpgradeInProgressLock is the lock object paired with it.
        /// </summary>
        private static bool IsUpgradeInProgress = false;
        private static bool PostUpgradeDbReadFlag = false;
        private static int UpgradingProductId = -1;
        private static object IsUpgradeInProgressLock = new object();

        private static bool IsConfigurationInProgress = false;
        private static object IsConfigurationInProgressLock = new object();

        private static readonly object _ReadConfigurationQueueLock = new object();
        /// <summary>
        /// Keyed by an int, so a Dictionary holds at most one pending item per key;
        /// _ReadConfigurationQueueLock is the lock object paired with it.
        /// </summary>
        private static readonly Dictionary<int, ReadConfigurationQueueItem> ReadConfigurationQueue = new Dictionary<int, ReadConfigurationQueueItem>();

        private static readonly WriteConfigurationMetaData WriteConfigurationMetaData = WriteConfigurationMetaData.Empty();

        private static readonly object _CancellationLock = new object();
        /// <summary>
        /// A list of pairs rather than a dictionary, so the same UInt64 key can appear more than
        /// once; _CancellationLock is the lock object paired with it.
        /// </summary>
        private static readonly List<KeyValuePair<UInt64, CancellationTokenSource>> _CancellationTokens = new List<KeyValuePair<UInt64, CancellationTokenSource>>();
        /// <summary>
        /// Public and static, so code outside this class can take the same lock around adding and
        /// removing devices.
        /// </summary>
        public static object _AddRemoveDeviceLock = new object();

        private static object _SyncLock = new object();
        /// <summary>
        /// Held by UpdateStatus for each status step, so steps coming from different threads run
        /// one at a time.
        /// </summary>
        private static object _SyncLockDeviceStatus = new object();

        #endregion Members

        #region Windows Device Interface

        /// <summary>
        /// Only device arrival and remove-complete notifications are inspected; other messages go
        /// straight to base.WndProc. Exceptions are logged and published as deferred errors instead
        /// of escaping the message loop.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_DEVICECHANGE = 0x0219;   // system message of changes to the device configuration

            if (m.Msg == WM_DEVICECHANGE)
            {
                switch (m.WParam.ToInt32())
                {
                    case WinUsb.DBT_DEVICEARRIVAL:
                        try
                        {
                            // GetDevicePath returns an empty string when the device name contains
                            // no known id, so unrelated USB devices stop here.
                            var path = GetDevicePath(m.LParam);
                            if (string.IsNullOrEmpty(path))
                            {
                                return;
                            }
                            RenriVel.LogWriter.Debug("PREARRIVAL for " + path);
                            var prop = ELLEVIOUsbViewManager.GetDevice(path);
                            if (prop != null)
                            {
                                // Dropping any pending connect for the same location means only
                                // the latest arrival within the one-second window survives; e.g.
                                // arrivals A then B at one location 300 ms apart leave only B, and
                                // A's thread later finds A gone and logs that it was replaced.
                                WindowsEvent winEvent = new WindowsEvent(RaiseEvent.Connect, prop);
                                lock (EventClass.Instance.preEventList)
                                {
                                    EventClass.Instance.preEventList.RemoveAll(x => x.eventType == RaiseEvent.Connect && x.deviceProperty.DeviceLocation.Equals(prop.DeviceLocation));
                                    EventClass.Instance.preEventList.Add(winEvent);
                                }
                                RenriVel.LogWriter.Trace("id = " + winEvent.id);
                                // Each arrival waits one second on its own thread before being
                                // moved to the event list, so a repeat arrival at the same
                                // location within that second can replace it.
                                Thread t = new Thread(() =>
                                {
                                    // A background thread does not keep the process alive if the
                                    // application exits during the wait.
                                    Thread.CurrentThread.IsBackground = true;
                                    Thread.Sleep(1000);
                                    bool isPending = false;
                                    lock (EventClass.Instance.preEventList)
                                    {
                                        if (EventClass.Instance.preEventList.Contains(winEvent))
                                        {
                                            EventClass.Instance.preEventList.Remove(winEvent);
                                            isPending = true;
                                        }
                                    }
                                    if (isPending)
                                    {
                                        RenriVel.LogWriter.Debug("ARRIVAL: Add device " + winEvent.id + ", " + winEvent.deviceProperty.DevicePath + ", " + winEvent.deviceProperty.DeviceLocation + " to event list");
                                        EventClass.Instance.AddEvent(winEvent);
                                    }
                                    else
                                    {
                                        RenriVel.LogWriter.Debug("Another connect replaced event" + winEvent.id);
                                    }
                                });
                                t.Start();
                            }
                            else
                            {
                                RenriVel.LogWriter.Debug("Can get properties, return");
                            }
                        }
                        catch (Exception e)
                        {
                            RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));

                            DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.GetDeviceArrivalProcessingFailed));
                        }
                        break;

                    case WinUsb.DBT_DEVICEREMOVECOMPLETE:
                        try
                        {
                            var path = GetDevicePath(m.LParam);
                            if (string.IsNullOrEmpty(path))
                            {
                                return;
                            }

                            RenriVel.LogWriter.Debug("REMOVE: remove device " + path);

                            // Only DevicePath is filled in; the remove event carries nothing else
                            // about the device.
                            var prop = new USBClass.DeviceProperties();
                            prop.DevicePath = path;

                            EventClass.Instance.AddEvent(new WindowsEvent(RaiseEvent.Disconnect, prop));
                        }
                        catch (Exception e)
                        {
                            RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                            DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.GetDeviceRemoveProcessingFailed));
                        }
                        break;
                }
            }
            base.WndProc(ref m);   // pass message on to base form
        }

        /// <summary>
        /// Registration needs the window handle, so it happens only after base.OnHandleCreated has
        /// created it; from then on device notifications reach WndProc on this form.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            _UsbEventHandle = WinUsb.RegisterForUsbEvents(this.Handle, _DeviceClass);
        }

        /// <summary>
        /// Reads the broadcast structure passed in LParam and returns its lowercased device name
        /// only when it contains a known id, otherwise or on any exception an empty string. With
        /// the database, the name must contain vid_XXXX&amp;pid_YYYY for some catalog
        /// configuration; e.g. VendorId 1234 and ProductId 16 give vid_04d2&amp;pid_0010. Without
        /// it, only the vendor part is checked against each entry of the comma-separated configured
        /// list.
        /// </summary>
        private string GetDevicePath(nint broadcastHandle)
        {
            try
            {
                if (broadcastHandle == IntPtr.Zero)
                    return string.Empty;

                var intf = (WinUsb.DeviceBroadcastInterface)Marshal.PtrToStructure(broadcastHandle, typeof(WinUsb.DeviceBroadcastInterface));
                if (intf == null)
                    return string.Empty;

                // Lowering both the name and the built filter makes the match case-insensitive,
                // since X4 formatting gives upper-case hex.
                var name = intf.Name.ToLowerInvariant();
                RenriVel.LogWriter.Debug("Device name: " + name);

                if (_DatabaseAvailable)
                {
                    foreach (var model in _DeviceModelCatalog)
                    {
                        foreach (var c in model.CoreConfigurations)
                        {
                            var vidPid = "VID_" + c.VendorId.ToString("X4") + "&PID_" + c.ProductId.ToString("X4");
                            vidPid = vidPid.ToLowerInvariant();
                            if (name.Contains(vidPid))
                            {
                                return name;
                            }
                        }
                    }
                }
                else
                {
                    var vendorIDList = _Configuration.ElbeTecVendorIDs.Split(',');
                    if (vendorIDList != null)
                    {
                        foreach (var vendorID in vendorIDList)
                        {
                            int vendorIdentifier;

                            // An entry that is not a decimal integer is logged and skipped, so one
                            // bad entry does not stop the others from being tried.
                            if (int.TryParse(vendorID, out vendorIdentifier))
                            {
                                var vidFilter = "VID_" + vendorIdentifier.ToString("X4");
                                vidFilter = vidFilter.ToLowerInvariant();
                                if (name.Contains(vidFilter))
                                {
                                    return name;
                                }
                            }
                            else
                            {
                                RenriVel.LogWriter.Error("Unable to convert '" + vendorID + "' to int from ElbeTecVendorIDList.");
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));

                DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.GetDevicePathFailed));
            }
            return string.Empty;
        }

        /// <summary>
        /// Uses the two-call pattern of SetupDiGetDeviceInterfaceDetail: the first call with no
        /// buffer reports the size needed, and the second fills detailedData using that size.
        /// Throws if the second call fails.
        /// </summary>
        internal string GetDevicePath(nint infoSet, ref WinUsb.DeviceInterfaceData deviceInterfaceData)
        {
            uint size = 0;

            WinUsb.DeviceInterfaceDetailData detailedData = new WinUsb.DeviceInterfaceDetailData();

            if (!WinUsb.SetupDiGetDeviceInterfaceDetail(infoSet, ref deviceInterfaceData, IntPtr.Zero, 0, ref size, IntPtr.Zero))
            {
                detailedData.Size = IntPtr.Size == 8 ? 8 : 5;

                if (!WinUsb.SetupDiGetDeviceInterfaceDetail(infoSet, ref deviceInterfaceData, ref detailedData, size, ref size, IntPtr.Zero))
                {
                    throw new Exception();
                }
            }

            return detailedData.DevicePath;
        }

        /// <summary>
        /// Returns each present device interface path that contains a known id, without duplicates.
        /// For every catalog configuration, or every configured vendor id, the interface set is
        /// walked again from index 0 until SetupDiEnumDeviceInterfaces returns false, so the work
        /// grows with configurations times present interfaces. On an exception, the paths found so
        /// far are still returned and an error is published.
        /// </summary>
        private List<string> FindConnectedDevices()
        {
            RenriVel.LogWriter.Trace("FindConnectedDevices Entering...");

            var connectedDevices = new List<string>();
            // The same interface class GUID is passed to SetupDiGetClassDevs and to every
            // enumeration call below.
            System.Guid o_guidInterface = new System.Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
            uint j = 0;
            // The device information set is released in the finally block whatever happens inside
            // the try.
            nint handle = WinUsb.SetupDiGetClassDevs(ref o_guidInterface, null, IntPtr.Zero, WinUsb.DIGCF_PRESENT | WinUsb.DIGCF_DEVICEINTERFACE);

            try
            {
                if (_DatabaseAvailable)
                {
                    foreach (var model in _DeviceModelCatalog)
                    {
                        foreach (var c in model.CoreConfigurations)
                        {
                            var path = string.Empty;
                            var vidPid = IdsToString(c.VendorId, c.ProductId);

                            WinUsb.DeviceInterfaceData interfaceData = new WinUsb.DeviceInterfaceData();
                            interfaceData.Size = Marshal.SizeOf(interfaceData);

                            // The index restarts at 0 for each configuration because enumeration
                            // is by position in the same set.
                            j = 0;
                            while (WinUsb.SetupDiEnumDeviceInterfaces(handle, 0, ref o_guidInterface, j, ref interfaceData))
                            {
                                path = GetDevicePath(handle, ref interfaceData);
                                // IdsToString yields lowercase ids, and Contains compares
                                // case-sensitively against the path as returned.
                                if (path.Contains(vidPid) && !connectedDevices.Contains(path))
                                {
                                    RenriVel.LogWriter.Debug("add connected device " + path);
                                    connectedDevices.Add(path);
                                }
                                ++j;
                            }
                        }
                    }
                }
                else
                {
                    // Same enumeration as above, but a path matches on the vendor id alone; e.g.
                    // the entry "1234" becomes vid_04d2.
                    var vendorIDs = _Configuration.ElbeTecVendorIDs.Split(',');
                    if (vendorIDs != null)
                    {
                        foreach (var vendorID in vendorIDs)
                        {
                            int vendorIdentifier;
                            if (int.TryParse(vendorID, out vendorIdentifier))
                            {
                                var path = string.Empty;
                                var vidPid = IdsToString(vendorIdentifier);

                                WinUsb.DeviceInterfaceData interfaceData = new WinUsb.DeviceInterfaceData();
                                interfaceData.Size = Marshal.SizeOf(interfaceData);

                                j = 0;
                                while (WinUsb.SetupDiEnumDeviceInterfaces(handle, 0, ref o_guidInterface, j, ref interfaceData))
                                {
                                    path = GetDevicePath(handle, ref interfaceData);
                                    if (path.Contains(vidPid) && !connectedDevices.Contains(path))
                                    {
                                        RenriVel.LogWriter.Debug("add connected device " + path);
                                        connectedDevices.Add(path);
                                    }
                                    ++j;
                                }
                            }
                            else
                            {
                                RenriVel.LogWriter.Debug("Unable to converte '" + vendorID + "' to int from ElbeTecVendorIDList.");
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ConnectedDevicesDetectionFailed));
            }
            finally
            {
                WinUsb.SetupDiDestroyDeviceInfoList(handle);
                RenriVel.LogWriter.Trace("FindConnectedDevices Exiting...");
            }
            RenriVel.LogWriter.Debug("return connectedDevices");
            return connectedDevices;
        }

        /// <summary>
        /// Compares only the first ten characters of each location; both strings must be at least
        /// that long, or Substring throws ArgumentOutOfRangeException.
        /// </summary>
        private bool IsPortsEqual(string location1, string location2)
        {
            string sub1 = location1.Substring(0, 10);
            string sub2 = location2.Substring(0, 10);
            return sub1 == sub2;
        }

        /// <summary>
        /// Classifies an event against the tracked device at index, where -1 means no tracked
        /// device matched. Connect yields Connect for a new device, or stops the pending disconnect
        /// timer and yields Reboot for a known one. Any other event type is handled as a
        /// disconnect: None when untracked, ForceDisconnect for a forced event, None plus a started
        /// timer for a busy device, and Disconnect otherwise.
        /// </summary>
        private ReturnCode GetEventType(RaiseEvent windowsEventType, USBClass.DeviceProperties deviceProperty, int index)
        {
            RenriVel.LogWriter.Trace("Entering..");
            if (windowsEventType == RaiseEvent.Connect)
            {
                RenriVel.LogWriter.Debug("CONNECT");
                if (index == -1)
                {
                    RenriVel.LogWriter.Debug("index = -1, so return ReturnCode.Connect");
                    RenriVel.LogWriter.Trace("Exiting.");
                    return ReturnCode.Connect;
                }

                var device = DetectedDevices[index];
                if (device != null)
                {
                    // Stopping the timer cancels the countdown started by the disconnect branch
                    // below once the device shows up again.
                    if (device.deviceDisconnectTimer.Enabled)
                    {
                        RenriVel.LogWriter.Debug("TIMERS - Stop deviceDisconnectTimer");
                        device.deviceDisconnectTimer.Stop();
                    }
                }

                device.device.IsDisconnectLastReceived = false;

                RenriVel.LogWriter.Debug("return ReturnCode.Reboot");
                RenriVel.LogWriter.Trace("Exiting.");
                return ReturnCode.Reboot;
            }

            RenriVel.LogWriter.Debug("DISCONNECT");
            if (index == -1)
            {
                RenriVel.LogWriter.Debug("index = -1, so return ReturnCode.None");
                RenriVel.LogWriter.Trace("Exiting.");
                return ReturnCode.None;
            }

            var d = DetectedDevices[index];
            // ForceDisconnect is queued by UpdateStatus when a failed device can no longer be
            // found, and it skips the state check below, so it is returned whatever state the
            // device is in.
            if (windowsEventType == RaiseEvent.ForceDisconnect)
            {
                if (d != null && d.device != null)
                {
                    d.device.IsDisconnectLastReceived = true;

                    RenriVel.LogWriter.Debug("return ReturnCode.ForceDisconnect");
                    RenriVel.LogWriter.Trace("Exiting.");
                    return ReturnCode.ForceDisconnect;
                }

                return ReturnCode.None;
            }

            // A device that drops while busy, meaning any state other than Idle or
            // WaitingForUpdate, is not reported as disconnected; a timer starts instead and None
            // is returned. E.g. a ClassicDfuPs device in ApplyChanges gets 120000 ms, any other
            // gets 60000 ms.
            if (d.device.CurrentState != GlobalState.Idle
                && d.device.CurrentState != GlobalState.WaitingForUpdate)
            {
                // The timer starts only if it is not already running, so repeated disconnects do
                // not restart the countdown.
                if (!d.deviceDisconnectTimer.Enabled)
                {
                    if (d.device.DeviceProperties.Mode == ModeType.ClassicDfuPs &&
                        d.device.CurrentState == GlobalState.ApplyChanges)
                    {
                        d.deviceDisconnectTimer.Interval = 120000; // 2 min to reenumerate
                    }
                    else
                    {
                        d.deviceDisconnectTimer.Interval = 60000; // 1 min to reenumerate
                    }

                    RenriVel.LogWriter.Debug("TIMERS - Start deviceDisconnectTimer");
                    d.deviceDisconnectTimer.Start();
                }

                d.device.IsDisconnectLastReceived = true;
                RenriVel.LogWriter.Debug("CurrentState is " + d.device.CurrentState + ", return ReturnCode.None");
                RenriVel.LogWriter.Trace("Exiting.");
                return ReturnCode.None;
            }

            d.device.IsDisconnectLastReceived = true;
            RenriVel.LogWriter.Debug("return ReturnCode.Disconnect");
            RenriVel.LogWriter.Trace("Exiting.");
            return ReturnCode.Disconnect;
        }

        /// <summary>
        /// Returns the lowest non-negative id that no detected device uses; e.g. with ids 0, 1 and
        /// 3 taken it returns 2. Each candidate scans all devices, and -1 comes back only if every
        /// id below Int32.MaxValue is taken.
        /// </summary>
        private int GetFreeDeviceID()
        {
            const int MaximumDeviceID = Int32.MaxValue;
            int freeDeviceID = -1;

            for (int i = 0; i < MaximumDeviceID; ++i)
            {
                bool IsDeviceIdTaken = false;
                foreach (var detectedDevice in DetectedDevices)
                {
                    if (detectedDevice.device.DeviceID == i)
                    {
                        IsDeviceIdTaken = true;
                        break;
                    }
                }
                if (IsDeviceIdTaken == false)
                {
                    freeDeviceID = i;
                    break;
                }
            }

            return freeDeviceID;
        }

        /// <summary>
        /// Lowercase, zero-padded four-digit hex to match lowercased device paths; e.g. (1234, 16)
        /// gives vid_04d2&amp;pid_0010. Values above 0xFFFF print more than four digits.
        /// </summary>
        private string IdsToString(int vendorId, int productId)
        {
            return $"vid_{vendorId:x4}&pid_{productId:x4}";
        }

        /// <summary>
        /// Vendor-only filter; e.g. 1234 gives vid_04d2, which matches any product from that
        /// vendor.
        /// </summary>
        private string IdsToString(int vendorId)
        {
            return $"vid_{vendorId:x4}";
        }

        /// <summary>
        /// Returns false when a device is still found at the stored location. A ClassicDfu device
        /// that is missing there also counts as present when deviceProps has the same non-empty
        /// ContainerID; the tracked device then takes over deviceProps, so later lookups use its
        /// new path and location. Otherwise returns true.
        /// </summary>
        private bool IsDeviceDisconnected(Device device, USBClass.DeviceProperties deviceProps = null)
        {
            RenriVel.LogWriter.Trace("Entering...");
            List<USBClass.DeviceProperties> deviceProperty = new List<USBClass.DeviceProperties>();
            if (USBClass.GetUSBDevice(device.DeviceProperties.DeviceLocation, ref deviceProperty, false, device.DeviceModel, device.DeviceModel != null))
            {
                return false; // device is connected
            }

            if (deviceProps != null
                && device.DeviceProperties.Mode == ModeType.ClassicDfu
                && !string.IsNullOrEmpty(device.DeviceProperties.ContainerID)
                && !string.IsNullOrEmpty(deviceProps.ContainerID)
                && device.DeviceProperties.ContainerID == deviceProps.ContainerID)
            {
                RenriVel.LogWriter.Trace($"Overwriting device properties for DeviceID={device.DeviceID} with [DevicePath={deviceProps.DevicePath}, " +
                    $"DeviceLocation={deviceProps.DeviceLocation}, ContainerID={deviceProps.ContainerID}]");
                device.DeviceProperties = deviceProps;
                return false;
            }

            RenriVel.LogWriter.Debug("Delete device " + device.Name + " - " + device.DeviceProperties.DeviceLocation + " manually");
            RenriVel.LogWriter.Trace("Exiting..");
            return true;// device is disconnected
        }

        #endregion Windows Device Interface

        /// <summary>
        /// Moves a firmware upgrade from one stage to the next. The lock serializes callers, and
        /// Invoke runs the step synchronously on the form's thread, so the lock is held until the
        /// step ends. Start and in-progress events are forwarded unchanged. A completion event
        /// advances the device only when the reported stage fits its current state; any other
        /// pairing is ignored with no callback. Error events end the upgrade.
        /// </summary>
        private void UpdateStatus(int deviceId, int state, int evt, int percent)
        {
            lock (_SyncLockDeviceStatus)
            {
                System.Action updateStatus = () =>
                {
                    try
                    {
                        // An unknown deviceId leaves currentDevice null; the exception that
                        // follows is caught and logged below, and no callback fires.
                        Device currentDevice = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);

                        if (evt == (int)EventUpdateType.StartedType || evt == (int)EventUpdateType.ProgressType)
                        {
                            currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                            return;
                        }

                        if (evt == (int)EventUpdateType.CompletedType)
                        {
                            // Reconfiguring has finished, so the main firmware download starts;
                            // the state becomes Downloading only after StartDownloading has been
                            // called.
                            if ((GlobalState)state == GlobalState.ReconfiguringDone
                                && currentDevice.CurrentState == GlobalState.Reconfiguring)
                            {
                                currentDevice.StartDownloading(currentDevice.DFUFileData);

                                currentDevice.CurrentState = GlobalState.Downloading;
                                currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                            }
                            else if ((GlobalState)state == GlobalState.DoneDownload
                                && (currentDevice.CurrentState == GlobalState.Downloading || currentDevice.CurrentState == GlobalState.DownloadingVerifying))
                            {
                                // Verification starts off the form's thread, and CurrentState
                                // becomes Verifying after StartVerifying returns.
                                Task.Run(() =>
                                {
                                    currentDevice.StartVerifying();
                                    currentDevice.CurrentState = GlobalState.Verifying;
                                });
                            }
                            else if ((GlobalState)state == GlobalState.DoneVerify
                                && currentDevice.CurrentState == GlobalState.Verifying)
                            {
                                // The device must still be found at its location before any reset;
                                // otherwise the upgrade is reported as failed through
                                // CallUpdateStatus.
                                List<USBClass.DeviceProperties> deviceProperty = new List<USBClass.DeviceProperties>();
                                if (!USBClass.GetUSBDevice(currentDevice.DeviceProperties.DeviceLocation, ref deviceProperty, false, currentDevice.DeviceModel, currentDevice.DeviceModel != null))
                                {
                                    RenriVel.LogWriter.Debug("Delete device " + currentDevice.Name + " - " + currentDevice.DeviceProperties.DeviceLocation + " manually");
                                    currentDevice.CallUpdateStatus((int)GlobalState.DoneVerify, (int)EventUpdateType.ErrorType, (int)GeneralOperationResult.UpgradingFailed, false);
                                    return;
                                }

                                if (IsDeviceDisconnected(currentDevice))
                                {
                                    currentDevice.CallUpdateStatus((int)GlobalState.DoneVerify, (int)EventUpdateType.ErrorType, (int)GeneralOperationResult.UpgradingFailed, false);
                                    return;
                                }

                                // With external flash data, the device is reset into
                                // ResetReconfiguringExternalFlash when no EF key is configured or
                                // the configured key is supported; a configured but unsupported
                                // key leads to no action in this branch. Without external flash
                                // data, the device is reset and marked UpgradeCompleted.
                                if (currentDevice.EF_DFUFileData != null)
                                {
                                    bool isEFPsKeyConfigured = currentDevice.IsEFPsKeyConfigured();
                                    RenriVel.LogWriter.Debug($"Device {currentDevice.DeviceID} - EF DFU data is present, EFPsKey is {(isEFPsKeyConfigured ? "" : "not ")}configured");
                                    if (!isEFPsKeyConfigured
                                        || currentDevice.CheckEFSupport(currentDevice.EF_UpdateSettings.EFPSKey))
                                    {
                                        Task.Run(() =>
                                        {
                                            currentDevice.CurrentState = GlobalState.ResetReconfiguringExternalFlash;
                                            currentDevice.ResetDevice();
                                        });
                                    }
                                }
                                else
                                {
                                    Task.Run(() =>
                                        {
                                            currentDevice.ResetDevice();
                                            currentDevice.CurrentState = GlobalState.UpgradeCompleted;
                                        });
                                }
                            }
                            else if (((GlobalState)state == GlobalState.DoneVerify || (GlobalState)state == GlobalState.DoneVerifyExternalFlash)
                                && currentDevice.CurrentState == GlobalState.UpgradeCompleted)
                            {
                                // After the reset, the device reports a final verify stage while
                                // already UpgradeCompleted; if it is still present, the callback
                                // receives UpgradeCompleted as a completion instead of the raw
                                // stage.
                                if (IsDeviceDisconnected(currentDevice))
                                {
                                    currentDevice.CallUpdateStatus((int)GlobalState.DoneVerify, (int)EventUpdateType.ErrorType, (int)GeneralOperationResult.UpgradingFailed, false);
                                    return;
                                }

                                currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, (int)GlobalState.UpgradeCompleted, (int)EventUpdateType.CompletedType, percent, currentDevice.contextId);
                                return;
                            }
                            else if ((GlobalState)state == GlobalState.ReconfiguringExternalFlash
                                && currentDevice.CurrentState == GlobalState.ReconfiguringExternalFlash)
                            {
                                // External flash has been reconfigured, so its image download
                                // starts, the state moves to DownloadingExternalFlash and the
                                // event is forwarded.
                                currentDevice.StartDownloadingExternalFlash(currentDevice.EF_DFUFileData);
                                currentDevice.CurrentState = GlobalState.DownloadingExternalFlash;
                                currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                            }
                            else if ((GlobalState)state == GlobalState.DoneDownloadExternalFlash
                                && currentDevice.CurrentState == GlobalState.DownloadingExternalFlash)
                            {
                                // The external flash download has finished, so its verification
                                // starts on the form's thread, unlike the main image.
                                currentDevice.StartVerifyingExternalFlash();
                                currentDevice.CurrentState = GlobalState.VerifyingExternalFlash;
                                currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, percent, currentDevice.contextId);
                            }
                            else if ((GlobalState)state == GlobalState.DoneVerifyExternalFlash
                                && currentDevice.CurrentState == GlobalState.VerifyingExternalFlash)
                            {
                                // After external flash verifies, the device must still be present;
                                // then it is switched back to classic DFU off the form's thread,
                                // and a failed switch is reported as an error with percent 0.
                                if (IsDeviceDisconnected(currentDevice))
                                {
                                    currentDevice.CallUpdateStatus((int)GlobalState.DoneVerifyExternalFlash, (int)EventUpdateType.ErrorType, (int)GeneralOperationResult.UpgradingFailed, false);
                                    return;
                                }

                                Task.Run(() =>
                                {
                                    currentDevice.CurrentState = GlobalState.ResetUpdateExternalFlash;
                                    if (!currentDevice.SwitchToClassicDFU())
                                    {
                                        currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, (int)EventUpdateType.ErrorType, 0, currentDevice.contextId);
                                    }
                                });
                            }
                        }

                        if (evt == (int)EventUpdateType.ErrorType)
                        {
                            // The callback hears about the error first. The device then returns to
                            // Idle, its subscriptions are cleared and the upgrade flag is reset,
                            // so later events no longer reach the old callbacks.
                            currentDevice.updateStatusDeviceCallback?.Invoke(deviceId, state, evt, 0, currentDevice.contextId);
                            currentDevice.CurrentState = GlobalState.Idle;

                            currentDevice.ClearUpdateStatusDeviceCallbackSubscriptions();
                            currentDevice.ClearSubscriptionCallFinishDeviceCallback();
                            ResetIsUpgradeInProgress();

                            List<USBClass.DeviceProperties> deviceProperty = new List<USBClass.DeviceProperties>();
                            // If the failed device has gone, a ForceDisconnect is queued, which
                            // GetEventType reports whatever state the device is in.
                            if (!USBClass.GetUSBDevice(currentDevice.DeviceProperties.DeviceLocation, ref deviceProperty, false, currentDevice.DeviceModel, currentDevice.DeviceModel != null))
                            {
                                RenriVel.LogWriter.Debug("Delete device " + currentDevice.Name + " - " + currentDevice.DeviceProperties.DeviceLocation + " manually");
                                currentDevice.CurrentState = GlobalState.Idle;

                                EventClass.Instance.AddEvent(new WindowsEvent(RaiseEvent.ForceDisconnect, currentDevice.DeviceProperties));
                                return;
                            }

                            // Otherwise the first device waiting for an update is started, but
                            // only if its mode is ClassicDfuRBL or ClassicDfuBLE; at most one
                            // device is started per error.
                            var other = DetectedDevices.Where(x => x.device.CurrentState == GlobalState.WaitingForUpdate).FirstOrDefault();
                            if (other != null)
                            {
                                if (other.device.DeviceProperties.Mode == ModeType.ClassicDfuRBL || other.device.DeviceProperties.Mode == ModeType.ClassicDfuBLE)
                                {
                                    ClassicDFUUpgradeNext(other);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                    }
                };

                this.Invoke(updateStatus);
            }
        }

        /// <summary>
        /// Reads a whole file into memory. A null or empty name, a missing file or any read error
        /// gives null. CopyTo uses the file length as its buffer size, and a zero-length file makes
        /// that size zero, which CopyTo rejects, so an empty file also returns null.
        /// </summary>
        protected Byte[] GetFirmwareContent(string firmwareFile)
        {
            RenriVel.LogWriter.Trace("GetFirmwareContent Entering...");
            try
            {
                if (String.IsNullOrEmpty(firmwareFile))
                    return null;

                using (FileStream firmwareStream = new FileStream(firmwareFile, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    using (MemoryStream content = new MemoryStream())
                    {
                        firmwareStream.CopyTo(content, (int)(firmwareStream.Length));
                        return content.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));

                return null;

            }
            finally
            {
                RenriVel.LogWriter.Trace("GetFirmwareContent Exiting...");
            }
        }
    }
}
