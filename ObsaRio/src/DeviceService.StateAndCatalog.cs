/*
 * Tracks two process-wide busy flags, one for upgrades and one for configuration writes, each
 * guarded by its own lock, and creates the hidden singleton form that finds connected devices. The
 * constructor and the database-update handler both keep only the enabled device models, then call
 * LoadDevices. LoadDevices queues a Connect event for each found device path, then does the same
 * for Bluetooth-class devices whose vendor and product ids appear in none of those paths. A
 * database update that arrives during an upgrade is not applied at once. It sets a flag instead,
 * and ResetIsUpgradeInProgress reads and clears that flag under the lock, then replays the update.
 */
using ObsaRio.DeferredErrors;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using ObsaRio.ELLEVIOSettings;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaRio
{
    internal partial class DeviceService : System.Windows.Forms.Form, IDeviceService
    {
        /// <summary>
        /// This can be called from another thread and the Culprit is "Hit Update" button click
        /// </summary>
        public static void ResetIsUpgradeInProgress()
        {
            bool replayDbRead;
            lock (IsUpgradeInProgressLock)
            {
                IsUpgradeInProgress = false;
                UpgradingProductId = -1;
                // Reading and clearing the flag inside the same lock means that, of two racing
                // resets, only one sees true and replays the update.
                replayDbRead = PostUpgradeDbReadFlag;
                PostUpgradeDbReadFlag = false;
            }

            // The replay runs after the lock is released, so LoadDevices is not run while holding
            // it. Because IsUpgradeInProgress is now false, OnDatabaseUpdated reloads instead of
            // deferring again. Reading Instance creates the singleton if none exists yet.
            if (replayDbRead)
            {
                (Instance as DeviceService)?.OnDatabaseUpdated(Instance, new ELLEVIOServerInteraction.DatabaseUpdatedEventArgs(DataService.Instance.OperatingSystems, DataService.Instance.DeviceModels, false));
            }
        }

        public static bool IsUpgradeInProgressCheck()
        {
            lock (IsUpgradeInProgressLock)
            {
                return IsUpgradeInProgress;
            }
        }

        /// <summary>
        /// Atomic test-and-set: only the first caller gets true, and later callers get false until
        /// ResetIsUpgradeInProgress runs. It leaves UpgradingProductId untouched.
        /// </summary>
        private static bool SetUpgradeInProgress()
        {
            lock (IsUpgradeInProgressLock)
            {
                if (IsUpgradeInProgress)
                    return false;
                else
                    IsUpgradeInProgress = true;
                return true;
            }
        }

        /// <summary>
        /// This can be called from another thread and the Culprit is "Hit Update" button click
        /// </summary>
        public static void ResetIsConfigurationInProgress()
        {
            lock (IsConfigurationInProgressLock)
            {
                IsConfigurationInProgress = false;
                // The metadata is cleared under the same lock, so a following
                // SetConfigurationInProgress never sees the previous operation's callback or
                // token.
                WriteConfigurationMetaData.Clean();
            }
        }

        public static bool IsConfigurationInProgressCheck()
        {
            lock (IsConfigurationInProgressLock)
            {
                return IsConfigurationInProgress;
            }
        }

        /// <summary>
        /// Same test-and-set as SetUpgradeInProgress. The operation's metadata is stored only by
        /// the caller that wins the flag, and each such operation gets a fresh
        /// TaskCompletionSource.
        /// </summary>
        private static bool SetConfigurationInProgress(SetHeadsetConfigurationByDeviceCallback deviceCallback, string configuration, ulong context, CancellationToken? token)
        {
            lock (IsConfigurationInProgressLock)
            {
                if (IsConfigurationInProgress)
                    return false;
                else
                    IsConfigurationInProgress = true;

                // Set the configuration meta data
                WriteConfigurationMetaData.DeviceCallback = deviceCallback;
                WriteConfigurationMetaData.Configuration = configuration;
                WriteConfigurationMetaData.Context = context;
                WriteConfigurationMetaData.CancellationToken = token;
                WriteConfigurationMetaData.WriteConfigurationTcs = new TaskCompletionSource<DeviceServiceOperationResult>();
                return true;
            }
        }

        /// <summary>
        /// Value in milliseconds, 60000 being 60 seconds.
        /// </summary>
        public int OpenTestEngineDefaultTimeout => 60000;
        /// <summary>
        /// True only when the catalog is non-null and non-empty. For example, if every model is
        /// disabled, the filtered list is empty and this yields false.
        /// </summary>
        bool _DatabaseAvailable => _DeviceModelCatalog != null && _DeviceModelCatalog.Count > 0;
        /// <summary>
        /// Each read calls GetAvailableDevices again rather than returning a cached array.
        /// </summary>
        IEnumerable<Device> _AvailableDevices { get { GetAvailableDevices(out Device[] devices); return devices; } }
        ConfigurationModel _Configuration => ConfigManager.Instance.Configuration;

        private List<DiscoverableDevice> DetectedDevices = new List<DiscoverableDevice>();
        private Guid _DeviceClass = WinUsb.HIDGuid;

        public DeviceService()
        {
            RenriVel.LogWriter.Trace($"DeviceService Constructor Entering...");
            // The attach and detach handlers are hooked before LoadDevices runs below.
            this.DeviceAttachedEvent += new Action<Device>(DeviceAttachedHandler);
            this.DeviceDetachedEvent += new Action<Device>(DeviceDetachedHandler);
            // The catalog is filtered before the update subscription and the initial LoadDevices,
            // so both see enabled models only. If DeviceModels is null, the catalog stays null.
            _DeviceModelCatalog = DataService.Instance.DeviceModels?.Where(dm => dm.IsEnabled)?.ToList();
            DataService.Instance.DatabaseUpdated += OnDatabaseUpdated;

            // Call CleanupCache on background thread
            Task.Run(() => CleanupCache());

            // Runs synchronously on the constructing thread while CleanupCache may still be
            // running on the thread pool.
            LoadDevices();
            RenriVel.LogWriter.Trace($"DeviceService Constructor Exiting...");
        }

        /// <summary>
        /// Double-checked locking, so that racing threads create only one form. Show followed by
        /// Hide makes the form create its window, then leaves it borderless, out of the taskbar and
        /// invisible.
        /// </summary>
        internal static IDeviceService Instance
        {
            get
            {
                if (_Instance == null)
                {
                    lock (_SyncLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new DeviceService();
                            _Instance.Show();
                            _Instance.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                            _Instance.ShowInTaskbar = false;
                            _Instance.Hide();
                        }
                    }
                }
                return _Instance;
            }
        }

        private void OnDatabaseUpdated(object sender, ELLEVIOServerInteraction.DatabaseUpdatedEventArgs args)
        {
            bool upgrading;
            lock (IsUpgradeInProgressLock)
            {
                upgrading = IsUpgradeInProgress;
                // During an upgrade, the update is only remembered, to be replayed by
                // ResetIsUpgradeInProgress.
                if (upgrading)
                    PostUpgradeDbReadFlag = true;
            }
            if (upgrading == false)
            {
                // The catalog reference is replaced wholesale, never modified in place.
                _DeviceModelCatalog = DataService.Instance.DeviceModels?.Where(dm => dm.IsEnabled)?.ToList();
                LoadDevices();
            }
        }

        internal void LoadDevices()
        {
            RenriVel.LogWriter.Trace($"LoadDevices Entering...");

            try
            {
                // Get devices which are already device plugged-in(previously)
                List<string> devicePaths = FindConnectedDevices();
                // Notify the found devices as attached
                foreach (string devicePath in devicePaths)
                {
                    RenriVel.LogWriter.Debug($"found device: {devicePath}");
                    // Every path found gets a Connect event, whether or not it matches a catalog
                    // model; ELLEVIOUsbViewManager.GetDevice receives the catalog and availability
                    // flag.
                    EventClass.Instance.AddEvent(new WindowsEvent(RaiseEvent.Connect, ELLEVIOUsbViewManager.GetDevice(devicePath, _DeviceModelCatalog, _DatabaseAvailable)));
                }

                // Send attached events for devices which were plugged-in before WinUSB registration
                List<USBClass.DeviceProperties> mDeviceList = new List<USBClass.DeviceProperties>();
                USBClass.GetAllELLEVIODevices(ref mDeviceList, false, _DeviceModelCatalog, _DatabaseAvailable);
                // An empty or null Bluetooth scan ends the method early. The Connect events for
                // paths queued above are kept.
                if (mDeviceList == null || mDeviceList.Count == 0)
                {
                    RenriVel.LogWriter.Debug($"devices list is null or empty");
                    return;
                }

                foreach (USBClass.DeviceProperties deviceProperties in mDeviceList)
                {
                    // capture only bluetooth class
                    if (deviceProperties.DeviceClass.Equals("Bluetooth"))
                    {
                        bool foundDevice = false;
                        foreach (string devicePath in devicePaths)
                        {
                            // A Bluetooth device counts as already reported when one lowercase
                            // path contains both its vendor and product ids as text. For example,
                            // with vendor 1234 and product 5678, a path containing both strings
                            // suppresses the event.
                            if (devicePath.ToLower().Contains(deviceProperties.VendorId.ToString().ToLower()))
                            {
                                if (devicePath.ToLower().Contains(deviceProperties.ProductId.ToString().ToLower()))
                                {
                                    foundDevice = true;
                                    break;
                                }
                            }
                        }
                        if (!foundDevice)
                        {
                            RenriVel.LogWriter.Debug($"found bluetooth device: {deviceProperties.DevicePath}");
                            EventClass.Instance.AddEvent(new WindowsEvent(RaiseEvent.Connect, deviceProperties));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and published as a deferred error instead of thrown, so the
                // constructor still completes.
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
                DeferredErrorNotifier.PublishErrorMessage(GeneralOperationResult.LoadDevicesFailed.ToSdkOperationResult());
            }
            finally
            {
                RenriVel.LogWriter.Trace($"LoadDevices Exiting...");
            }
        }

    }
}
