/*
 * Holds one connected headset: the plain properties are what gets written to XML, while the
 * [XmlIgnore] members hold the working state of catalogue model, firmware images, update state and
 * callbacks. Every hardware call goes through DevicePath, taken from DeviceProperties, either to
 * GenericHid for HID reports or to a test engine for PS keys. Configuration checks and writes
 * share the two Apply helpers, so "is set" means "applying it would change nothing". Firmware
 * stages run on worker tasks through one lazily made DFU engine, whose reports come back as
 * UpdateStatus events. The switch to DFU mode starts a one-shot timer that must be ended through
 * ResetSwitchToDfuDeviceResetTimer once the device returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Xml.Serialization;
using BlueCreationWrappers;
using DFU_CLI;
using ELLEVIOUtils.Configuration;
using ObsaRio.ELLEVIOGenericHidLibrary;
using ObsaRio.ELLEVIOInterfaces;
using RenriVel;
using VelreRia;
using Version = ELLEVIOUtils.Version;
using static ObsaRio.USBClass;

namespace ObsaRio
{
    /// <summary>
    /// A connected headset as the SDK tracks it. The SDK sends it to the client as XML, which holds
    /// the identity, firmware version, battery level and USB properties; the rest is the SDK's own
    /// working state: the catalogue model, the update in progress with its callbacks, and the
    /// firmware data. The device is reached through its HID reports, the PS keys of its chip (test
    /// engine) and, for firmware, the DFU engine.
    /// </summary>
    public class Device : IDevice
    {
        /// <summary>Time a device has to come back in DFU mode after it was told to switch.</summary>
        private const double SwitchToDfuTimeoutMs = 60000;

        /// <summary>
        /// Multicast: each SubscribeFinishCallbackEvent adds another handler, so a callback
        /// subscribed twice is invoked twice; clearing sets it to null.
        /// </summary>
        private UpdateDeviceCallback finishDeviceCallback;
        /// <summary>
        /// Made on first use by Engine() and then reused, so its status handler is attached only
        /// once per Device.
        /// </summary>
        private DFUEngineWrapper dfuEngine;
        /// <summary>
        /// Non-null only while a switch to DFU mode is being waited for.
        /// </summary>
        private Timer switchToDfuDeviceResetTimer;

        public int DeviceID { get; set; }
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public string FWVersion { get; set; }
        /// <summary>
        /// Stays -1 until something assigns it; ReadBatteryLevelFromHid returns its reading without
        /// storing it here.
        /// </summary>
        public int BatteryLevel { get; set; } = -1;
        /// <summary>
        /// ReadMacAddress keeps the previous value when the HID read returns null.
        /// </summary>
        public string MacAddress { get; set; }
        public DeviceProperties DeviceProperties { get; set; }

        /// <summary>
        /// DeviceIsUpdating compares this by numeric range, so the order of GlobalState members
        /// matters.
        /// </summary>
        [XmlIgnore] public GlobalState CurrentState { get; set; }
        [XmlIgnore] public bool IsDisconnectLastReceived { get; set; }
        [XmlIgnore] public List<DeviceProperties> interfaceList { get; set; }
        [XmlIgnore] public DeviceModel DeviceModel { get; set; }
        [XmlIgnore] public byte[] DFUFileData { get; set; }
        [XmlIgnore] public byte[] EF_DFUFileData { get; set; }
        [XmlIgnore] internal EFUpdateSettings EF_UpdateSettings { get; set; }
        [XmlIgnore] public byte? EFLastPartition { get; set; }
        [XmlIgnore] public ulong contextId { get; set; }
        /// <summary>
        /// A public multicast field: SubscribeUpdateStatusCallbackEvent adds with += and
        /// ClearUpdateStatusDeviceCallbackSubscriptions sets it to null.
        /// </summary>
        [XmlIgnore] public UpdateStatusCallback updateStatusDeviceCallback;

        /// <summary>Stage reports of the DFU engine: device ID, state, event type, percent.</summary>
        public event Action<int, int, int, int> UpdateStatus;

        /// <summary>
        /// Raised from the HID listener with each level it reports; the handler is not what sets
        /// BatteryLevel.
        /// </summary>
        public event Action<int> BatteryLevelDataReceived;

        [XmlIgnore]
        public CoreConfiguration CurrentCoreConfiguration => DeviceModel?.CoreConfigurations?.FirstOrDefault(c =>
            c.VendorId == DeviceProperties?.VendorId && c.ProductId == DeviceProperties.ProductId);

        [XmlIgnore]
        public DeviceSettings CurrentDeviceSettings => CurrentCoreConfiguration?.GetDeviceSettings(new Version(FWVersion));

        [XmlIgnore]
        public Adk CurrentADK => CurrentCoreConfiguration?.GetAdk(new Version(FWVersion));

        private string DevicePath => DeviceProperties?.DevicePath;

        #region Update callbacks

        /// <summary>
        /// Same handler added twice fires twice.
        /// </summary>
        public void SubscribeUpdateStatusCallbackEvent(UpdateStatusCallback callback) => updateStatusDeviceCallback += callback;

        public void ClearUpdateStatusDeviceCallbackSubscriptions() => updateStatusDeviceCallback = null;

        public void SubscribeFinishCallbackEvent(UpdateDeviceCallback callback) => finishDeviceCallback += callback;

        public void ClearSubscriptionCallFinishDeviceCallback() => finishDeviceCallback = null;

        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        public void CallFinishDeviceCallback(int resultCode, string device, ulong context) => finishDeviceCallback?.Invoke(resultCode, device, context);

        /// <summary>Raises UpdateStatus for this device, on a worker thread when runAsync is set.</summary>
        public void CallUpdateStatus(int state, int eventType, int percent, bool runAsync)
        {
            // DeviceID is read when the delegate runs, which for runAsync is on a pool thread
            // after this method has returned.
            Action raise = () => UpdateStatus?.Invoke(DeviceID, state, eventType, percent);
            // The async path does not wait, so reports raised this way may reach handlers out of
            // order.
            if (runAsync)
                Task.Run(raise);
            else
                raise();
        }

        /// <summary>
        /// Counts every GlobalState from Reconfiguring through WaitingForUpdate, minus
        /// ApplyChanges, as updating; inserting or moving states in that enum changes the result.
        /// </summary>
        public bool DeviceIsUpdating() => CurrentState >= GlobalState.Reconfiguring && CurrentState <= GlobalState.WaitingForUpdate && CurrentState != GlobalState.ApplyChanges;

        /// <summary>
        /// False when DeviceProperties is null.
        /// </summary>
        public bool IsPSKeysModeType() => DeviceProperties?.Mode == ModeType.PSKeysMode || DeviceProperties?.Mode == ModeType.PSKeysModeNoOCS;

        #endregion

        #region HID reports

        /// <summary>
        /// Each battery level the listener reports is forwarded to BatteryLevelDataReceived.
        /// </summary>
        public void StartListeningForHidData() => GenericHid.StartListening(DevicePath, level => BatteryLevelDataReceived?.Invoke(level));

        public Version GetCurrentFirmwareVersion()
        {
            string version = GenericHid.ReadFirmwareVersion(DevicePath);
            // A null or empty reply gives null rather than a Version.
            return string.IsNullOrEmpty(version) ? null : new Version(version);
        }

        public void ReadMacAddress() => MacAddress = GenericHid.ReadMacAddress(DevicePath) ?? MacAddress;

        /// <summary>Asks the headset for its battery level; the answer also reaches BatteryLevelDataReceived.</summary>
        public int ReadBatteryLevelFromHid() => GenericHid.ReadBatteryLevel(DevicePath);

        public int GetBatteryLevel() => BatteryLevel;

        /// <summary>
        /// The whole register block; ApplyConfiguration treats null as a failed read.
        /// </summary>
        public byte[] ReadConfigurationHID() => GenericHid.ReadRegisters(DevicePath);

        public bool ResetConfigurationToDefault() => GenericHid.RestoreDefaults(DevicePath);

        #endregion

        #region Configuration

        /// <summary>
        /// True when the text is a name/value configuration whose every option the current ADK
        /// knows. jsonFormatValid tells whether the text could be read at all.
        /// </summary>
        public bool IsConfigurationValid(string configuration, bool isSimplifiedConfigurationType, out bool jsonFormatValid)
        {
            ConfigSet configSet;
            try
            {
                // Any exception while reading the text is taken as an unreadable format.
                configSet = ConfigSet.FromJsonNameValue(configuration);
                jsonFormatValid = true;
            }
            catch (Exception)
            {
                jsonFormatValid = false;
                return false;
            }
            // Readable text with no settings, or no ADK for the current firmware, is invalid while
            // jsonFormatValid stays true.
            if (CurrentADK == null || !configSet.Settings.Any())
                return false;
            // The BP button setting is matched under the default name it is written with.
            string bpButtonName = DataService.Instance.GetBPButtonConfigurationName();
            // Only the key is renamed; the value is kept, so the ADK entry is looked up under the
            // default button name.
            var options = configSet.Settings.Select(o => o.Key == bpButtonName ? new KeyValuePair<string, string>(ConfigurationDefinitions.DefaultBPButtonConfigName, o.Value) : o);
            // Every option must match at least one entry of the chosen list, HID or PS key; a null
            // list makes every option fail.
            return options.All(option => isSimplifiedConfigurationType
                ? CurrentADK.HIDConfigurations?.Any(c => c.HasMatch(option)) == true
                : CurrentADK.Configurations?.Any(c => c.HasMatch(option)) == true);
        }

        /// <summary>The register bytes that a HID configuration sets: its whole data, or one byte at its shift.</summary>
        private static byte[] Apply(HIDConfiguration conf, byte[] registers)
        {
            // Works on a copy, so IsConfigurationSet can compare the result against the untouched
            // input.
            byte[] result = (byte[])registers.Clone();
            // With RegBytes the block is written from Reg, e.g. Reg 4 and two bytes overwrite
            // indexes 4 and 5; otherwise the mask of ByteValue is applied to the single byte at
            // Reg + ByteShift.
            if (conf.RegBytes != null && conf.RegBytes.Length > 0)
                Array.Copy(conf.RegBytes, 0, result, conf.Reg, conf.RegBytes.Length);
            else
                result[conf.Reg + conf.ByteShift] = (byte)ByteData.ApplyMaskInt(result[conf.Reg + conf.ByteShift], conf.ByteValue);
            return result;
        }

        /// <summary>The PS key words that a configuration sets: the entire key, or one word at its shift.</summary>
        private static ushort[] Apply(Configuration conf, ushort[] words)
        {
            // Returns the configuration's own array, so the whole key becomes exactly PSKeyUInts.
            if (conf.Method == ConfigurationMethod.EntirePSKey)
                return conf.PSKeyUInts;
            // A null read is treated as an empty key, and the key is padded with zero words up to
            // WordShift: two words with WordShift 4 become five.
            var result = (words ?? new ushort[0]).ToList();
            while (result.Count <= conf.WordShift)
                result.Add(0);
            result[conf.WordShift] = (ushort)WordData.ApplyMaskInt(result[conf.WordShift], conf.WordValue);
            return result.ToArray();
        }

        public bool IsConfigurationSet(HIDConfiguration conf, byte[] fullConfigHidData, out byte[] data)
        {
            // data is the caller's array itself, set even when the result is false.
            data = fullConfigHidData;
            if (fullConfigHidData == null)
                return false;
            // For a register block, set means applying it changes nothing; for a single byte,
            // CheckMask tests the byte at Reg + ByteShift.
            return conf.RegBytes?.Length > 0
                ? Apply(conf, fullConfigHidData).SequenceEqual(fullConfigHidData)
                : ByteData.CheckMask(fullConfigHidData[conf.Reg + conf.ByteShift], conf.ByteValue);
        }

        public bool IsConfigurationSet(Configuration conf, uint devHandle, TestEngineWrapper testEngine, out byte[] data)
        {
            data = null;
            // A failed read returns false with data still null.
            if (!testEngine.PsRead(devHandle, conf.PSKey, out ushort[] words))
                return false;
            // Each word becomes two bytes in the machine's byte order.
            data = words.SelectMany(BitConverter.GetBytes).ToArray();
            // In single-word methods a key shorter than WordShift + 1 words counts as not set.
            if (conf.Method != ConfigurationMethod.EntirePSKey)
                return words.Length > conf.WordShift && WordData.CheckMask(words[conf.WordShift], conf.WordValue);
            // Since Apply returns PSKeyUInts here, this checks that the key equals that array word
            // for word.
            return Apply(conf, words).SequenceEqual(words);
        }

        public bool ApplyConfiguration(HIDConfiguration conf, string value)
        {
            // Read-modify-write: the full block is read, one setting changed, and the whole block
            // written back from offset 0.
            byte[] registers = ReadConfigurationHID();
            return registers != null && GenericHid.WriteRegisters(DevicePath, 0, Apply(conf, registers));
        }

        public bool ApplyConfiguration(Configuration conf, string value, uint devHandle, TestEngineWrapper testEngine)
        {
            // The read's result is not checked; whatever it leaves in words goes to Apply, which
            // treats null as an empty key.
            testEngine.PsRead(devHandle, conf.PSKey, out ushort[] words);
            return testEngine.PsWrite(devHandle, conf.PSKey, Apply(conf, words));
        }

        #endregion

        #region External flash PS keys

        /// <summary>
        /// False when there are no settings or the key number is 0 or less.
        /// </summary>
        public bool IsEFPsKeyConfigured() => EF_UpdateSettings?.EFPSKey > 0;

        public bool IsEFVersionPsKeyConfigured() => EF_UpdateSettings?.EFVersionPSKey > 0;

        /// <summary>The chip supports external flash when its EF PS key can be read.</summary>
        public bool CheckEFSupport(int efPsKey) => WithTestEngine((engine, handle) => engine.PsRead(handle, efPsKey, out _));

        public byte? GetLastPartition(int unitAddress)
        {
            byte? lastPartition = null;
            // The delegate always returns true, so lastPartition is null when the engine cannot
            // open, the read fails or the key has no words.
            WithTestEngine((engine, handle) =>
            {
                if (engine.PsRead(handle, unitAddress, out ushort[] words) && words.Length > 0)
                    lastPartition = (byte)words[0];
                return true;
            });
            // Stored even when null, which clears an earlier value.
            EFLastPartition = lastPartition;
            return lastPartition;
        }

        public bool SetLastPartition(int unitAddress, byte lastPartition) =>
            WithTestEngine((engine, handle) => engine.PsWrite(handle, unitAddress, new ushort[] { lastPartition }));

        private bool WithTestEngine(Func<TestEngineWrapper, uint, bool> action)
        {
            var engine = new TestEngineWrapper();
            // A handle of 0 means the open failed; nothing is closed in that case.
            uint handle = engine.TryOpenTestEngine(DevicePath);
            if (handle == 0)
                return false;
            try
            {
                return action(engine, handle);
            }
            finally
            {
                // Runs even if the action throws, so each opened handle is closed.
                engine.CloseTestEngine(handle);
            }
        }

        #endregion

        #region Firmware (DFU engine)

        /// <summary>Tells the headset to restart in DFU mode and starts waiting for it to come back.</summary>
        public bool SwitchToClassicDFU()
        {
            // Only one wait runs per device; an earlier timer is dropped before a new one starts.
            switchToDfuDeviceResetTimer?.Dispose();
            // AutoReset false makes it fire once, 60 seconds after start.
            switchToDfuDeviceResetTimer = new Timer(SwitchToDfuTimeoutMs) { AutoReset = false };
            switchToDfuDeviceResetTimer.Elapsed += (s, e) =>
            {
                // Runs on a pool thread and reports an error in the Reconfiguring state with 0
                // percent.
                LogWriter.Error($"Device ID={DeviceID} did not come back in DFU mode.");
                CallUpdateStatus((int)Updater.Common.Enums.Sdk.State.Reconfiguring, (int)EventUpdateType.ErrorType, 0, false);
            };
            // Started before the command is sent, so a device that returns during the call already
            // finds a timer to end.
            switchToDfuDeviceResetTimer.Start();
            if (GenericHid.SwitchToDfu(DevicePath))
                return true;
            // When the command fails the wait is ended, so no timeout error is reported later.
            ResetSwitchToDfuDeviceResetTimer();
            return false;
        }

        /// <summary>The device is back in DFU mode: the wait ends.</summary>
        public void ResetSwitchToDfuDeviceResetTimer()
        {
            // Does nothing when no wait is running.
            switchToDfuDeviceResetTimer?.Stop();
            switchToDfuDeviceResetTimer?.Dispose();
            switchToDfuDeviceResetTimer = null;
        }

        public bool ResetDevice() => GenericHid.Reset(DevicePath);

        /// <summary>
        /// The flag is set through the type, not on this device's engine.
        /// </summary>
        public void AbortUpdate() => DFUEngineWrapper.isAbortUpdate = true;

        /// <summary>The engine of this device, made on first use; its stage reports become UpdateStatus events.</summary>
        private DFUEngineWrapper Engine()
        {
            if (dfuEngine == null)
            {
                dfuEngine = new DFUEngineWrapper();
                // Engine reports are raised synchronously on the thread the engine calls from.
                dfuEngine.ManagedCallbackEvent += status => CallUpdateStatus(status.State, status.Event, status.Percent, false);
            }
            return dfuEngine;
        }

        private unsafe void RunWithImage(byte[] image, byte[] erase, Action<IntPtr, long, IntPtr, long> stage)
        {
            // Returns at once; the stage runs on a pool task and its exceptions never reach the
            // caller.
            Task.Run(() =>
            {
                // The arrays stay pinned for the stage call; a null or empty array gives a null
                // pointer and length 0.
                fixed (byte* data = image)
                fixed (byte* eraseData = erase)
                {
                    stage((IntPtr)data, image?.Length ?? 0, (IntPtr)eraseData, erase?.Length ?? 0);
                }
            });
        }

        /// <summary>
        /// The last argument tells the engine whether an erase image was passed.
        /// </summary>
        public unsafe void StartReconfiguring(byte[] dfuFile, byte[] eraseFile = null) =>
            RunWithImage(dfuFile, eraseFile, (data, length, erase, eraseLength) =>
                Engine().StartReconfiguring(DevicePath, (byte*)data, length, (byte*)erase, eraseLength, eraseFile != null));

        public unsafe void StartDownloading(byte[] dfuFile, byte[] eraseFile = null) =>
            RunWithImage(dfuFile, eraseFile, (data, length, erase, eraseLength) =>
                Engine().StartDownloading(DevicePath, (byte*)data, length, (byte*)erase, eraseLength, eraseFile != null));

        /// <summary>
        /// Runs on the caller's thread, unlike the stages that take an image.
        /// </summary>
        public void StartVerifying() => Engine().StartVerifying(DevicePath);

        /// <summary>
        /// External flash stages take no erase image, so only the image is pinned.
        /// </summary>
        public unsafe void StartReconfiguringExternalFlash(byte[] externalFlashFile) =>
            RunWithImage(externalFlashFile, null, (data, length, erase, eraseLength) =>
                Engine().StartReconfiguringExternalFlash(DevicePath, (byte*)data, length));

        public unsafe void StartDownloadingExternalFlash(byte[] externalFlashFile) =>
            RunWithImage(externalFlashFile, null, (data, length, erase, eraseLength) =>
                Engine().StartDownloadingExternalFlash(DevicePath, (byte*)data, length));

        public void StartVerifyingExternalFlash() => Engine().StartVerifyingExternalFlash(DevicePath);

        #endregion
    }
}
