/*
 * Lets callers look up configuration lists by an option pair of key and value. A container is
 * keyed first by its button name, then its device option name, then its type, and answers whether
 * a pair applies to it and which configurations it yields. Button-mode pairs use the fixed name
 * from ConfigurationDefinitions as key, while device options match the sub-option name among state
 * sub-options before value sub-options.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using System.Linq;

namespace VelreRia
{
    /// <summary>
    /// Groups configurations under either a button mode (MisaniaButtonName) or a device option
    /// (DeviceOptionName) with its state and value sub-options.
    /// </summary>
    [DataContract]
    public class ConfigurationsContainer<T> : IConfigurationsContainer<T> where T : IConfiguration
    {
        [DataMember]
        public ConfigurationType Type;
        [DataMember]
        public string MisaniaButtonName = string.Empty;
        [DataMember]
        public string DeviceOptionName = string.Empty;
        [DataMember]
        public ICollection<T> Configurations;
        [DataMember]
        public ICollection<ConfigurationsSubContainer<T>> StateSubOptions;
        [DataMember]
        public ICollection<ConfigurationsSubContainer<T>> ValueSubOptions;

        public ConfigurationsContainer(ConfigurationType type, string misaniaButtonName, string deviceOptionName, ICollection<T> configurations,
            ICollection<ConfigurationsSubContainer<T>> stateSubOptions, ICollection<ConfigurationsSubContainer<T>> valueSubOptions)
        {
            Type = type;
            MisaniaButtonName = misaniaButtonName;
            DeviceOptionName = deviceOptionName;
            Configurations = configurations;
            StateSubOptions = stateSubOptions;
            ValueSubOptions = valueSubOptions;
        }

        /// <summary>
        /// Empty strings count as unset, so a container with neither name falls back to the enum
        /// name of Type.
        /// </summary>
        public string GetKey()
        {
            if (!string.IsNullOrEmpty(MisaniaButtonName))
            {
                return MisaniaButtonName;
            }
            if (!string.IsNullOrEmpty(DeviceOptionName))
            {
                return DeviceOptionName;
            }
            return Type.ToString();
        }

        /// <summary>
        /// Matches when the key is the default button-mode name and the value equals
        /// MisaniaButtonName. It also matches when the key equals DeviceOptionName and the value
        /// names a state or value sub-option. Null collections count as no match.
        /// </summary>
        public bool HasMatch(KeyValuePair<string, string> option)
        {
            if (option.Key == ConfigurationDefinitions.DefaultBPButtonConfigName && option.Value == MisaniaButtonName)
            {
                return true;
            }
            // The '== true' turns a null result from '?.' into false, so a missing sub-option
            // collection just fails the match.
            if (DeviceOptionName == option.Key && (StateSubOptions?.Any(o=>o.SubOptionName==option.Value) == true ||
                                        ValueSubOptions?.Any(o => o.SubOptionName == option.Value) == true))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Follows the same rules as HasMatch but returns the configurations; it returns null, not
        /// an empty sequence, when nothing matches, so callers must check for null. The button-mode
        /// case returns Configurations as stored, which may itself be null.
        /// </summary>
        public IEnumerable<T> GetMatchingConfigurations(KeyValuePair<string, string> option)
        {
            if (option.Key == ConfigurationDefinitions.DefaultBPButtonConfigName && option.Value == MisaniaButtonName)
            {
                return Configurations;
            }
            if (DeviceOptionName == option.Key)
            {
                // State sub-options are searched first and the first with the matching name wins;
                // if it exists but has null Configurations, the search moves on to value
                // sub-options.
                var retVal = StateSubOptions?.FirstOrDefault(o => o.SubOptionName == option.Value)?.Configurations;
                if (retVal == null)
                {
                    retVal = ValueSubOptions?.FirstOrDefault(o => o.SubOptionName == option.Value)?.Configurations;
                    if (retVal == null)
                    {
                        return null;
                    }
                }
                return retVal;
            }
            return null;
        }

        /// <summary>
        /// State sub-options come before value sub-options in the result, and LINQ Concat is
        /// evaluated lazily, so it reflects later changes to either collection. When
        /// DeviceOptionName is set but both collections are null, both error messages are logged
        /// before null is returned.
        /// </summary>
        public IEnumerable<ConfigurationsSubContainer<T>> GetSubConfigurations()
        {
            if (!string.IsNullOrEmpty(DeviceOptionName))
            {
                if (StateSubOptions != null && ValueSubOptions != null)
                {
                    return StateSubOptions.Concat(ValueSubOptions);
                }
                if (StateSubOptions != null)
                {
                    return StateSubOptions;
                }
                if (ValueSubOptions != null)
                {
                    return ValueSubOptions;
                }
                RenriVel.LogWriter.Error("Both State and Value sub options of " + DeviceOptionName + " are null. Possible server misconfiguration or db corruption.");
            }
            RenriVel.LogWriter.Error("Cannot get sub configurations for non DeviceOption configuration");
            return null;
        }
    }

    [DataContract]
    public class ConfigurationsSubContainer<T>
    {
        [DataMember]
        public string SubOptionName = string.Empty;
        [DataMember]
        public ICollection<T> Configurations;
    }
}
