using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web.Mvc;
using ELLEVIOUtils;
using ELLEVIOUtils.Configuration;
using VelreRia.DeviceOptions;
using RenriVel;

namespace VelreRia
{
    /// <summary>
    /// IsReference makes the data contract serializer keep object identity, so an Adk reached twice
    /// in one graph is written once and later referenced.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Adk
    {
        [DataMember]
        public int AdkId { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public int PSKeyManufacturer { get; set; }

        [DataMember]
        public int PSKeyProduct { get; set; }

        [DataMember]
        public string PSKeysToBackupString { get; set; }

        /// <summary>
        /// ResetToDefaultCommandText is a text view of these same bytes; setting either one
        /// replaces this array.
        /// </summary>
        [DataMember]
        public byte[] ResetToDefaultCommand { get; set; }
        [NotMapped]
        public string ResetToDefaultCommandText
        {
            get
            {
                return Util.ConvertByteArrayToString(ResetToDefaultCommand);
            }
            set
            {
                ResetToDefaultCommand = Util.ConvertStringToByteArray(value);
            }
        }


        /// <summary>
        /// Each get deserializes PSKeysToBackupString again, so changes made to the returned
        /// collection are not stored until the collection is assigned back through the setter.
        /// </summary>
        [NotMapped]
        public ICollection<ushort> PSKeysToBackup
        {
            get
            {
                return JsonHelper.DeserializeObject<ICollection<ushort>>(PSKeysToBackupString);
            }
            set
            {
                PSKeysToBackupString = JsonHelper.SerializeObject(value);
            }
        }

        [DataMember]
        public string AlwaysDiscoverablePSKeyConfigurationString
        {
            get;
            set;
        }

        /// <summary>
        /// Each get deserializes the JSON string again. Edit the returned Configuration and then
        /// assign it back, or the change is lost.
        /// </summary>
        [NotMapped]
        public Configuration AlwaysDiscoverablePSKeyConfiguration
        {
            get
            {
                return JsonHelper.DeserializeObject<Configuration>(AlwaysDiscoverablePSKeyConfigurationString);
            }
            set
            {
                AlwaysDiscoverablePSKeyConfigurationString = JsonHelper.SerializeObject(value);
            }
        }

        [DataMember]
        public string ConfigurationsString { get; set; }
        /// <summary>
        /// Each read of this property parses ConfigurationsString again. A method that reads it
        /// twice parses the JSON twice and gets two separate lists, and edits to a returned list
        /// persist only through the setter.
        /// </summary>
        [NotMapped]
        public List<ConfigurationsContainer<Configuration>> Configurations
        {
            get
            {
                return JsonHelper.DeserializeObject<List<ConfigurationsContainer<Configuration>>>(ConfigurationsString);
            }
            set
            {
                ConfigurationsString = JsonHelper.SerializeObject(value);
            }
        }

        [DataMember]
        public string HIDConfigurationsString { get; set; }
        /// <summary>
        /// Unlike Configurations, a null or empty HIDConfigurationsString gives an empty list
        /// rather than going to the deserializer. Assigning an empty list stores its JSON form, not
        /// an empty string.
        /// </summary>
        [NotMapped]
        public List<ConfigurationsContainer<HIDConfiguration>> HIDConfigurations
        {
            get
            {
                if (!string.IsNullOrEmpty(HIDConfigurationsString))
                    return JsonHelper.DeserializeObject<List<ConfigurationsContainer<HIDConfiguration>>>(HIDConfigurationsString);
                else
                    return new List<ConfigurationsContainer<HIDConfiguration>>();

            }
            set
            {
                HIDConfigurationsString = JsonHelper.SerializeObject(value);
            }
        }

        [DataMember]
        public string VersionString { get; set; }
        /// <summary>
        /// The getter builds a new Version from VersionString on every read. The setter reads
        /// value.StringVersion, so assigning null throws.
        /// </summary>
        [NotMapped]
        public ELLEVIOUtils.Version Version
        {
            get
            {
                return new ELLEVIOUtils.Version(VersionString);
            }
            set
            {
                VersionString = value.StringVersion;
            }
        }

        [DataMember]
        public virtual ICollection<AdkVersionInterval> AdkVersionIntervals { get; set; }

        [NotMapped]
        public List<ErrorMessage> Error { get; set; }

        [NotMapped]
        public IList<SelectListItem> DeviceNamesForAdkItems { get; set; }

        [NotMapped]
        public IList<SelectListItem> CoreConfigurationsForAdkItems { get; set; }

        [NotMapped]
        public IList<SelectListItem> ConfigurationTypesOptions { get; set; }

        [NotMapped]
        public IList<SelectListItem> ConfigurationTypesSubOptions { get; set; }

        /// <summary>
        /// Text and Value are both the enum member name, so the name is what the form posts back.
        /// The list is rebuilt on every read, with nothing preselected.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> ConfigurationMethodsOptions
        {
            get
            {
                return ((ConfigurationMethod[])Enum.GetValues(typeof(ConfigurationMethod)))
                    .Cast<Enum>()
                    .Select(v => new SelectListItem
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();
            }
        }

        [NotMapped]
        public IList<SelectListItem> HIDConfigurationMethodsOptions
        {
            get
            {
                return ((HIDConfigurationMethod[])Enum.GetValues(typeof(HIDConfigurationMethod)))
                    .Cast<Enum>()
                    .Select(v => new SelectListItem
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();
            }
        }

        [NotMapped]
        public IList<SelectListItem> ConfigurationAlwaysDiscoverablMethodsOptions
        {
            get
            {
                return ((ConfigurationAlwaysDiscoverableMethod[])Enum.GetValues(typeof(ConfigurationAlwaysDiscoverableMethod)))
                    .Cast<Enum>()
                    .Select(v => new SelectListItem
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();
            }
        }

        [NotMapped]
        public ICollection<Configuration> ConfigurationsForAdk { get; set; }
        [NotMapped]
        public ICollection<HIDConfiguration> HIDConfigurationsForAdk { get; set; }
        [NotMapped]
        public ICollection<ConfigurationsSubContainer<Configuration>> StateConfigurationsForAdk { get; set; }
        [NotMapped]
        public ICollection<ConfigurationsSubContainer<HIDConfiguration>> StateHIDConfigurationsForAdk { get; set; }
        [NotMapped]
        public ICollection<ConfigurationsSubContainer<Configuration>> ValueConfigurationsForAdk { get; set; }
        [NotMapped]
        public ICollection<ConfigurationsSubContainer<HIDConfiguration>> ValueHIDConfigurationsForAdk { get; set; }

        [NotMapped]
        public bool IsDevOpt { get; set; }
        [NotMapped]
        public bool IsStateSubOption { get; set; }
        [NotMapped]
        public string CurrentSubOptValue { get; set; }
        [NotMapped]
        public string SubOptionName { get; set; }

        public Adk() { }
        /// <summary>
        /// Assignment goes through the JSON-backed setters, so the collections are stored in
        /// serialized form at once. Later changes to the caller's lists are not seen by this
        /// object.
        /// </summary>
        public Adk(int psKeyManufacturer, int psKeyProduct, ICollection<ushort> psKeysToBackup,
            List<ConfigurationsContainer<Configuration>> configurations, List<ConfigurationsContainer<HIDConfiguration>> hidConfigurations, ELLEVIOUtils.Version version, ICollection<VersionInterval> versionIntervals, bool isEnabled)
        {
            PSKeyManufacturer = psKeyManufacturer;
            PSKeyProduct = psKeyProduct;
            PSKeysToBackup = psKeysToBackup;
            Configurations = configurations;
            HIDConfigurations = hidConfigurations;
            Version = version;
            IsEnabled = isEnabled;
        }

        /// <summary>
        /// Returns true for the first container that matches. A key that Enum.TryParse accepts as a
        /// ConfigurationType, including a numeric string such as "3", is matched only by container
        /// Type; it is never compared with option or button names.
        /// </summary>
        public bool IsConfigurationsContainKey(string key, string subKey = "", string subType = "")
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (Configurations == null)
                {
                    LogWriter.Warn("Configurations is null");
                }
                else
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        ConfigurationType confType;
                        bool isConfigurationType = Enum.TryParse(key, out confType);

                        // For a non-enum key the branches are tried in order. If the device option
                        // name matches and subKey is given, only the sub-options decide that
                        // container. If subKey is empty, the same key is compared with
                        // MisaniaButtonName instead.
                        foreach (var container in Configurations)
                        {
                            bool found = false;

                            if (isConfigurationType)
                            {
                                if (container.Type == confType)
                                {
                                    found = true;
                                }
                            }
                            else if (key.Equals(container.DeviceOptionName) && !string.IsNullOrEmpty(subKey))
                            {
                                // subType narrows the search to "state" or "value" sub-options.
                                // Empty searches both, and any other text matches neither.
                                if ((container.StateSubOptions != null &&
                                    container.StateSubOptions.Any(x => subKey.Equals(x.SubOptionName)) && (string.IsNullOrEmpty(subType) || subType == "state")) ||
                                    (container.ValueSubOptions != null &&
                                    container.ValueSubOptions.Any(x => subKey.Equals(x.SubOptionName)) && (string.IsNullOrEmpty(subType) || subType == "value")))
                                    found = true;
                            }
                            else if (key.Equals(container.MisaniaButtonName))
                            {
                                found = true;
                            }

                            if (found)
                            {
                                LogWriter.Debug("return true");
                                LogWriter.Trace("Exiting.");
                                return true;
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Warn("Configurations is null");
                    }
                }

            }
            catch (Exception e)
            {
                LogWriter.Error(string.Format("Exception caught while checking if ADK {0} configurations contain key {1}", AdkId, key));
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");

            return false;
        }

        /// <summary>
        /// Same matching rules as IsConfigurationsContainKey, applied to the HID list. Because the
        /// HID getter returns an empty list for an empty string, the null branch is reached only if
        /// the stored JSON itself deserializes to null.
        /// </summary>
        public bool IsHIDConfigurationsContainKey(string key, string subKey = "", string subType = "")
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (HIDConfigurations == null)
                {
                    LogWriter.Warn("HID Configurations is null");
                }
                else
                {
                    if (!string.IsNullOrEmpty(key))
                    {
                        ConfigurationType confType;
                        bool isConfigurationType = Enum.TryParse(key, out confType);

                        foreach (var container in HIDConfigurations)
                        {
                            // found is reset for each container, so one container's match never
                            // carries over to the next.
                            bool found = false;

                            if (isConfigurationType)
                            {
                                if (container.Type == confType)
                                {
                                    found = true;
                                }
                            }
                            else if (key.Equals(container.DeviceOptionName) && !string.IsNullOrEmpty(subKey))
                            {
                                if ((container.StateSubOptions != null &&
                                    container.StateSubOptions.Any(x => subKey.Equals(x.SubOptionName)) && (string.IsNullOrEmpty(subType) || subType == "state")) ||
                                    (container.ValueSubOptions != null &&
                                    container.ValueSubOptions.Any(x => subKey.Equals(x.SubOptionName)) && (string.IsNullOrEmpty(subType) || subType == "value")))
                                    found = true;
                            }
                            else if (key.Equals(container.MisaniaButtonName))
                            {
                                found = true;
                            }

                            if (found)
                            {
                                LogWriter.Debug("return true");
                                LogWriter.Trace("Exiting.");
                                return true;
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Warn("HID Configurations is null");
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(string.Format("Exception caught while checking if ADK {0} HID configurations contain key {1}", AdkId, key));
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");

            return false;
        }

        /// <summary>
        /// Look whether this ADK has configurations designated for the given device option name and sub option name.
        /// Used for determining whether configuring leaf button 1 AVCRP commands is allowed for the current ADK.
        /// The default leaf button address is sent as the <paramref name="optionName"/>.
        /// Additionally, it's checked whether any Misania Button (Don't listen to the backroom naming.) has this sub-option.
        /// </summary>
        /// <param name="optionName">The device option name. Can be <see cref="VelreRia.ConfigurationDefinitions.DefaultBPButtonConfigName"/> for
        /// Misania button configurations</param>
        /// <param name="subOptionName">Either the sub-option name or the Parrot Button name for the given device option name.</param>
        /// <returns>Whether the given configuration was found.</returns>
        public bool HasConfiguration(string optionName, string subOptionName, bool isHid = false)
        {
            // Both names must be non-empty; otherwise this returns false before any JSON is
            // parsed.
            LogWriter.Trace("Entering..");
            try
            {
                if (string.IsNullOrEmpty(optionName) || string.IsNullOrEmpty(subOptionName))
                {
                    LogWriter.Debug("Invalid arguments");
                    return false;
                }
                // isHid picks which list is searched; the two lists are never combined.
                if (isHid)
                {
                    if (HIDConfigurations != null)
                    {
                        // This method which checks whether given option has specific leaf button 1 AVCRP configuration is currently only used for control options which configure this leaf button, ie. main volume, 
                        // xva1 controls and binaural coring (until that is moved under Misania button config).
                        // Check if the sub-option name matches any Misania button name as these can be configured under default bp button name.
                        if (optionName == ConfigurationDefinitions.DefaultBPButtonConfigName)
                        {
                            // Under the default button option name, subOptionName is compared with
                            // button names, not with sub-option names.
                            return HIDConfigurations.Any(c => subOptionName.Equals(c.MisaniaButtonName));
                        }
                        // A container matches only when its own device option name and one of its
                        // sub-configurations both match.
                        return HIDConfigurations.Any(c => optionName.Equals(c.DeviceOptionName) && c.GetSubConfigurations().Any(so => subOptionName.Equals(so.SubOptionName)));
                    }
                    else
                    {
                        LogWriter.Warn("Configurations is null");
                    }
                }
                else
                {
                    if (Configurations != null)
                    {
                        // This method which checks whether given option has specific leaf button 1 AVCRP configuration is currently only used for control options which configure this leaf button, ie. main volume, 
                        // xva1 controls and binaural coring (until that is moved under Misania button config).
                        // Check if the sub-option name matches any Misania button name as these can be configured under default bp button name.
                        if (optionName == ConfigurationDefinitions.DefaultBPButtonConfigName)
                        {
                            return Configurations.Any(c => subOptionName.Equals(c.MisaniaButtonName));
                        }
                        return Configurations.Any(c => optionName.Equals(c.DeviceOptionName) && c.GetSubConfigurations().Any(so => subOptionName.Equals(so.SubOptionName)));
                    }
                    else
                    {
                        LogWriter.Warn("Configurations is null");
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(string.Format("Exception caught while checking if ADK {0} contains configuration {1}:{2}", AdkId, optionName, subOptionName));
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// Gets HID configurations defined by the json parameter from this ADK.
        /// </summary>
        /// <remarks>
        /// This will always return only those HID configurations which are relevant to this ADK so the returned configurations might defer from the json.
        /// For example if the json is requesting volume up gesture from xva1_control_voice_control it will return a list with only one configuration
        /// which could either be pointing up or down depending on this ADK. This is what we want since we don't want to e.g. enable pointing up in a device
        /// using pointing down to send volume up.
        /// </remarks>
        /// <param name="jsonString">The csOption spec as a JSON.</param>
        /// <returns>A list of HID configurations. If there were no corresponding configurations for this ADK the list will be empty.
        /// In case of errors and unable to determine which configurations the csOption is referring to null is returned.</returns>
        public IEnumerable<HIDConfiguration> GetHidConfigurationsByJsonString(string jsonString)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (HIDConfigurations != null)
                {
                    // Each setting in the spec is resolved on its own. Settings with no match are
                    // logged and skipped, so the result can hold fewer entries than the spec, and
                    // an empty list means none matched.
                    ConfigSet csOption = ConfigSet.FromJsonNameValue(jsonString);
                    List<HIDConfiguration> FinalConfs = new List<HIDConfiguration>();

                    foreach (var conf in csOption.Settings)
                    {
                        // Only the first container whose HasMatch accepts the setting is used.
                        // Later containers that would also match are ignored, so container order
                        // in the stored JSON decides the result.
                        var matchingHids = HIDConfigurations.FirstOrDefault(container => container.HasMatch(conf))?.GetMatchingConfigurations(conf);
                        if (matchingHids != null)
                        {
                            FinalConfs.AddRange(matchingHids);
                        }
                        else
                        {
                            LogWriter.Warn(string.Format("Couldn't find matching HID configurations for csOption [{0}:{1}] in Adk {2}", conf.Key, conf.Value, AdkId));
                        }
                    }

                    LogWriter.Trace("Exiting.");
                    return FinalConfs;
                }
                else
                {
                    LogWriter.Warn("HIDConfigurations is null");
                    LogWriter.Trace("Exiting.");
                    return null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(string.Format("Exception caught while trying to get HID configurations by JSON = {0} for ADK ID = {1}", jsonString, AdkId));
                LogWriter.Error(LogWriter.GetExceptionString(e));

                LogWriter.Trace("Exiting.");
                return null;
            }
        }
        
        /// <summary>
        /// Gets configurations defined by the json parameter from this ADK.
        /// </summary>
        /// <remarks>
        /// This will always return only those configurations which are relevant to this ADK so the returned configurations might defer from the json.
        /// </remarks>
        /// <param name="jsonString">The csOption spec as a JSON.</param>
        /// <returns>A list of configurations. If there were no corresponding configurations for this ADK the list will be empty.
        /// In case of errors and unable to determine which configurations the csOption is referring to null is returned.</returns>
        public IEnumerable<Configuration> GetConfigurationsByJsonString(string jsonString)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (Configurations != null)
                {
                    // A spec that cannot be parsed ends in the catch block and yields null, which
                    // callers must tell apart from an empty list.
                    ConfigSet csOption = ConfigSet.FromJsonNameValue(jsonString);
                    List<Configuration> FinalConfs = new List<Configuration>();

                    foreach (var conf in csOption.Settings)
                    {
                        // As in the HID variant, only the first matching container contributes to
                        // each setting.
                        var matchingConfigs = Configurations.FirstOrDefault(container => container.HasMatch(conf))?.GetMatchingConfigurations(conf);
                        if (matchingConfigs != null)
                        {
                            FinalConfs.AddRange(matchingConfigs);
                        }
                        else
                        {
                            LogWriter.Warn(string.Format("Couldn't find matching configurations for csOption [{0}:{1}] in Adk {2}", conf.Key, conf.Value, AdkId));
                        }
                    }

                    LogWriter.Trace("Exiting.");
                    return FinalConfs;
                }
                else
                {
                    LogWriter.Warn("Configurations is null");
                    LogWriter.Trace("Exiting.");
                    return null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(string.Format("Exception caught while trying to get configurations by JSON = {0} for ADK ID = {1}", jsonString, AdkId));
                LogWriter.Error(LogWriter.GetExceptionString(e));

                LogWriter.Trace("Exiting.");
                return null;
            }
        }

        /// <summary>
        /// Get all Misania Button value configurations in the form of <code>IDictionary&lt;string, IEnumerable&lt;Configuration&gt;&gt;</code>.
        /// Optionally a list of configured MisaniaButton entities can be passed in. Only Misania Button names which overlap with the list are then returned.
        /// </summary>
        /// <param name="misaniaButtons">Configured Misania button entities from Database</param>
        /// <returns>Dictionary of key value pairs of Misania Button names and their corresponding configurations</returns>
        public IDictionary<string, IEnumerable<Configuration>> GetMisaniaButtonValueConfigurations(IEnumerable<MisaniaButton> misaniaButtons = null)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (Configurations != null)
                {
                    // Get configurations
                    var configurations = Configurations.Where(container => !string.IsNullOrEmpty(container.MisaniaButtonName)).ToDictionary<ConfigurationsContainer<Configuration>, string, IEnumerable<Configuration>>(container => container.MisaniaButtonName, container => container.Configurations);

                    if (!configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Misania Button configurations in Adk {0}. Possible db corruption.", AdkId));
                        return null;
                    }

                    // A null misaniaButtons means no filtering. An empty but non-null list removes
                    // every entry, and the method then returns null.
                    if (misaniaButtons != null)
                    {
                        // Filter unused and clear missing configurations
                        // Filter unused configurations
                        var pbKeys = misaniaButtons.Where(pb => pb.IsEnabled).Select(pb => pb.Name).ToList();

                        // ToList takes a snapshot of the entries, so removing keys inside the loop
                        // does not change the dictionary while it is being enumerated.
                        foreach (var bc in configurations.ToList().Where(conf => !pbKeys.Contains(conf.Key)))
                        {
                            LogWriter.Debug("Misania Button " + bc.Key + " is not configured for device.");
                            configurations.Remove(bc.Key);
                        }

                        // Log missing configurations. These should ideally not be missing but the filtering is better in the dll so we can do updates from the cloud server
                        foreach (var missingKey in pbKeys.Where(key => !configurations.ContainsKey(key)))
                        {
                            LogWriter.Warn(string.Format("Couldnt find Misania Button {0} in ADK {1}. Possible misconfiguration.", missingKey, AdkId));
                        }
                    }

                    // Null is returned both when nothing was stored and when filtering removed
                    // everything. Callers cannot tell the two apart from the return value.
                    if (!configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Misania Button configurations in Adk {0} after filtering. Possible misconfiguration.", AdkId));
                        return null;
                    }
                    LogWriter.Trace("Exiting.");
                    return configurations;
                }
                else
                {
                    LogWriter.Error("Configurations is null");
                    LogWriter.Trace("Exiting.");
                    return null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to get Misania Button configurations");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                LogWriter.Trace("Exiting.");
                return null;
            }
        }

        /// <summary>
        /// Get all Misania Button value HID configurations in the form of <code>IDictionary&lt;string, IEnumerable&lt;HIDConfiguration&gt;&gt;</code>.
        /// Optionally a list of configured MisaniaButton entities can be passed in. Only Misania Button names which overlap with the list are then returned.
        /// </summary>
        /// <param name="misaniaButtons">Configured Misania button entities from Database</param>
        /// <returns>Dictionary of key value pairs of Misania Button names and their corresponding HID configurations</returns>
        public IDictionary<string, IEnumerable<HIDConfiguration>> GetMisaniaButtonValueHidConfigurations(IEnumerable<MisaniaButton> misaniaButtons = null)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (HIDConfigurations != null)
                {
                    // Get configurations
                    var configurations = HIDConfigurations.Where(container => !string.IsNullOrEmpty(container.MisaniaButtonName)).ToDictionary<ConfigurationsContainer<HIDConfiguration>, string, IEnumerable<HIDConfiguration>>(container => container.MisaniaButtonName, container => container.Configurations);

                    if (!configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Misania Button HID configurations in Adk {0}. Possible db corruption.", AdkId));
                        return null;
                    }

                    // Same filtering rules as the non-HID variant: null skips filtering, an empty
                    // list clears all entries, and only enabled buttons are kept.
                    if (misaniaButtons != null)
                    {
                        // Filter unused and clear missing configurations
                        // Filter unused configurations
                        var pbKeys = misaniaButtons.Where(pb => pb.IsEnabled).Select(pb => pb.Name).ToList();

                        // The snapshot from ToList allows removal while looping.
                        foreach (var bc in configurations.ToList().Where(conf => !pbKeys.Contains(conf.Key)))
                        {
                            LogWriter.Debug("Misania Button " + bc.Key + " is not configured for device.");
                            configurations.Remove(bc.Key);
                        }

                        // Log missing configurations. These should ideally not be missing but the filtering is better in the dll so we can do updates from the cloud server
                        foreach (var missingKey in pbKeys.Where(key => !configurations.ContainsKey(key)))
                        {
                            LogWriter.Warn(string.Format("Couldnt find Misania Button {0} in ADK {1}. Possible misconfiguration.", missingKey, AdkId));
                        }
                    }

                    if (!configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Misania Button HID configurations in Adk {0} after filtering. Possible misconfiguration.", AdkId));
                        return null;
                    }
                    LogWriter.Trace("Exiting.");
                    return configurations;
                }
                else
                {
                    LogWriter.Error("HID Configurations is null");
                    LogWriter.Trace("Exiting.");
                    return null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to get Misania Button HID configurations");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                LogWriter.Trace("Exiting.");
                return null;
            }
        }

        /// <summary>
        /// Get all Device Option configurations in the form of <code>IDictionary&lt;string, IEnumerable&lt;Configuration&gt;&gt;</code>.
        /// Optionally a set of Device Sub-Options can be passed with the <paramref name="subOptions"/> parameter to filter out configurations linked to unused ones
        /// and clearing missing configurations
        /// </summary>
        /// <param name="deviceOption">The Device Option object to query for configurations</param>
        /// <param name="subOptions">The sub-options which are used in the caller. Only configured sub-options should be passed in to filter out unwanted configurations.</param>
        /// <returns>Dictionary of key value pairs of SubOption names and configurations</returns>
        public IDictionary<string, IEnumerable<Configuration>> GetDeviceOptionValueConfigurations(DeviceOption deviceOption, ICollection<DeviceSubOption> subOptions = null)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // This exception is caught below, so a null deviceOption also yields null rather
                // than reaching the caller.
                if (deviceOption == null)
                {
                    throw new ArgumentNullException("deviceOption");
                }
                if (Configurations != null)
                {
                    // Get configurations
                    var configurations = Configurations.FirstOrDefault(container => container.DeviceOptionName == deviceOption.Name)?.GetSubConfigurations()?.ToDictionary<ConfigurationsSubContainer<Configuration>, string, IEnumerable<Configuration>>(subContainer => subContainer.SubOptionName, subContainer => subContainer.Configurations);
                    if (configurations == null || !configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Device Option {0} configurations in Adk {1}. Possible db corruption.", deviceOption?.Name, AdkId));
                        return null;
                    }

                    // Sub-options are matched only by Name. A null subOptions keeps every entry,
                    // and an empty collection removes all of them, so the method then returns
                    // null.
                    if (subOptions != null)
                    {
                        // Filter unused and clear missing configurations
                        // Filter unused configurations
                        var soKeys = subOptions.Select(opt => opt.Name).ToList();
                        // The snapshot from ToList allows removing keys inside the loop.
                        foreach (var sc in configurations.ToList().Where(conf => !soKeys.Contains(conf.Key)))
                        {
                            LogWriter.Debug("Device Sub Option " + sc.Key + " is not configured for device.");
                            configurations.Remove(sc.Key);
                        }

                        // Log missing configurations. These should ideally not be missing but the filtering is better in the dll so we can do updates from the cloud server
                        foreach (var missingKey in soKeys.Where(key => !configurations.ContainsKey(key)))
                        {
                            LogWriter.Warn(string.Format("Couldn't find Device Option {0} in ADK {1}. Possible misconfiguration.", missingKey, AdkId));
                        }
                    }

                    if (!configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Device Option {0} configurations in Adk {1} after filtering. Possible misconfiguration.", deviceOption?.Name, AdkId));
                        return null;
                    }
                    LogWriter.Trace("Exiting.");
                    return configurations;
                }
                else
                {
                    LogWriter.Error("Configurations is null");
                    LogWriter.Trace("Exiting.");
                    return null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to get Device Option [" + deviceOption?.Name + "] configurations");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                LogWriter.Trace("Exiting.");
                return null;
            }
        }

        /// <summary>
        /// Get all device option value HID configurations in the form of <code>IDictionary&lt;string, IEnumerable&lt;HIDConfiguration&gt;&gt;</code>.
        /// Optionally a set of Device Sub-Options can be passed with the <paramref name="subOptions"/> parameter to filter out configurations linked to unused ones
        /// and clearing missing configurations
        /// </summary>
        /// <param name="deviceOption">The device option object to query for configurations</param>
        /// <param name="subOptions">The sub-options which are used in the caller. Only configured sub-options should be passed in to filter out unwanted configurations.</param>
        /// <returns>Dictionary of key value pairs of SubOption names and configurations</returns>
        public IDictionary<string, IEnumerable<HIDConfiguration>> GetDeviceOptionValueHidConfigurations(DeviceOption deviceOption, ICollection<DeviceSubOption> subOptions = null)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // The null argument exception is caught by this method's own handler and returned
                // as null.
                if (deviceOption == null)
                {
                    throw new ArgumentNullException("deviceOption");
                }
                if (HIDConfigurations != null)
                {
                    // Get configurations
                    var configurations = HIDConfigurations.FirstOrDefault(container => container.DeviceOptionName == deviceOption.Name)?.GetSubConfigurations()?.ToDictionary<ConfigurationsSubContainer<HIDConfiguration>, string, IEnumerable<HIDConfiguration>>(subContainer => subContainer.SubOptionName, subContainer => subContainer.Configurations);
                    if (configurations == null || !configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Device Option {0} HID configurations in Adk {1}. Possible db corruption.", deviceOption?.Name, AdkId));
                        return null;
                    }

                    if (subOptions != null)
                    {
                        // Filter unused and clear missing configurations
                        // Filter unused configurations
                        var soKeys = subOptions.Select(opt => opt.Name).ToList();
                        // The snapshot lets keys be removed while iterating.
                        foreach (var sc in configurations.ToList().Where(conf => !soKeys.Contains(conf.Key)))
                        {
                            LogWriter.Debug("Device Sub Option " + sc.Key + " is not configured for device.");
                            configurations.Remove(sc.Key);
                        }

                        // Log missing configurations. These should ideally not be missing but the filtering is better in the dll so we can do updates from the cloud server
                        foreach (var missingKey in soKeys.Where(key => !configurations.ContainsKey(key)))
                        {
                            LogWriter.Warn(string.Format("Couldn't find Device Option {0} in ADK {1}. Possible misconfiguration.", missingKey, AdkId));
                        }
                    }

                    if (!configurations.Any())
                    {
                        LogWriter.Error(string.Format("Couldn't find any Device Option {0} HID configurations in Adk {1} after filtering. Possible misconfiguration.", deviceOption?.Name, AdkId));
                        return null;
                    }
                    LogWriter.Trace("Exiting.");
                    return configurations;
                }
                else
                {
                    LogWriter.Error("HIDConfigurations is null");
                    LogWriter.Trace("Exiting.");
                    return null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to get Device Option [" + deviceOption?.Name + "] HID configurations");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                LogWriter.Trace("Exiting.");
                return null;
            }
        }

        /// <summary>
        /// Returns the configurations of the first container with this type, as a new list. The
        /// result is null when no container has the type or its Configurations is null, and callers
        /// must handle that.
        /// </summary>
        public List<Configuration> GetConfigurationsByType(ConfigurationType type, bool isHidType = false)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (Configurations != null)
                {
                    var confList = Configurations.FirstOrDefault(c => c.Type == type)?.Configurations?.Select(c => c);
                    LogWriter.Trace("Exiting.");
                    return confList?.ToList();
                }
                else
                {
                    LogWriter.Warn("Configurations is null");
                    LogWriter.Trace("Exiting.");
                    return null;
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(string.Format("Exception caught while trying to get configurations by type = {0} for ADK ID = {1}", type, AdkId));
                LogWriter.Error(LogWriter.GetExceptionString(e));

                LogWriter.Trace("Exiting.");
                return null;
            }
        }
    }
}
