/*
 * Holds one device model as a data-contract entity. Scalar fields and JSON strings are stored and
 * serialized, while NotMapped wrappers turn those strings, the icon bytes and the firmware key
 * into typed lists, a WPF image, Base64 text and select-list items for web forms. The static
 * GetCoreConfiguration narrows CoreConfigurations to those matching a vendor and product ID and,
 * when several match, picks one by substrings of its mode name and the caller's connection state.
 * AssignDeviceSettingsIndexes numbers the DeviceSettings under the core configurations;
 * GetDeviceSettingsByIndex and DeleteDeviceSettingsByIndex depend on those numbers, and a delete
 * renumbers them. The SaveIconFile and SaveDFUHelpDocumentFile methods fill the byte-array fields
 * from an upload or a file on disk.
 */
using ELLEVIOUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media.Imaging;
using System.Web;
using VelreRia.AudioTesting;
using RenriVel;
using System.Web.Mvc;
using VelreRia.DeviceOptions;

namespace VelreRia
{
    /// <summary>
    /// IsReference = true makes the data contract serializer keep object identity, so an object
    /// reached twice in the graph is written once and referenced after that, and reference cycles
    /// do not recurse without end.
    /// </summary>
    [DataContract(IsReference = true)]
    public class DeviceModel
    {
        #region DataMembers

        [DataMember]
        public int DeviceModelId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string ReleasedName { get; set; }
        [DataMember]
        public bool IsEnabled { get; set; }
        [DataMember]
        public byte[] DFUHelpDocument { get; set; }
        [DataMember]
        public virtual ICollection<DFUHelpDocumentChinese> DFUHelpDocumentChinese { get; set; }
        [DataMember]
        public string DFUHelpDocumentName { get; set; }
        [DataMember]
        public byte[] IconBytes { get; set; }
        [DataMember]
        public byte[] ReadFirmwareVersionKey { get; set; }
        [DataMember]
        public string InterfaceNumbersForHIDReportsString { get; set; }
        /// <summary>
        /// Backed only by InterfaceNumbersForHIDReportsString: each get deserializes a new list, so
        /// adding to the returned list changes nothing stored. To update it, assign a whole list
        /// back through the setter, which rewrites the string.
        /// </summary>
        [NotMapped]
        public List<int> InterfaceNumbersForHIDReports
        {
            get
            {
                return JsonHelper.DeserializeObject<List<int>>(InterfaceNumbersForHIDReportsString);
            }
            set
            {
                InterfaceNumbersForHIDReportsString = JsonHelper.SerializeObject<List<int>>(value);
            }
        }
        /// <summary>
        /// Builds a new WPF image on every get from IconBytes, with white made transparent; it
        /// returns null when there are no icon bytes or when decoding fails.
        /// </summary>
        [NotMapped]
        public BitmapImage DeviceIcon
        {
            get
            {
                try
                {
                    // A null IconBytes skips the try body and falls through to the final return
                    // null.
                    if (IconBytes != null)
                    {
                        BitmapImage img;
                        using (MemoryStream stream = new MemoryStream(IconBytes))
                        using (System.Drawing.Bitmap bitmapImage = new System.Drawing.Bitmap(stream))
                        {
                            // Every pure white pixel becomes transparent, including white inside
                            // the picture and not only the background.
                            bitmapImage.MakeTransparent(System.Drawing.Color.White);
                            using (var pngStream = new MemoryStream())
                            {
                                // The bitmap is re-encoded as PNG so that WPF decodes a format
                                // that keeps the alpha channel MakeTransparent added.
                                bitmapImage.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
                                pngStream.Position = 0;
                                img = new BitmapImage();
                                img.BeginInit();
                                img.StreamSource = pngStream;
                                // OnLoad makes EndInit decode the whole stream at once, so the
                                // image holds no link to pngStream, which the using block disposes
                                // right after.
                                img.CacheOption = BitmapCacheOption.OnLoad;
                                img.EndInit();
                            }
                        }
                        return img;
                    }
                }
                catch (Exception ex)
                {
                    // Decode errors, such as bytes that are not an image, are logged here, and the
                    // getter then returns null instead of throwing.
                    LogWriter.Error($"DeviceModel DeviceIcon: Exception. Message = {ex.Message}; StackTrace = {ex.StackTrace}");
                }
                return null;
            }
        }
        [DataMember]
        public string IconFileName { get; set; }

        /// <summary>
        /// Base64 text of the icon, never null: no icon gives an empty string, and a three-byte
        /// array gives four characters.
        /// </summary>
        [NotMapped]
        public string IconBytesString
        {
            get
            {
                if (IconBytes != null)
                {
                    return Convert.ToBase64String(IconBytes);
                }
                return string.Empty;
            }
        }
        [DataMember]
        public string FriendlyNamesString { get; set; }
        /// <summary>
        /// Same JSON round trip as InterfaceNumbersForHIDReports: edits to the returned list are
        /// lost unless the list is assigned back.
        /// </summary>
        [NotMapped]
        public List<string> FriendlyNames
        {
            get
            {
                return JsonHelper.DeserializeObject<List<string>>(FriendlyNamesString);
            }
            set
            {
                FriendlyNamesString = JsonHelper.SerializeObject<List<string>>(value);
            }
        }
        [DataMember]
        public string FriendlyNamesNotContainsString { get; set; }
        /// <summary>
        /// Also a new list per get, backed by FriendlyNamesNotContainsString; assign a whole list
        /// to change the stored text.
        /// </summary>
        [NotMapped]
        public List<string> FriendlyNamesNotContains
        {
            get { return JsonHelper.DeserializeObject<List<string>>(FriendlyNamesNotContainsString); }
            set {  FriendlyNamesNotContainsString = JsonHelper.SerializeObject<List<string>>(value); }
        }
        [DataMember]
        public string DevicePurposesString { get; set; }

        /// <summary>
        /// Deserializes DevicePurposesString on each get; the setter is the only way a changed list
        /// reaches the stored string.
        /// </summary>
        [NotMapped]
        public List<DevicePurposes> DevicePurposesList
        {
            get
            {
                return JsonHelper.DeserializeObject<List<DevicePurposes>>(DevicePurposesString);
            }
            set
            {
                DevicePurposesString = JsonHelper.SerializeObject<List<DevicePurposes>>(value);
            }
        }
        [DataMember]
        public string UrlUserManual { get; set; }
        [DataMember]
        public string UrlRegulatoryCertification { get; set; }

        /// <summary>
        /// GetCoreConfiguration, CoreConfigurationsForSettingItems and the device-settings index
        /// methods all read this collection. Only the static GetCoreConfiguration checks it for
        /// null; the others hit an exception and handle it in their catch.
        /// </summary>
        [DataMember]
        public virtual ICollection<CoreConfiguration> CoreConfigurations { get; set; }
        [DataMember]
        public virtual ICollection<AudioTest> AudioTestsList { get; set; }

        #endregion DataMembers

        /// <summary>
        /// The members from here to the constructors are NotMapped and carry no DataMember, so
        /// neither the database mapping nor the data contract serializer includes them; their
        /// values live only on this instance.
        /// </summary>
        [NotMapped]
        public List<ErrorMessage> Error { get; set; }
        [NotMapped]
        public List<CoreConfiguration> CoreConfigurationsForSetting { get; set; }
        [NotMapped]
        public List<VersionInterval> VersionIntervalsForSetting { get; set; }
        [NotMapped]
        public List<MisaniaButton> MisaniaButtonsForSetting { get; set; }
        [NotMapped]
        public List<MisaniaButtonCustomData> MisaniaButtonsForSettingEnabled { get; set; }
        [NotMapped]
        public List<DeviceOption> DeviceOptionsForSetting { get; set; }
        [NotMapped]
        public List<DeviceOptionCustomData> DeviceOptionsForSettingEnabled { get; set; }
        [NotMapped]
        public List<DeviceSubOption> StateSubOptionsForDeviceOption { get; set; }
        [NotMapped]
        public List<DeviceSubOption> ValueSubOptionsForDeviceOption { get; set; }


        /// <summary>
        /// One item per ModeType member, with the member name as both Text and Value and none
        /// preselected. A new list is built on each get, so a Selected flag set by a caller is not
        /// kept.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> Modes
        {
            get
            {
                return Enum.GetValues(typeof(ModeType)).Cast<Enum>()
                    .Select(v => new SelectListItem
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();

            }
        }
        /// <summary>
        /// Built the same way as Modes, from the ApplySettingsOption members.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> ApplySettingsOptions
        {
            get
            {
                return Enum.GetValues(typeof(ApplySettingsOption)).Cast<Enum>()
                    .Select(v => new SelectListItem
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();

            }
        }
        /// <summary>
        /// Same pattern over UserYesNoChoice members, so the form shows the enum names as choices.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> DefaultA2DPOptions
        {
            get
            {
                return Enum.GetValues(typeof(UserYesNoChoice)).Cast<Enum>()
                    .Select(v => new SelectListItem
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();

            }
        }
        /// <summary>
        /// Drop-down items for the core configurations, always led by an "Unknown" entry, so the
        /// list is never empty.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> CoreConfigurationsForSettingItems
        {
            get
            {
                var retVal = new List<SelectListItem>();
                retVal.Add(new SelectListItem()
                {
                    Text = "Unknown",
                    Value = "Unknown"
                });
                try
                {
                    // If CoreConfigurations is null or an entry throws while formatting, the empty
                    // catch keeps the items already added and drops the rest; a null collection
                    // therefore yields only "Unknown".
                    foreach (var coreConfiguration in CoreConfigurations)
                    {
                        // Text shows the hex forms joined by " - " for display. Value holds the
                        // decimal vendor ID, product ID, usage, usage page and mode separated by
                        // single spaces.
                        retVal.Add(new SelectListItem()
                        {
                            Text = $"{coreConfiguration.VendorIdHex} - {coreConfiguration.ProductIdHex} - {coreConfiguration.UsageHex} - {coreConfiguration.UsagePageHex} - {coreConfiguration.Mode}",
                            Value = $"{coreConfiguration.VendorId} {coreConfiguration.ProductId} {coreConfiguration.Usage} {coreConfiguration.UsagePage} {coreConfiguration.Mode}"
                        });
                    }
                }
                catch (Exception)
                {
                }

                return retVal;
            }
        }
        [NotMapped]
        public IList<SelectListItem> MisaniaButtonsForSettingItems { get; set; }
        [NotMapped]
        public IList<SelectListItem> DeviceOptionsForSettingItems { get; set; }
        [NotMapped]
        public IList<SelectListItem> StateSubOptionsForDeviceOptionItems { get; set; }
        [NotMapped]
        public IList<SelectListItem> ValueSubOptionsForDeviceOptionItems { get; set; }
        /// <summary>
        /// Text view of ReadFirmwareVersionKey through the Util conversions; setting it replaces
        /// the whole byte array.
        /// </summary>
        [NotMapped]
        public string ReadFirmwareVersionKeyText
        {
            get
            {
                return ELLEVIOUtils.Util.ConvertByteArrayToString(ReadFirmwareVersionKey);
            }
            set
            {
                ReadFirmwareVersionKey = Util.ConvertStringToByteArray(value);
            }
        }
        [NotMapped]
        public string InterfaceNumbersForHIDReportsWebString { get; set; }

        public DeviceModel()
        {
        }
        /// <summary>
        /// The three list arguments go through the JSON setters, so FriendlyNamesString and
        /// FriendlyNamesNotContainsString are filled here. DeviceModelId, IconFileName,
        /// DFUHelpDocumentName and the other string fields stay unset.
        /// </summary>
        public DeviceModel(string name, string releasedName, byte[] dfuHelpDocument, bool isEnabled, byte[] iconBytes, List<string> friendlyNames, List<string> friendlyNamesNotContains, ICollection<CoreConfiguration> coreConfigurations)
        {
            Name = name;
            ReleasedName = releasedName;
            DFUHelpDocument = dfuHelpDocument;
            IsEnabled = isEnabled;
            IconBytes = iconBytes;
            FriendlyNames = friendlyNames;
            FriendlyNamesNotContains = friendlyNamesNotContains;
            CoreConfigurations = coreConfigurations;
        }

        /// <summary>
        /// Passes this model to the static overload, which does the matching; an exception from
        /// that call is logged and null is returned.
        /// </summary>
        public CoreConfiguration GetCoreConfiguration(int vendorId, int productId, ELLEVIOUtils.Version fwVersion, ModeType previousMode, bool isTestEngineOpened, bool isHIDOpened)
        {
            LogWriter.Trace("Entering..");

            // The argument log has its own empty catch, so a failure while logging is ignored and
            // the lookup still runs.
            try { LogWriter.Debug($"vendorId = {vendorId.ToString()}, productId = {productId.ToString()}, isTestEngineOpened = {isTestEngineOpened.ToString()}"); } catch (Exception) { }

            try
            {
                LogWriter.Trace("Exiting.");
                return GetCoreConfiguration(this, vendorId, productId, fwVersion, previousMode, isTestEngineOpened, isHIDOpened);
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }
        [DataMember]
        public string AlwaysDiscoverableConfigurationString { get; set; }
        /// <summary>
        /// JSON wrapper over AlwaysDiscoverableConfigurationString; like the others, it returns a
        /// new list per get, so only assigning through the setter persists a change.
        /// </summary>
        [NotMapped]
        public List<AndroidAlwaysDiscoverable> AlwaysDiscoverableConfiguration
        {
            get
            {
                return JsonHelper.DeserializeObject<List<AndroidAlwaysDiscoverable>>(AlwaysDiscoverableConfigurationString);
            }
            set
            {
                AlwaysDiscoverableConfigurationString = JsonHelper.SerializeObject<List<AndroidAlwaysDiscoverable>>(value);
            }
        }
        /// <summary>
        /// Picks one CoreConfiguration of devModel for a connected device. A single vendor and
        /// product match is returned at once. With several matches, the candidate's Mode name and
        /// the flags decide which one is returned. No match or any exception gives null.
        /// </summary>
        public static CoreConfiguration GetCoreConfiguration(DeviceModel devModel, int vendorId, int productId, ELLEVIOUtils.Version fwVersion, ModeType previousMode, bool isTestEngineOpened, bool isHIDOpened)
        {
            LogWriter.Trace("Entering..");

            try { LogWriter.Debug($"vendorId = {vendorId.ToString()}, productId = {productId.ToString()}, isTestEngineOpened = {isTestEngineOpened.ToString()}"); } catch (Exception) { }

            try
            {
                // A null model or a null collection logs a warning and returns null instead of
                // throwing.
                if (devModel != null && devModel.CoreConfigurations != null)
                {
                    var coreConfs = new List<CoreConfiguration>();
                    foreach (var coreConfiguration in devModel.CoreConfigurations)
                    {
                        // Only VendorId and ProductId are compared; usage and usage page play no
                        // part in this filter.
                        if (coreConfiguration.VendorId == vendorId && coreConfiguration.ProductId == productId)
                            coreConfs.Add(coreConfiguration);
                    }
                    LogWriter.Debug("configurations count = " + coreConfs.Count.ToString());
                    // A single match is returned whatever its mode, previousMode or the open flags
                    // are.
                    if (coreConfs.Count == 1)
                    {
                        LogWriter.Debug("return " + coreConfs[0].ToString());
                        LogWriter.Trace("Exiting.");
                        return coreConfs[0];
                    }
                    else if (coreConfs.Count > 1)
                    {
                        // With several matches, each branch tests substrings of the candidate's
                        // Mode name, and the first candidate in collection order that passes wins.
                        // If none passes, control falls out to return null. Product ID 65535 takes
                        // the DFU branches; every other ID takes the branch further down.
                        if (productId == 65535)
                        {
                            // With the test engine open, the USB_DFU candidates are split by
                            // previous mode into a Custom_Commands, a Prompt or a plain variant.
                            if (isTestEngineOpened)
                            {
                                // Unknown or a Custom_Commands previous mode picks the USB_DFU
                                // mode that also names Custom_Commands.
                                if (previousMode == ModeType.Unknown || previousMode.ToString().Contains("Custom_Commands"))//USB_DFU_Custom_Commands board is in BL and we just opened the Test Engine or just connected the board
                                {
                                    foreach (var coreConfiguration in coreConfs)
                                    {
                                        if (coreConfiguration.Mode.ToString().Contains("USB_DFU"))
                                        {
                                            if (coreConfiguration.Mode.ToString().Contains("Custom_Commands"))
                                            {
                                                LogWriter.Debug("return " + coreConfiguration.ToString());
                                                LogWriter.Trace("Exiting.");
                                                return coreConfiguration;
                                            }
                                        }
                                    }
                                }
                                else if (previousMode.ToString().Contains("Prompt"))
                                {
                                    // A Prompt previous mode picks the USB_DFU mode that names
                                    // Prompt.
                                    foreach (var coreConfiguration in coreConfs)
                                    {
                                        if (coreConfiguration.Mode.ToString().Contains("USB_DFU"))
                                        {
                                            if (coreConfiguration.Mode.ToString().Contains("Prompt"))
                                            {
                                                LogWriter.Debug("return " + coreConfiguration.ToString());
                                                LogWriter.Trace("Exiting.");
                                                return coreConfiguration;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Any other previous mode gets the plain USB_DFU mode, one
                                    // naming neither Custom_Commands nor Prompt.
                                    foreach (var coreConfiguration in coreConfs)
                                    {
                                        if (coreConfiguration.Mode.ToString().Contains("USB_DFU") && !coreConfiguration.Mode.ToString().Contains("Custom_Commands") && !coreConfiguration.Mode.ToString().Contains("Prompt"))
                                        {
                                            LogWriter.Debug("return " + coreConfiguration.ToString());
                                            LogWriter.Trace("Exiting.");
                                            return coreConfiguration;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // With the test engine closed, a mode naming DFU but not USB is
                                // chosen, whatever the previous mode.
                                foreach (var coreConfiguration in coreConfs)
                                {
                                    if (coreConfiguration.Mode.ToString().Contains("DFU") && !coreConfiguration.Mode.ToString().Contains("USB"))
                                    {
                                        LogWriter.Debug("return " + coreConfiguration.ToString());
                                        LogWriter.Trace("Exiting.");
                                        return coreConfiguration;
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (isTestEngineOpened)
                            {
                                // For other product IDs with the test engine open, a USB mode that
                                // does not name DFU is chosen.
                                foreach (var coreConfiguration in coreConfs)
                                {
                                    if (coreConfiguration.Mode.ToString().Contains("USB") && !coreConfiguration.Mode.ToString().Contains("DFU"))
                                    {
                                        LogWriter.Debug("return " + coreConfiguration.ToString());
                                        LogWriter.Trace("Exiting.");
                                        return coreConfiguration;
                                    }
                                }
                            }
                            else if (!ELLEVIOUtils.Version.IsNullOrEmpty(fwVersion))
                            {
                                // A non-empty firmware version picks HID Custom_Commands before
                                // any previous-mode check, so previousMode and isHIDOpened do not
                                // matter on this path.
                                foreach (var coreConfiguration in coreConfs)
                                {
                                    if (coreConfiguration.Mode.ToString().Contains("HID"))
                                    {
                                        if (coreConfiguration.Mode.ToString().Contains("Custom_Commands"))
                                        {
                                            LogWriter.Debug("return " + coreConfiguration.ToString());
                                            LogWriter.Trace("Exiting.");
                                            return coreConfiguration;
                                        }
                                    }
                                }
                            }
                            else if ((previousMode == ModeType.Unknown || previousMode.ToString().Contains("Custom_Commands")) & isHIDOpened)
                            {
                                // Reached only with no firmware version: Unknown or a
                                // Custom_Commands previous mode with HID open picks HID
                                // Custom_Commands.
                                foreach (var coreConfiguration in coreConfs)
                                {
                                    if (coreConfiguration.Mode.ToString().Contains("HID"))
                                    {
                                        if (coreConfiguration.Mode.ToString().Contains("Custom_Commands"))
                                        {
                                            LogWriter.Debug("return " + coreConfiguration.ToString());
                                            LogWriter.Trace("Exiting.");
                                            return coreConfiguration;
                                        }
                                    }
                                }
                            }
                            else if (previousMode == ModeType.Unknown || previousMode.ToString().Contains("Prompt") || !isHIDOpened)
                            {
                                
                                // The order of these branches matters: Unknown with HID open was
                                // taken above, so here Unknown arrives only with HID closed. For
                                // example, previousMode Unknown, isHIDOpened false and no firmware
                                // version give the HID Prompt configuration, and so does any
                                // previous mode with HID closed.
                                foreach (var coreConfiguration in coreConfs)
                                {
                                    if (coreConfiguration.Mode.ToString().Contains("HID"))
                                    {
                                        if (coreConfiguration.Mode.ToString().Contains("Prompt"))
                                        {
                                            LogWriter.Debug("return " + coreConfiguration.ToString());
                                            LogWriter.Trace("Exiting.");
                                            return coreConfiguration;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Only a previous mode outside Unknown, Custom_Commands and Prompt
                                // with HID open reaches here, and it gets the plain HID mode.
                                foreach (var coreConfiguration in coreConfs)
                                {
                                    if (coreConfiguration.Mode.ToString().Contains("HID") && !coreConfiguration.Mode.ToString().Contains("Custom_Commands") && !coreConfiguration.Mode.ToString().Contains("Prompt"))//HID
                                    {
                                        LogWriter.Debug("return " + coreConfiguration.ToString());
                                        LogWriter.Trace("Exiting.");
                                        return coreConfiguration;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    LogWriter.Warn("devModel or devModel.CoreConfigurations is null");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }
        /// <summary>
        /// Numbers every DeviceSettings reachable through CoreConfigurations with consecutive
        /// indexes from 0, in the order the nested loops meet them. A settings object shared by
        /// several configurations gets one index.
        /// </summary>
        public void AssignDeviceSettingsIndexes()
        {
            LogWriter.Trace("Entering..");
            try
            {
                int index;
                foreach (var coreConfiguration in CoreConfigurations)
                {
                    foreach (var deviceSettings in coreConfiguration.DeviceSettings)
                    {
                        // The reset pass must finish before numbering starts; otherwise an index
                        // left from an earlier run would look already assigned and be kept.
                        deviceSettings.Index = -1;
                        deviceSettings.CoreConfigurations.ToList();
                    }
                }
                int parKeysCount;
                int devOptsCount;
                index = 0;
                parKeysCount = 0;
                devOptsCount = 0;
                foreach (var coreConfiguration in CoreConfigurations)
                {
                    foreach (var deviceSettings in coreConfiguration.DeviceSettings)
                    {
                        // Only an object still at -1 is numbered, so a shared one keeps its first
                        // index. For example, A holds S1 and S2 and B holds S2 and S3, which gives
                        // S1=0, S2=1, S3=2.
                        if (deviceSettings.Index == -1)
                        {
                            deviceSettings.Index = index;
                            List<CoreConfiguration> coreConfigurations = deviceSettings.CoreConfigurations.ToList();
                            index++;
                        }
                        foreach (var misaniaButton in deviceSettings.MisaniaButtons)
                        {
                            // A null button or option name throws here, and the catch then leaves
                            // every settings object not yet reached at -1.
                            parKeysCount += misaniaButton.Name.Length;
                        }
                        foreach (var deviceOption in deviceSettings.DeviceOptions)
                        {
                            devOptsCount += deviceOption.Name.Length;
                        }
                    }
                    List<string> versions = new List<string>();
                    foreach (var adkVersionInterval in coreConfiguration.AdkVersionIntervals)
                    {
                        versions.Add(adkVersionInterval.Adk.VersionString);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
            LogWriter.Trace("Exiting.");
        }
        /// <summary>
        /// Returns the first settings object with this index, walking configurations and their
        /// settings in order. The index only means something after AssignDeviceSettingsIndexes has
        /// run. No match, or a null collection caught by the catch, gives null.
        /// </summary>
        public DeviceSettings GetDeviceSettingsByIndex(int index)
        {
            LogWriter.Trace("Entering..");

            try { LogWriter.Debug($"index = {index.ToString()}"); } catch (Exception) { }

            try
            {
                foreach (var coreConfiguration in CoreConfigurations)
                {
                    foreach (var deviceSettings in coreConfiguration.DeviceSettings)
                    {
                        if (deviceSettings.Index == index)
                        {
                            LogWriter.Debug("return deviceSettings");
                            LogWriter.Trace("Exiting.");
                            return deviceSettings;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }
        /// <summary>
        /// Removes the settings with this index from every configuration that holds it, renumbers
        /// all settings, and returns true if at least one removal happened.
        /// </summary>
        public bool DeleteDeviceSettingsByIndex(int index)
        {
            LogWriter.Trace("Entering..");

            try { LogWriter.Debug($"index = {index.ToString()}"); } catch (Exception) { }

            bool retVal = false;

            try
            {
                foreach (var coreConfiguration in CoreConfigurations)
                {
                    // FirstOrDefault removes at most one entry per configuration, but a shared
                    // settings object is removed from each configuration that contains it.
                    var deviceSettings = coreConfiguration.DeviceSettings.FirstOrDefault(x => x.Index == index);
                    if (deviceSettings != null)
                    {
                        coreConfiguration.DeviceSettings.Remove(deviceSettings);
                        retVal = true;
                    }
                }
                // Renumbering closes the gap, so indexes after the deleted one shift down. In the
                // A/B example, deleting 1 (S2) turns S3 from 2 into 1, and callers holding old
                // indexes must read them again.
                AssignDeviceSettingsIndexes();
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
            LogWriter.Debug("return " + retVal.ToString());
            LogWriter.Trace("Exiting.");
            return retVal;
        }
        /// <summary>
        /// Stores an uploaded icon. A null upload only logs a warning and leaves the fields
        /// unchanged, while other failures are logged and rethrown.
        /// </summary>
        public void SaveIconFile(HttpPostedFileBase iconFile)
        {
            LogWriter.Trace("Entering..");

            try
            {
                if (iconFile != null)
                {
                    using (var targetStream = new MemoryStream())
                    {
                        // The upload is copied with the default buffer size.
                        iconFile.InputStream.CopyTo(targetStream);
                        // The uploaded bytes are kept as they are, with no format conversion;
                        // DeviceIcon decodes them later through System.Drawing.
                        IconBytes = targetStream.ToArray();
                    }
                    // The file name is stored exactly as the upload reports it, not trimmed with
                    // Path.GetFileName as the path overload does.
                    IconFileName = iconFile.FileName;
                    LogWriter.Debug("IconFileName = " + IconFileName);
                }
                else
                {
                    LogWriter.Warn("iconFile is null");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                throw;
            }

            LogWriter.Trace("Exiting.");
        }
        /// <summary>
        /// Loads an icon from disk and stores it as PNG bytes. Unlike the upload overload, it only
        /// logs an exception and does not rethrow, so a missing or unreadable file leaves the
        /// fields unchanged.
        /// </summary>
        public void SaveIconFile(string iconFilePath)
        {
            LogWriter.Trace("Entering..");

            LogWriter.Debug("iconFilePath = " + iconFilePath);

            try
            {
                // The using block disposes the image once its bytes are copied, which releases the
                // file that Image.FromFile opened.
                using (Image iconFile = Image.FromFile(iconFilePath))
                {
                    if (iconFile != null)
                    {
                        using (var targetStream = new MemoryStream())
                        {
                            // Re-encoding as PNG means IconBytes holds PNG data whatever the
                            // source format was.
                            iconFile.Save(targetStream, System.Drawing.Imaging.ImageFormat.Png);
                            IconBytes = targetStream.ToArray();
                        }
                        // Only the file name part of the path is kept, so a full path like a
                        // folder plus icon.bmp stores icon.bmp.
                        IconFileName = Path.GetFileName(iconFilePath);
                        LogWriter.Debug("IconFileName = " + IconFileName);
                    }
                    else
                    {
                        LogWriter.Warn("iconFile is null");
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            LogWriter.Trace("Exiting.");
        }
        /// <summary>
        /// Stores an uploaded help document as raw bytes along with the upload's file name. It
        /// follows the same flow as the upload overload of SaveIconFile: a null upload only logs a
        /// warning, and other errors are logged and rethrown.
        /// </summary>
        public void SaveDFUHelpDocumentFile(HttpPostedFileBase dfuHelpFile)
        {
            LogWriter.Trace("Entering..");

            try
            {
                if (dfuHelpFile != null)
                {
                    using (var targetStream = new MemoryStream())
                    {
                        dfuHelpFile.InputStream.CopyTo(targetStream);
                        DFUHelpDocument = targetStream.ToArray();
                    }
                    DFUHelpDocumentName = dfuHelpFile.FileName;
                    LogWriter.Debug("DFUHelpDocumentName = " + DFUHelpDocumentName);
                }
                else
                {
                    LogWriter.Warn("iconFile is null");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                throw;
            }

            LogWriter.Trace("Exiting.");
        }
    }
}
