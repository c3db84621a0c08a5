/*
 * Works out which value each headset setting currently has by checking candidate configuration
 * entries against the device, and returns the matches as a ConfigSet serialized into the out
 * string. When the device is in PSKeys mode, a test-engine handle is opened and each entry is
 * checked through it; the handle is closed in a finally block. Otherwise one full HID
 * configuration buffer is read and every entry is compared against it. Both paths first merge
 * per-device custom data into the Misania Buttons and device options. For each setting, the first
 * candidate whose entries are all present wins; if none does, the default is used, or null with a
 * partial-success result.
 */
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using RenriVel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using VelreRia;
using DFU_CLI;
using BlueCreationWrappers;
using ConfigSet = ELLEVIOUtils.Configuration.ConfigSet;

namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        #region Private Methods ----------------------------------------------

        /// <summary>
        /// Read all device configuration settings for each device option
        /// </summary>
        /// <param name="device"></param>
        /// <param name="configuration"></param>
        /// <returns></returns>
        private DeviceServiceOperationResult ReadHeadsetConfiguration(
            Device device, out string configuration)
        {
            LogWriter.Trace("Entering...");
            LogWriter.Debug($"Starting to read device configuration for device ID = {device?.DeviceID}");
            // Cleared first because the outer finally overwrites it from configSet on every exit,
            // including exceptions and early returns, so callers always receive a serialized
            // (possibly partial) set.
            configuration = string.Empty;
            // Accumulates setting name to chosen value pairs across both Misania Button and device
            // option passes; its Settings count decides between the accumulated result and
            // DeviceSettingsEmpty at the end.
            ConfigSet configSet = ConfigSet.Empty();

            try
            {
                // Chooses the transport for every later check: true uses test-engine reads through
                // a device handle, false uses a single HID read command and in-memory comparison.
                var isPSKeysModeType = device.IsPSKeysModeType();
                // Starts as Success and is only ever downgraded to
                // DeviceConfigurationPartialSuccess when a setting ends up with neither a match
                // nor a default; nothing resets it, so one such setting marks the whole read
                // partial.
                DeviceServiceOperationResult result = DeviceServiceOperationResult.Success;
                // The ADK supplies every candidate configuration list, so without it nothing can
                // be matched and the method returns CoreConfigurationNotFound.
                if (device.CurrentADK != null)
                {
                    if (isPSKeysModeType)
                    {
                        TestEngineWrapper testEngineWrapper = new TestEngineWrapper();
                        // A returned handle of 0 is treated as failure to open the device; any
                        // other value is passed to every IsConfigurationSet call in this branch.
                        var devHandle = testEngineWrapper.TryOpenTestEngine(device.DeviceProperties.DevicePath);
                        if (devHandle != 0)
                        {
                            // The inner finally closes the handle on every exit from this block,
                            // including the early DeviceSettingsReadFailed returns and any
                            // exception thrown before the outer catch logs it.
                            try
                            {
                                // Both lists come from the current device settings; the custom
                                // data is optional, but without the button list this path stops
                                // with DeviceSettingsReadFailed.
                                var misaniaButtons = device.CurrentDeviceSettings?.MisaniaButtons;
                                var misaniaButtonCustomData = device.CurrentDeviceSettings?.MisaniaButtonsEnabled;
                                if (misaniaButtons != null)
                                {
                                    if (misaniaButtonCustomData != null)
                                    {
                                        // Custom data is matched to buttons by MisaniaButtonId and
                                        // written onto the button objects themselves, so these
                                        // overrides persist in CurrentDeviceSettings after this
                                        // read returns and also affect the candidate lists
                                        // requested below.
                                        foreach (var button in misaniaButtons)
                                        {
                                            var pbcd = misaniaButtonCustomData?.FirstOrDefault(pb => pb.MisaniaButtonId == button.MisaniaButtonId);
                                            if (pbcd != null)
                                            {
                                                button.IsEnabled = pbcd.IsEnabled;
                                                // Both enabled flags take the custom entry's
                                                // IsEnabled value, while IsOnlyNumbersTextField is
                                                // copied directly.
                                                button.IsTextFieldEnabled = pbcd.IsEnabled;
                                                button.IsOnlyNumbersTextField = pbcd.IsOnlyNumbersTextField;
                                                // An empty or null custom description keeps the
                                                // existing one, so custom data can change enabled
                                                // state without blanking text.
                                                if (!string.IsNullOrEmpty(pbcd.Description))
                                                {
                                                    button.Description = pbcd.Description;
                                                }
                                            }
                                        }
                                    }

                                    // The ADK maps each button value name (the key) to the
                                    // configuration entries that must all be present on the device
                                    // for that value to be active.
                                    var misaniaButtonConfigurations = device.CurrentADK.GetMisaniaButtonValueConfigurations(misaniaButtons);
                                    if (misaniaButtonConfigurations != null)
                                    {
                                        // Stays true until a candidate matches; if it is still
                                        // true after the loop, the default-value fallback below
                                        // runs.
                                        bool pbConfigurationSet = true;
                                        foreach (var pbc in misaniaButtonConfigurations)
                                        {
                                            var pbKey = pbc.Key;
                                            var pbConfigurations = pbc.Value.ToList();
                                            if (pbConfigurations != null)
                                            {
                                                // Candidates containing TextField or
                                                // TextFieldSetAsNumber entries are never matched in
                                                // this read and are skipped, so such a value can
                                                // only end up selected through the default fallback.
                                                var containsTextFieldConfig = pbConfigurations.Any(c =>
                                                    c.Method == ConfigurationMethod.TextField ||
                                                    c.Method == ConfigurationMethod.TextFieldSetAsNumber);
                                                if (containsTextFieldConfig)
                                                {
                                                    LogWriter.Info("Skipping Misania Button configuration read " +
                                                        $"{pbKey} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                                    continue;
                                                }
                                            }

                                            // A candidate is assumed set until one of its groups
                                            // contains an entry the device does not report as set.
                                            var areConfigurationsSet = true;
                                            var groupIndexes = new List<ushort>();
                                            // The Where filter runs lazily and sees each index
                                            // added inside the loop, so this collects distinct
                                            // GroupIndex values in first-seen order, for example
                                            // entries with groups 0, 0, 1 give [0, 1].
                                            foreach (var config in pbConfigurations.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                            {
                                                groupIndexes.Add(config.GroupIndex);
                                            }

                                            // Every entry belongs to exactly one collected group,
                                            // so the candidate is accepted only when every entry
                                            // is set. A candidate with no entries has no groups
                                            // and is accepted immediately.
                                            foreach (ushort index in groupIndexes)
                                            {
                                                if (pbConfigurations.Where(conf => index == conf.GroupIndex).Any(conf =>
                                                {
                                                    // Checks one entry through the open test-engine
                                                    // handle; the read bytes are discarded and only the
                                                    // set or not-set answer is used.
                                                    return !device.IsConfigurationSet(conf, devHandle, testEngineWrapper, out byte[] _);
                                                }))
                                                {
                                                    areConfigurationsSet = false;
                                                    break;
                                                }
                                            }

                                            // If all the configurations from the current configuration's sets
                                            // are written to the headset, we can be sure that this is the active
                                            // configuration
                                            if (areConfigurationsSet)
                                            {
                                                pbConfigurationSet = false;
                                                // The button setting is stored under the name
                                                // returned by GetBPButtonConfigurationName rather
                                                // than a per-button name, and its value is the
                                                // matched candidate key.
                                                configSet.Add(DataService.Instance.GetBPButtonConfigurationName(), pbKey);
                                                // Stops at the first full match, so when several
                                                // candidates would match, the enumeration order of
                                                // the ADK's result decides which one is reported.
                                                break;
                                            }
                                        }

                                        if (pbConfigurationSet)
                                        {
                                            // No parrot button is found, set to default
                                            LogWriter.Debug("Did not found Misania Button option, trying to set to default");
                                            // Falls back to the first button flagged IsDefault;
                                            // the default is reported as current even though no
                                            // candidate matched the device.
                                            var defaultMisaniaButton = misaniaButtons.FirstOrDefault(pb => pb.IsDefault);
                                            if (defaultMisaniaButton != null)
                                            {
                                                LogWriter.Debug($"Found default Misania Button option " +
                                                    $"{defaultMisaniaButton.Name}, setting current to default");
                                                configSet.Add(DataService.Instance.GetBPButtonConfigurationName(), defaultMisaniaButton.Name);
                                            }
                                            else
                                            {
                                                LogWriter.Warn("No option set for Misania Button or option read failed, setting to null.");
                                                // With no match and no default, a null value is
                                                // still recorded for the button key, and the overall
                                                // result becomes partial success instead of failure.
                                                configSet.Add(DataService.Instance.GetBPButtonConfigurationName(), null);
                                                result = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // In the PSKeys path a missing candidate list aborts the
                                        // whole read, after the inner finally closes the handle.
                                        LogWriter.Error(
                                            $"Failed to find any Misania Button configuration options for ADK {device?.CurrentADK?.AdkId}");
                                        return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                                    }
                                }
                                else
                                {
                                    LogWriter.Error(
                                        $"Failed to read Misania Button current device settings for device ID {device?.DeviceID}");
                                    return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                                }

                                // Device options are processed only after the button step
                                // succeeded, and their results go into the same configSet.
                                var deviceOptions = device.CurrentDeviceSettings?.DeviceOptions;
                                var deviceOptionsCustomData = device.CurrentDeviceSettings?.DeviceOptionsEnabled;
                                // This path requires at least one device option; a null or empty
                                // list returns DeviceSettingsReadFailed even if a button value was
                                // already collected.
                                if (deviceOptions != null && deviceOptions.Any())
                                {
                                    if (deviceOptionsCustomData != null)
                                    {
                                        // Null options get no custom-data lookup here; they are
                                        // skipped in the read loop below. Overrides are matched by
                                        // DeviceOptionId and mutate the option objects in place.
                                        foreach (var option in deviceOptions)
                                        {
                                            var deviceOpCustomData = option != null ? deviceOptionsCustomData?.FirstOrDefault(opt => opt.DeviceOptionId == option.DeviceOptionId) : null;
                                            if (deviceOpCustomData != null)
                                            {
                                                option.IsEnabled = deviceOpCustomData.IsEnabled;
                                                if (!string.IsNullOrEmpty(deviceOpCustomData.Description))
                                                {
                                                    option.Description = deviceOpCustomData.Description;
                                                }

                                                // Sub-option lists are replaced only by non-empty
                                                // custom lists, so an empty custom list keeps the
                                                // ADK-defined sub-options.
                                                if (deviceOpCustomData.ValueSubOptions != null &&
                                                    deviceOpCustomData.ValueSubOptions.Any())
                                                {
                                                    option.ValueSubOptions = deviceOpCustomData.ValueSubOptions;
                                                }

                                                if (deviceOpCustomData.StateSubOptions != null &&
                                                    deviceOpCustomData.StateSubOptions.Any())
                                                {
                                                    option.StateSubOptions = deviceOpCustomData.StateSubOptions;
                                                }
                                            }
                                        }
                                    }

                                    // Each option is resolved independently. Null and disabled
                                    // options add nothing to configSet, so they are absent from
                                    // the serialized output rather than set to null.
                                    foreach (var deviceOption in deviceOptions)
                                    {
                                        if (deviceOption == null)
                                        {
                                            LogWriter.Debug($"Found null device option for Device ID {device.DeviceID}, skipping...");
                                            continue;
                                        }

                                        if (!deviceOption.IsEnabled)
                                        {
                                            LogWriter.Debug($"Device Option {deviceOption.Name} is disabled for Device ID {device?.DeviceID}, skipping...");
                                            continue;
                                        }

                                        // Candidates come from all of the option's sub-options,
                                        // which include the custom value and state lists merged
                                        // above, keyed by sub-option value.
                                        var deviceOptionConfigurations = device.CurrentADK
                                            .GetDeviceOptionValueConfigurations(deviceOption, deviceOption.GetAllSubOptions());
                                        if (deviceOptionConfigurations != null)
                                        {
                                            // Same meaning as the button flag: true means no
                                            // candidate has matched yet and the default fallback
                                            // is still needed.
                                            bool doConfigurationSet = true;
                                            foreach (var doConfig in deviceOptionConfigurations)
                                            {
                                                var doKey = doConfig.Key;
                                                var doConfigurations = doConfig.Value.ToList();
                                                if (doConfigurations != null)
                                                {
                                                    var containsTextFieldConfig = doConfigurations.Any(c =>
                                                        c.Method == ConfigurationMethod.TextField ||
                                                        c.Method == ConfigurationMethod.TextFieldSetAsNumber);
                                                    if (containsTextFieldConfig)
                                                    {
                                                        LogWriter.Info("Skipping Device Option configuration read " +
                                                            $"{deviceOption.Name}:{doConfig.Key} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                                        continue;
                                                    }
                                                }

                                                var areConfigurationsSet = true;
                                                var groupIndexes = new List<ushort>();
                                                // The same lazy first-seen grouping as for buttons,
                                                // so a candidate counts as active only when all its
                                                // entries are on the device.
                                                foreach (var config in doConfigurations.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                                {
                                                    groupIndexes.Add(config.GroupIndex);
                                                }

                                                foreach (ushort index in groupIndexes)
                                                {
                                                    if (doConfigurations.Where(conf => index == conf.GroupIndex).Any(conf =>
                                                    {
                                                        return !device.IsConfigurationSet(conf, devHandle, testEngineWrapper, out byte[] _);
                                                    }))
                                                    {
                                                        areConfigurationsSet = false;
                                                        break;
                                                    }
                                                }

                                                // If all the configurations from the current configuration's sets
                                                // are written to the headset, we can be sure that this is the active
                                                // configuration
                                                if (areConfigurationsSet)
                                                {
                                                    doConfigurationSet = false;
                                                    // Recorded under the option's own name, so two
                                                    // enabled options with the same name would both add
                                                    // to configSet under that name.
                                                    configSet.Add(deviceOption.Name, doKey);
                                                    break;
                                                }
                                            }

                                            if (doConfigurationSet)
                                            {
                                                // No device option value is found, set to default
                                                LogWriter.Debug($"Did not found value for {deviceOption.Name} device option, trying to set to default");
                                                // The default is searched across all sub-options of
                                                // this option, not just those that had candidate
                                                // configurations.
                                                var defaultValue = deviceOption.GetAllSubOptions().FirstOrDefault(so => so.IsDefault);
                                                if (defaultValue != null)
                                                {
                                                    LogWriter.Debug($"Found default value for {deviceOption.Name} - " +
                                                        $"{defaultValue.Name}, setting current to default");
                                                    configSet.Add(deviceOption.Name, defaultValue.Name);
                                                }
                                                else
                                                {
                                                    LogWriter.Warn($"No option set for Device Option {deviceOption.Name} or option read failed, setting to null.");
                                                    // A null value records that the option exists but
                                                    // could not be determined, and the partial-success
                                                    // result tells the caller it is incomplete.
                                                    configSet.Add(deviceOption.Name, null);
                                                    result = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            LogWriter.Error(
                                                $"Failed to find any Device Option {deviceOption.Name} configuration sub options for ADK {device?.CurrentADK?.AdkId}");
                                            // One option without candidate configurations aborts
                                            // the whole PSKeys read, discarding the success status
                                            // of options already resolved, though they remain in
                                            // the serialized output.
                                            return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                                        }
                                    }
                                }
                                else
                                {
                                    LogWriter.Error(
                                        $"Failed to read Device Options current device settings for device ID {device?.DeviceID}");
                                    return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                                }
                                // DeviceSettingsEmpty is returned only when neither buttons nor
                                // options added anything. Otherwise the possibly downgraded result
                                // is returned and the handle is closed by the inner finally.
                                return configSet.Settings.Any() ? result : DeviceServiceOperationResult.DeviceSettingsEmpty;
                            }
                            finally
                            {
                                // Close test engine
                                testEngineWrapper.CloseTestEngine(devHandle);
                            }
                        }
                        else
                        {
                            // No handle was obtained, so there is nothing to close and no settings
                            // were read.
                            LogWriter.Warn("TestEngine can't open the device");
                            return DeviceServiceOperationResult.OpenTestEngineFailed;
                        }
                    }
                    else
                    {
                        // Not a PSKeys mode, perform read configuration using the new Read Configuration command via HID
                        byte[] fullConfigHidData = device.ReadConfigurationHID();
                        // A null buffer means the HID read command failed; every later check in
                        // this branch compares against this single buffer instead of querying the
                        // device per entry.
                        if (fullConfigHidData != null)
                        {
                            // The HID path merges the same custom button data in the same way as
                            // the PSKeys path before asking the ADK for HID candidates.
                            var misaniaButtons = device.CurrentDeviceSettings?.MisaniaButtons;
                            var misaniaButtonCustomData = device.CurrentDeviceSettings?.MisaniaButtonsEnabled;
                            if (misaniaButtons != null)
                            {
                                if (misaniaButtonCustomData != null)
                                {
                                    foreach (var button in misaniaButtons)
                                    {
                                        var pbcd = misaniaButtonCustomData?.FirstOrDefault(pb => pb.MisaniaButtonId == button.MisaniaButtonId);
                                        if (pbcd != null)
                                        {
                                            button.IsEnabled = pbcd.IsEnabled;
                                            button.IsTextFieldEnabled = pbcd.IsEnabled;
                                            button.IsOnlyNumbersTextField = pbcd.IsOnlyNumbersTextField;
                                            if (!string.IsNullOrEmpty(pbcd.Description))
                                            {
                                                button.Description = pbcd.Description;
                                            }
                                        }
                                    }
                                }

                                // Uses HID-specific configuration entries whose Method values come
                                // from HIDConfigurationMethod, keyed by button value name like the
                                // PSKeys list.
                                var misaniaButtonHidConfigurations = device.CurrentADK.GetMisaniaButtonValueHidConfigurations(misaniaButtons);
                                if (misaniaButtonHidConfigurations != null)
                                {
                                    bool pbConfigurationSet = true;
                                    foreach (var pbc in misaniaButtonHidConfigurations)
                                    {
                                        var pbKey = pbc.Key;
                                        var pbConfigurations = pbc.Value.ToList();
                                        if (pbConfigurations != null)
                                        {
                                            // TextField-type HID entries are skipped in the same
                                            // way as in the PSKeys path, but the skip is logged as
                                            // a warning.
                                            var containsTextFieldConfig = pbConfigurations.Any(c =>
                                                c.Method == HIDConfigurationMethod.TextField ||
                                                c.Method == HIDConfigurationMethod.TextFieldSetAsNumber);
                                            if (containsTextFieldConfig)
                                            {
                                                LogWriter.Warn("Skipping Device Option HID configuration " +
                                                    $"{pbKey} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                                continue;
                                            }
                                        }

                                        var areConfigurationsSet = true;
                                        var groupIndexes = new List<ushort>();
                                        foreach (var config in pbConfigurations.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                        {
                                            groupIndexes.Add(config.GroupIndex);
                                        }

                                        foreach (ushort index in groupIndexes)
                                        {
                                            if (pbConfigurations.Where(conf => index == conf.GroupIndex).Any(conf =>
                                            {
                                                // Compares one entry against the already-read
                                                // buffer, so these checks do not touch the device
                                                // again.
                                                return !device.IsConfigurationSet(conf, fullConfigHidData, out byte[] _);
                                            }))
                                            {
                                                areConfigurationsSet = false;
                                                break;
                                            }
                                        }

                                        // If all the configurations from the current configuration's sets
                                        // are written to the headset, we can be sure that this is the active
                                        // configuration
                                        if (areConfigurationsSet)
                                        {
                                            pbConfigurationSet = false;
                                            configSet.Add(DataService.Instance.GetBPButtonConfigurationName(), pbKey);
                                            break;
                                        }
                                    }

                                    if (pbConfigurationSet)
                                    {
                                        // No parrot button is found, set to default
                                        LogWriter.Debug("Did not found Misania Button option, trying to set to default");
                                        var defaultMisaniaButton = misaniaButtons.FirstOrDefault(pb => pb.IsDefault);
                                        if (defaultMisaniaButton != null)
                                        {
                                            LogWriter.Debug($"Found default Misania Button option " +
                                                $"{defaultMisaniaButton.Name}, setting current to default");
                                            configSet.Add(DataService.Instance.GetBPButtonConfigurationName(), defaultMisaniaButton.Name);
                                        }
                                        else
                                        {
                                            LogWriter.Warn("No option set for Misania Button or option read failed, setting to null.");
                                            configSet.Add(DataService.Instance.GetBPButtonConfigurationName(), null);
                                            result = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                        }
                                    }
                                }
                                else
                                {
                                    // Unlike the PSKeys path, a missing HID candidate list only
                                    // logs an error; no button value is added, and reading
                                    // continues with device options.
                                    LogWriter.Error(
                                        $"Failed to find any Misania Button HID configuration options for ADK {device?.CurrentADK?.AdkId}");
                                }
                            }
                            else
                            {
                                LogWriter.Error(
                                            $"Failed to read Misania Button current device settings for device ID {device?.DeviceID}");
                                return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                            }

                            var deviceOptions = device.CurrentDeviceSettings?.DeviceOptions;
                            var deviceOptionsCustomData = device.CurrentDeviceSettings?.DeviceOptionsEnabled;
                            // Only null is rejected here; an empty option list falls through, adds
                            // nothing, and leads to DeviceSettingsEmpty if buttons also added
                            // nothing.
                            if (deviceOptions != null)
                            {
                                if (deviceOptionsCustomData != null)
                                {
                                    foreach (var option in deviceOptions)
                                    {
                                        var deviceOpCustomData = option != null ? deviceOptionsCustomData?.FirstOrDefault(opt => opt.DeviceOptionId == option.DeviceOptionId) : null;
                                        if (deviceOpCustomData != null)
                                        {
                                            option.IsEnabled = deviceOpCustomData.IsEnabled;
                                            if (!string.IsNullOrEmpty(deviceOpCustomData.Description))
                                            {
                                                option.Description = deviceOpCustomData.Description;
                                            }

                                            if (deviceOpCustomData.ValueSubOptions != null &&
                                                deviceOpCustomData.ValueSubOptions.Any())
                                            {
                                                option.ValueSubOptions = deviceOpCustomData.ValueSubOptions;
                                            }

                                            if (deviceOpCustomData.StateSubOptions != null &&
                                                deviceOpCustomData.StateSubOptions.Any())
                                            {
                                                option.StateSubOptions = deviceOpCustomData.StateSubOptions;
                                            }
                                        }
                                    }
                                }

                                foreach (var deviceOption in deviceOptions)
                                {
                                    if (deviceOption == null)
                                    {
                                        LogWriter.Debug($"Found null device option for Device ID {device.DeviceID}, skipping...");
                                        continue;
                                    }

                                    if (!deviceOption.IsEnabled)
                                    {
                                        LogWriter.Debug($"Device Option {deviceOption.Name} is disabled for Device ID {device?.DeviceID}, skipping...");
                                        continue;
                                    }

                                    // HID candidates are keyed by sub-option value and built from
                                    // the option plus all its sub-options, including the custom
                                    // lists merged above.
                                    var deviceOptionHidConfigurations = device.CurrentADK
                                        .GetDeviceOptionValueHidConfigurations(deviceOption, deviceOption.GetAllSubOptions());
                                    if (deviceOptionHidConfigurations != null)
                                    {
                                        bool doConfigurationSet = true;
                                        foreach (var doConfig in deviceOptionHidConfigurations)
                                        {
                                            var doKey = doConfig.Key;
                                            var doConfigurations = doConfig.Value.ToList();
                                            if (doConfigurations != null)
                                            {
                                                var containsTextFieldConfig = doConfigurations.Any(c =>
                                                    c.Method == HIDConfigurationMethod.TextField ||
                                                    c.Method == HIDConfigurationMethod.TextFieldSetAsNumber);
                                                if (containsTextFieldConfig)
                                                {
                                                    LogWriter.Warn("Skipping Device Option HID configuration " +
                                                        $"{deviceOption.Name}:{doConfig.Key} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                                    continue;
                                                }
                                            }

                                            var areConfigurationsSet = true;
                                            var groupIndexes = new List<ushort>();
                                            foreach (var config in doConfigurations.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                            {
                                                groupIndexes.Add(config.GroupIndex);
                                            }

                                            foreach (ushort index in groupIndexes)
                                            {
                                                if (doConfigurations.Where(conf => index == conf.GroupIndex).Any(conf =>
                                                {
                                                    // Every entry of every group must match the buffer
                                                    // for this candidate to be chosen; the extracted
                                                    // bytes are not used.
                                                    return !device.IsConfigurationSet(conf, fullConfigHidData, out byte[] _);
                                                }))
                                                {
                                                    areConfigurationsSet = false;
                                                    break;
                                                }
                                            }

                                            // If all the configurations from the current configuration's sets
                                            // are written to the headset, we can be sure that this is the active
                                            // configuration
                                            if (areConfigurationsSet)
                                            {
                                                doConfigurationSet = false;
                                                configSet.Add(deviceOption.Name, doKey);
                                                break;
                                            }
                                        }

                                        if (doConfigurationSet)
                                        {
                                            // No device option value is found, set to default
                                            LogWriter.Debug($"Did not found value for {deviceOption.Name} device option, trying to set to default");
                                            var defaultValue = deviceOption.GetAllSubOptions().FirstOrDefault(so => so.IsDefault);
                                            if (defaultValue != null)
                                            {
                                                LogWriter.Debug($"Found default value for {deviceOption.Name} - " +
                                                    $"{defaultValue.Name}, setting current to default");
                                                configSet.Add(deviceOption.Name, defaultValue.Name);
                                            }
                                            else
                                            {
                                                LogWriter.Warn($"No option set for Device Option {deviceOption.Name} or option read failed, setting to null.");
                                                configSet.Add(deviceOption.Name, null);
                                                result = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Unlike the PSKeys path, this only logs and moves on to
                                        // the next option, so this option is left out of configSet
                                        // and the result is not downgraded.
                                        LogWriter.Error(
                                            $"Failed to find any Device Option {deviceOption.Name} configuration sub options for ADK {device?.CurrentADK?.AdkId}");
                                    }
                                }
                            }
                            else
                            {
                                LogWriter.Error(
                                    $"Failed to read Device Options current device settings for device ID {device?.DeviceID}");
                                return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                            }
                            // Same final rule as the PSKeys path: any collected setting returns
                            // the accumulated result, none returns DeviceSettingsEmpty.
                            return configSet.Settings.Any() ? result : DeviceServiceOperationResult.DeviceSettingsEmpty;
                        }
                        else
                        {
                            // No configuration can be compared without the buffer, so the read
                            // ends here with FailedToReadDeviceHidData and an empty set.
                            LogWriter.Error($"Failed to read full HID configuration for DeviceId={device?.DeviceID}");
                            return DeviceServiceOperationResult.FailedToReadDeviceHidData;
                        }
                    }
                }
                else
                {
                    // The ADK is null, so no candidate lists are available and neither transport
                    // path is tried.
                    LogWriter.Warn($"CurrentADK is null");
                    return DeviceServiceOperationResult.CoreConfigurationNotFound;
                }
            }
            catch (Exception exc)
            {
                // Any exception, including from ADK lookups or device checks, is logged and turned
                // into UnknownError. In the PSKeys path the test-engine handle has already been
                // closed by the inner finally.
                LogWriter.Error(LogWriter.GetExceptionString(exc));
                return DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                // Runs after every return and after the catch, so the out value holds whatever was
                // matched before the exit point.
                configuration = configSet.ToString();
                LogWriter.Trace("Exiting...");
            }
        }   

        #endregion
    }
}
