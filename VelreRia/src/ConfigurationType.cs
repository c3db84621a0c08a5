/*
 * Enumerations of configuration kinds and of how a configuration is written, plus the interface
 * that matches a name/value option against configurations.
 */
using System.Collections.Generic;

namespace VelreRia
{
    public enum ConfigurationType { Unknown, MultipointOn, MultipointOff, A2DPOn, A2DPOff, ClearPairingMemory, SwitchToClassicDFU}

    public enum ConfigurationMethod { Unknown, SingleWord, EntirePSKey, TextField, DependsOnTextField, CustomHIDCommand, SingleBit, MultiSelectTextField, TextFieldSetAsNumber}

    /// <summary>
    /// SingleBit = 6 equals ConfigurationMethod.SingleBit, the seventh member from 0.
    /// </summary>
    public enum ConfigurationAlwaysDiscoverableMethod { Unknown, SingleBit = 6}

    public enum ConfigurationTypeEF { Unknown, Test1, Test2, Test3}

    public enum HIDConfigurationMethod { Unknown, SingleBit, SingleByte, TextField, DependsOnTextField, CustomHIDCommand, MultiSelectTextField, TextFieldSetAsNumber}

    public interface IConfigurationsContainer<T>
    {
        IEnumerable<T> GetMatchingConfigurations(KeyValuePair<string, string> option);

        /// <summary>
        /// Device.IsConfigurationValid calls this on each ADK configuration; a setting is valid
        /// when any of them returns true.
        /// </summary>
        bool HasMatch(KeyValuePair<string, string> option);
    }
}
