/*
 * Represents one set of device configuration values that is both a WCF data contract and, through
 * its NotMapped attributes, a persisted entity. Lists and nested collections are stored as strings
 * in serialized members, and unmapped typed properties convert them through JsonHelper: each read
 * deserializes the string again, and each assignment replaces it. The class also derives text for
 * display and a select list of ApplySettingsOption values for an MVC view. CopyFields moves values
 * from another instance, sharing its button and option entities rather than duplicating them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using System.Runtime.Serialization;
using ELLEVIOUtils;
using VelreRia.DeviceOptions;

namespace VelreRia
{
    /// <summary>
    /// IsReference makes the DataContractSerializer write an object met more than once as a
    /// reference to its first occurrence, so shared or cyclic entity graphs can be serialized.
    /// </summary>
    [DataContract(IsReference = true)]
    public class DeviceSettings
    {
        [DataMember]
        public int DeviceSettingsId { get; set; }

        [DataMember]
        public ApplySettingsOption ApplySettingsOption { get; set; }

        [DataMember]
        public bool IsDisplayIfHIDDevice { get; set; }

        [DataMember]
        public bool HasClearPairingMemory { get; set; }

        [DataMember]
        public bool HasA2DPCfg { get; set; }

        [DataMember]
        public bool HasMultipointCfg { get; set; }

        [DataMember]
        public bool HasBackupRestore { get; set; }

        [DataMember]
        public bool IsDefaultSettings { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public UserYesNoChoice DefaultA2DPChoice { get; set; }

        [DataMember]
        public UserYesNoChoice DefaultMultipointChoice { get; set; }

        [DataMember]
        public String VersionIntervalsString { get; set; }

        /// <summary>
        /// Each get deserializes VersionIntervalsString into a new list, so adding to or editing
        /// the returned list leaves the string unchanged; the whole list must be assigned back, as
        /// AddVersionInterval does. IgnoreDataMember keeps the list out of serialization, so only
        /// the string travels.
        /// </summary>
        [NotMapped]
        [IgnoreDataMember]
        public List<VersionInterval> VersionIntervals
        {
            get { return JsonHelper.DeserializeObject<List<VersionInterval>>(VersionIntervalsString); }
            set { VersionIntervalsString = JsonHelper.SerializeObject(value); }
        }

        [DataMember]
        public String DFUFileNameFormatString { get; set; }

        /// <summary>
        /// Each inner collection holds one group of name-format strings; the read-modify-assign
        /// rule of VersionIntervals applies here too.
        /// </summary>
        [NotMapped]
        [IgnoreDataMember]
        public ICollection<ICollection<String>> DFUFileNameFormat
        {
            get { return JsonHelper.DeserializeObject<ICollection<ICollection<String>>>(DFUFileNameFormatString); }
            set { DFUFileNameFormatString = JsonHelper.SerializeObject(value); }
        }

        [DataMember]
        public String EraseFileNameFormatString { get; set; }
        /// <summary>
        /// Kept as a string like DFUFileNameFormat, with the same need to assign the whole value
        /// back after a change.
        /// </summary>
        [NotMapped]
        [IgnoreDataMember]
        public ICollection<ICollection<String>> EraseFileNameFormat
        {
            get { return JsonHelper.DeserializeObject<ICollection<ICollection<String>>>(EraseFileNameFormatString); }
            set { EraseFileNameFormatString = JsonHelper.SerializeObject(value); }
        }

        [DataMember]
        public String MisaniaButtonsEnabledString { get; set; }

        /// <summary>
        /// Works like the other string-backed collections: edits to the returned collection are
        /// lost unless it is assigned back.
        /// </summary>
        [NotMapped]
        [IgnoreDataMember]
        public ICollection<MisaniaButtonCustomData> MisaniaButtonsEnabled
        {
            get { return JsonHelper.DeserializeObject<ICollection<MisaniaButtonCustomData>>(MisaniaButtonsEnabledString); }
            set { MisaniaButtonsEnabledString = JsonHelper.SerializeObject(value); }
        }

        [DataMember]
        public String DeviceOptionsEnabledString { get; set; }

        /// <summary>
        /// Works like MisaniaButtonsEnabled, but serializes DeviceOptionCustomData items into
        /// DeviceOptionsEnabledString.
        /// </summary>
        [NotMapped]
        [IgnoreDataMember]
        public ICollection<DeviceOptionCustomData> DeviceOptionsEnabled
        {
            get { return JsonHelper.DeserializeObject<ICollection<DeviceOptionCustomData>>(DeviceOptionsEnabledString); }
            set { DeviceOptionsEnabledString = JsonHelper.SerializeObject(value); }
        }

        /// <summary>
        /// The four description strings are stored as they are, with no conversion. The long
        /// constructor never sets them, so only direct assignment or CopyFields gives them a value.
        /// </summary>
        [DataMember]
        public String A2DPOptionDescription
        {
            get;
            set;
        }

        [DataMember]
        public String MultipointOptionDescription
        {
            get;
            set;
        }

        [DataMember]
        public String ClearPairingMemoryOptionDescription
        {
            get;
            set;
        }

        [DataMember]
        public String RestoreOptionDescription
        {
            get;
            set;
        }

        /// <summary>
        /// These relationships are real collections, not strings, so in-place changes to them take
        /// effect. CopyFields replaces MisaniaButtons and DeviceOptions but leaves
        /// CoreConfigurations untouched.
        /// </summary>
        [DataMember]
        public virtual ICollection<CoreConfiguration> CoreConfigurations { get; set; }

        [DataMember]
        public virtual ICollection<MisaniaButton> MisaniaButtons { get; set; }

        [DataMember]
        public virtual ICollection<DeviceOption> DeviceOptions { get; set; }

        /// <summary>
        /// Index has no DataMember, so inside this DataContract it is neither stored nor serialized
        /// and lives only on the instance.
        /// </summary>
        [NotMapped]
        public int Index { get; set; }

        [NotMapped]
        public IList<SelectListItem> ApplySettingsOptions
        {
            get
            {
                // Yields one item per enum value, using its name as both text and value, and marks
                // only the value equal to the current ApplySettingsOption as selected. For an enum
                // with values X and Y and a current value of Y, the result is X unselected, then Y
                // selected.
                return Enum.GetValues(typeof(ApplySettingsOption))
                    .Cast<Enum>()
                    .Select(v => new SelectListItem { Selected = v.Equals(ApplySettingsOption), Text = v.ToString(), Value = v.ToString() })
                    .ToList();
            }
        }

        [NotMapped]
        public String CoreConfigurationsDisplayStr
        {
            get
            {
                {
                    StringBuilder myBuilder = new StringBuilder();

                    // A null collection yields an empty string rather than an error.
                    if (CoreConfigurations != null)
                    {
                        foreach (CoreConfiguration coreCfg in CoreConfigurations)
                        {
                            myBuilder.Append(coreCfg).Append(";");
                        }

                        // Each entry was followed by ";", so the final separator is trimmed;
                        // entries rendered as "a" and "b" give "a;b". An empty collection has no
                        // separator to trim, which is why Any is checked first.
                        if (CoreConfigurations.Any())
                        {
                            myBuilder.Remove(myBuilder.Length - 1, 1);
                        }
                    }

                    return myBuilder.ToString();
                }
            }
        }

        [NotMapped]
        public String VersionIntervalsDisplayStr
        {
            get
            {
                StringBuilder myBuilder = new StringBuilder();

                // The local copy avoids deserializing VersionIntervalsString again for the loop
                // and for the Any check.
                List<VersionInterval> versionIntervals = VersionIntervals;
                if (versionIntervals != null)
                {
                    foreach (VersionInterval verInt in versionIntervals)
                    {
                        myBuilder.Append(verInt).Append("; ");
                    }

                    if (versionIntervals.Any())
                    {
                        // The separator here is two characters, "; ", so two are removed;
                        // intervals rendered as "a" and "b" give "a; b".
                        myBuilder.Remove(myBuilder.Length - 2, 2);
                    }
                }

                return myBuilder.ToString();
            }
        }

        /// <summary>
        /// Builds a new list from the stored intervals plus i, then assigns it so the setter
        /// rewrites VersionIntervalsString. Adding through the getter instead would change only a
        /// temporary list. It always returns true.
        /// </summary>
        public bool AddVersionInterval(VersionInterval i)
        {
            List<VersionInterval> list = new List<VersionInterval>();
            if (VersionIntervals != null)
            {
                list.AddRange(VersionIntervals);
            }

            list.Add(i);

            VersionIntervals = list;

            return true;
        }

        public DeviceSettings()
        {
        }

        /// <summary>
        /// DefaultA2DPChoice, DefaultMultipointChoice and the four description strings are not
        /// parameters and keep their defaults. Three parameters share names with the properties,
        /// which is why those assignments use this.
        /// </summary>
        public DeviceSettings(
            ApplySettingsOption applySettingsOption,
            bool isDisplayIfHIDDevice,
            bool HasClearPairingMemory,
            bool HasA2DPCfg,
            bool HasMultipointCfg,
            bool isSupportsBackupRestore,
            bool isDefaultSettings,
            bool isEnabled,
            List<VersionInterval> versionIntervals,
            ICollection<ICollection<String>> dfuFileNameFormat,
            ICollection<ICollection<String>> eraseFileNameFormat,
            ICollection<CoreConfiguration> coreConfigurations,
            ICollection<MisaniaButton> misaniaButtons,
            ICollection<MisaniaButtonCustomData> misaniaButtonsEnabled,
            ICollection<DeviceOption> deviceOptions,
            ICollection<DeviceOptionCustomData> deviceOptionsEnabled)
        {
            ApplySettingsOption = applySettingsOption;
            IsDisplayIfHIDDevice = isDisplayIfHIDDevice;
            this.HasClearPairingMemory = HasClearPairingMemory;
            this.HasA2DPCfg = HasA2DPCfg;
            this.HasMultipointCfg = HasMultipointCfg;
            this.HasBackupRestore = isSupportsBackupRestore;
            this.IsDefaultSettings = isDefaultSettings;
            this.IsEnabled = isEnabled;

            // These four go through the serializing setters, so the stored strings capture the
            // arguments as they are now, and later changes to the passed collections do not reach
            // this object.
            this.VersionIntervals = versionIntervals;
            this.DFUFileNameFormat = dfuFileNameFormat;
            this.EraseFileNameFormat = eraseFileNameFormat;
            this.CoreConfigurations = coreConfigurations;
            
            this.MisaniaButtons = misaniaButtons;
            this.MisaniaButtonsEnabled = misaniaButtonsEnabled;

            this.DeviceOptions = deviceOptions;
            this.DeviceOptionsEnabled = deviceOptionsEnabled;
        }

        /// <summary>
        /// Copies every value except DeviceSettingsId, Index and CoreConfigurations, so the target
        /// keeps its own identity and core configurations.
        /// </summary>
        public void CopyFields(DeviceSettings source)
        {
            ApplySettingsOption = source.ApplySettingsOption;
            DefaultA2DPChoice = source.DefaultA2DPChoice;
            DefaultMultipointChoice = source.DefaultMultipointChoice;

            IsDisplayIfHIDDevice = source.IsDisplayIfHIDDevice;
            HasClearPairingMemory = source.HasClearPairingMemory;
            HasA2DPCfg = source.HasA2DPCfg;
            HasMultipointCfg = source.HasMultipointCfg;
            HasBackupRestore = source.HasBackupRestore;

            IsDefaultSettings = source.IsDefaultSettings;
            IsEnabled = source.IsEnabled;
            // Each string-backed value passes through the source getter and the target setter, so
            // the target gets a freshly serialized string rather than a shared collection.
            VersionIntervals = source.VersionIntervals;
            DFUFileNameFormat = source.DFUFileNameFormat;
            EraseFileNameFormat = source.EraseFileNameFormat;

            MisaniaButtonsEnabled = source.MisaniaButtonsEnabled;

            DeviceOptionsEnabled = source.DeviceOptionsEnabled;

            A2DPOptionDescription = source.A2DPOptionDescription;
            MultipointOptionDescription = source.MultipointOptionDescription;
            ClearPairingMemoryOptionDescription = source.ClearPairingMemoryOptionDescription;
            RestoreOptionDescription = source.RestoreOptionDescription;

            // The current MisaniaButtons collection is emptied before being replaced, so a tracked
            // relationship loses its old members; MisaniaButtons must not be null here, and
            // neither may source.MisaniaButtons.
            MisaniaButtons.Clear();
            List<MisaniaButton> misaniaButtons = new List<MisaniaButton>();
            foreach (MisaniaButton misaniaButton in source.MisaniaButtons)
            {
                misaniaButtons.Add(misaniaButton);
            }
            // The new list holds the same MisaniaButton objects as the source rather than copies,
            // so both settings then refer to the same entities.
            MisaniaButtons = misaniaButtons;

            // DeviceOptions follows the same clear-then-replace pattern as MisaniaButtons, with
            // the same requirement that neither side is null and the same sharing of the source's
            // DeviceOption objects.
            DeviceOptions.Clear();
            List<DeviceOption> deviceOptions = new List<DeviceOption>();
            foreach (DeviceOption deviceOption in source.DeviceOptions)
            {
                deviceOptions.Add(deviceOption);
            }
            DeviceOptions = deviceOptions;
        }
    }
}
