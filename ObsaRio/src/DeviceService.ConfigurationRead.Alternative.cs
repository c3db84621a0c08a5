/*
 * Works out which button and option values a headset currently has by testing candidate values,
 * one at a time, against the device. A candidate counts only when every configuration entry behind
 * it reads back as set. One method runs two mirrored paths. In the first, each entry is queried
 * live through an opened test-engine handle. In the second, a single configuration dump read over
 * HID is read once and every entry is looked up in that byte array. Both paths first merge
 * per-device overrides into the button and option objects held by the device's current settings,
 * then match the misania button, then each enabled device option. All results go into one
 * configuration set, which a finally block turns into the text handed back to the caller.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CEVA;
using VelreRia;
using VelreRia.DeviceOptions;
using GNAErrorHandling;
using GNAExceptionHandling;
using RenriVel;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.GNAImplementations;
using ObsaRio.ELLEVIOInterfaces;
using ObsaRio.Infrastructure;
using ELLEVIOUtils;
using ELLEVIOUtils.SpecializedClasses;
using Newtonsoft.Json;
using BlueDFU;
using ObsaRio.ViewModel;
using Device = VelreRia.Device;
using LogLevel = CEVA.LogLevel;

namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        /// <summary>
        /// Returns a status code and, through configuration, the text of the collected
        /// name-to-value set. The status codes mean: CoreConfigurationNotFound when no ADK is
        /// attached; OpenTestEngineFailed or FailedToReadDeviceHidData when the device cannot be
        /// read; DeviceSettingsReadFailed when settings or candidate lists are missing;
        /// UnknownError on any exception. Otherwise the result is Success, lowered to
        /// DeviceConfigurationPartialSuccess when some value ends up null, or
        /// NotSatisfiedWithOptions when nothing was collected.
        /// </summary>
        private DeviceServiceOperationResult ReadHeadsetConfiguration(Device device, out string configuration)
        {
            LogWriter.Trace("Entering...");
            LogWriter.Debug($"Starting to read device configuration for device ID = {device?.DeviceID}");
            // Starts empty; the finally block replaces it with the text of configurationSet on
            // every exit, including early returns and caught exceptions.
            configuration = string.Empty;
            // Accumulates one entry per matched button or option. The misania button is keyed by
            // the name from GetBPButtonConfigurationName and each option by its Name. It is
            // declared outside the try so the finally block can still turn partial results into
            // text.
            var configurationSet = ConfigSet.Empty();

            try
            {
                // Chooses the read path: true sends every check through a test-engine handle,
                // false reads one HID dump and checks against it.
                var isTestEngineType = device.IsPSKeysModeType();
                // Only ever lowered, to DeviceConfigurationPartialSuccess, when a value has
                // neither a matching candidate nor a default; nothing later raises it back to
                // Success.
                var success = DeviceServiceOperationResult.Success;
                // Without an ADK there are no candidate configurations to compare against, so the
                // method skips both paths and ends with CoreConfigurationNotFound.
                if (device.CurrentADK != null)
                {
                    if (isTestEngineType)
                    {
                        var testEngineWrapper = new TestEngineWrapper();
                        // A handle of 0 means the open failed; the method then returns
                        // OpenTestEngineFailed without reading any settings.
                        uint devHandle = testEngineWrapper.TryOpenTestEngine(device.DeviceProperties.DevicePath);
                        if (devHandle != 0)
                        {
                            // This try/finally makes CloseTestEngine run on every exit from the
                            // block, including the early DeviceSettingsReadFailed returns. It also
                            // runs before an exception reaches the outer catch.
                            try
                            {
                                // Both lists come from the device's current settings. The buttons
                                // are changed in place below, so the merged overrides remain on
                                // the device's objects after this method returns.
                                var misaniaButtons = device.CurrentDeviceSettings?.MisaniaButtons;
                                var misaniaButtonsEnabled = device.CurrentDeviceSettings?.MisaniaButtonsEnabled;

                                if (misaniaButtons != null)
                                {
                                    if (misaniaButtonsEnabled != null)
                                    {
                                        //Update the enabled state of the misania buttons
                                        foreach (var button in misaniaButtons)
                                        {
                                            // The first override with the same MisaniaButtonId is
                                            // used; a button with no matching override keeps its
                                            // own values.
                                            var pbCustomData = misaniaButtonsEnabled != null ? misaniaButtonsEnabled.FirstOrDefault(pb => pb.MisaniaButtonId == button.MisaniaButtonId) : null;
                                            if (pbCustomData != null)
                                            {
                                                button.IsEnabled = pbCustomData.IsEnabled;
                                                // The text field's enabled flag follows the
                                                // override's IsEnabled rather than a separate value.
                                                button.IsTextFieldEnabled = pbCustomData.IsEnabled;
                                                button.IsOnlyNumbersTextField = pbCustomData.IsOnlyNumbersTextField;
                                                // A null or empty override description keeps the
                                                // button's existing description.
                                                if (!string.IsNullOrEmpty(pbCustomData.Description)) { button.Description = pbCustomData.Description; }
                                            }
                                        }
                                    }

                                    // Yields candidates as key/value pairs. Each key is a value
                                    // name, and each value is the sequence of configuration
                                    // entries that, as checked below, must all read back as set
                                    // for that name to be reported.
                                    var bpConfigurations = device.CurrentADK.GetMisaniaButtonValueConfigurations(misaniaButtons);

                                    if (bpConfigurations != null)
                                    {
                                        // Stays true until one candidate fully matches. It also
                                        // stays true when there are no candidates or when every
                                        // candidate was skipped, which sends the read into the
                                        // default fallback below.
                                        var errorOcurred = true;
                                        foreach (var item in bpConfigurations)
                                        {
                                            var cName = item.Key;
                                            // Copies the candidate's entries into a list because
                                            // they are enumerated several times below.
                                            var configurationsList = item.Value.ToList();

                                            if (configurationsList != null)
                                            {
                                                // A candidate containing any runtime variable-text
                                                // entry is skipped as a whole. Such a value is never
                                                // matched against the device and can only be
                                                // reported through the default fallback.
                                                if (configurationsList.Any(c => c.Method == ConfigurationMethod.SetVariableTextRuntime || c.Method == ConfigurationMethod.FilterVariableTextRuntime))
                                                {
                                                    LogWriter.Info($"Skipping Misania Button configuration read " + $"{cName} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                                    continue;
                                                }
                                            }

                                            var validatedConfigOfTheSameSet = true;
                                            var groupIndexes = new List<ushort>();

                                            // Collects the distinct GroupIndex values in
                                            // first-seen order. Where is lazy, so each Contains
                                            // call sees indexes added earlier in this same loop.
                                            // For entries with indexes 2, 1, 2 the list becomes
                                            // [2, 1].
                                            foreach (var conf in configurationsList.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                            {
                                                groupIndexes.Add(conf.GroupIndex);
                                            }

                                            // Checks entries group by group in that order and
                                            // stops at the first entry the device reports as not
                                            // set. Every entry belongs to some group, so a
                                            // candidate passes only if all its entries are set.
                                            // For groups [2, 1], a failing entry in group 2 means
                                            // group 1 is never queried.
                                            foreach (var index in groupIndexes)
                                            {
                                                // Each check goes through the open test-engine
                                                // handle; the out value is discarded because only
                                                // the yes/no answer is used.
                                                if (configurationsList.Where(conf => index == conf.GroupIndex).Any(conf => !device.IsConfigurationSet(conf, devHandle, testEngineWrapper, out _)))
                                                {
                                                    validatedConfigOfTheSameSet = false;
                                                    break;
                                                }
                                            }

                                            // The first passing candidate in enumeration order
                                            // wins, and the break stops further device queries. If
                                            // two candidates would both match, the earlier one is
                                            // reported.
                                            if (validatedConfigOfTheSameSet)
                                            {
                                                errorOcurred = false;
                                                configurationSet.Add(DataService.Instance.GetBPButtonConfigurationName(), cName);
                                                break;
                                            }
                                        }

                                        // When nothing matched, the button flagged IsDefault is
                                        // recorded under the same key. Its name is taken from the
                                        // settings without any device check.
                                        if (errorOcurred)
                                        {
                                            LogWriter.Debug($"Did not found Misania Button option, trying to set to default");
                                            var defaultItem = misaniaButtons.FirstOrDefault(pb => pb.IsDefault);
                                            if (defaultItem != null)
                                            {
                                                LogWriter.Debug($"Found default Misania Button option " + defaultItem.Name + ", setting current to default");
                                                configurationSet.Add(DataService.Instance.GetBPButtonConfigurationName(), defaultItem.Name);
                                            }
                                            else
                                            {
                                                LogWriter.Warn("No option set for Misania Button or option read failed, setting to null.");
                                                // With no default either, a null value is recorded
                                                // under the key and the overall result drops to
                                                // partial success. The read then carries on with the
                                                // device options.
                                                configurationSet.Add(DataService.Instance.GetBPButtonConfigurationName(), null);
                                                success = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogWriter.Error($"Failed to find any Misania Button configuration options for ADK {device?.CurrentADK?.AdkId}");
                                        // In the test-engine path a missing candidate list ends
                                        // the whole read before any device option is looked at.
                                        // The finally blocks still close the handle and report
                                        // whatever configurationSet holds.
                                        return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                                    }
                                }
                                else
                                {
                                    LogWriter.Error($"Failed to read Misania Button current device settings for device ID {device?.DeviceID}");
                                    // Without misania button settings this path returns before the
                                    // device options are touched.
                                    return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                                }

                                /***Now Device options ***/
                                var deviceOptions = device.CurrentDeviceSettings?.DeviceOptions;
                                var deviceOptionsEnabled = device.CurrentDeviceSettings?.DeviceOptionsEnabled;

                                // This path needs at least one option; an empty list falls through
                                // to DeviceSettingsReadFailed, whereas the HID path accepts an
                                // empty list.
                                if (deviceOptions != null && deviceOptions.Any())
                                {
                                    if (deviceOptionsEnabled != null)
                                    {
                                        //Update the enabled state of the device options and if set, the custom description
                                        foreach (var option in deviceOptions)
                                        {
                                            // Overrides are matched by DeviceOptionId, and the
                                            // first match wins; options without a match keep their
                                            // values.
                                            var optCustomData = deviceOptionsEnabled != null && option != null ? deviceOptionsEnabled.FirstOrDefault(opt => opt.DeviceOptionId == option.DeviceOptionId) : null;
                                            if (optCustomData != null)
                                            {
                                                option.IsEnabled = optCustomData.IsEnabled;
                                                if (!string.IsNullOrEmpty(optCustomData.Description)) { option.Description = optCustomData.Description; }
                                                // Sub-option lists are replaced only when the
                                                // override supplies a non-empty list, so an empty
                                                // override list never wipes the option's own
                                                // sub-options.
                                                if (optCustomData.ValueSubOptions != null && optCustomData.ValueSubOptions.Any())
                                                {
                                                    option.ValueSubOptions = optCustomData.ValueSubOptions;
                                                }
                                                if (optCustomData.StateSubOptions != null && optCustomData.StateSubOptions.Any())
                                                {
                                                    option.StateSubOptions = optCustomData.StateSubOptions;
                                                }
                                            }
                                        }
                                    }

                                    foreach (var option in deviceOptions)
                                    {
                                        // Null entries and disabled options, including those
                                        // disabled by the override just applied, get no entry in
                                        // configurationSet at all, not even a null one.
                                        if (option == null)
                                        {
                                            LogWriter.Debug($"Found null device option for Device ID {device.DeviceID}, skipping...");
                                            continue;
                                        }

                                        if (!option.IsEnabled)
                                        {
                                            LogWriter.Debug($"Device Option {option.Name} is disabled for Device ID {device?.DeviceID}, skipping...");
                                            continue;
                                        }

                                        // Candidates are built from the option together with all
                                        // of its sub-options. The same GetAllSubOptions call later
                                        // supplies the default value.
                                        var deviceOptionConfigurations = device.CurrentADK.GetDeviceOptionValueConfigurations(option, option.GetAllSubOptions());
                                        if (deviceOptionConfigurations != null)
                                        {
                                            // Matching works as for the misania button. Runtime
                                            // text candidates are skipped, every entry is checked
                                            // group by group through the handle, and the first
                                            // full match is stored under option.Name.
                                            var errorOcurred = true;
                                            foreach (var item in deviceOptionConfigurations)
                                            {
                                                var cName = item.Key;
                                                var configurationsList = item.Value.ToList();

                                                if (configurationsList != null)
                                                {
                                                    if (configurationsList.Any(c => c.Method == ConfigurationMethod.SetVariableTextRuntime || c.Method == ConfigurationMethod.FilterVariableTextRuntime))
                                                    {
                                                        LogWriter.Info($"Skipping Device Option configuration read " + $"{option.Name}:{item.Key} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                                        continue;
                                                    }
                                                }

                                                var validatedConfigOfTheSameSet = true;
                                                var groupIndexes = new List<ushort>();

                                                foreach (var conf in configurationsList.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                                {
                                                    groupIndexes.Add(conf.GroupIndex);
                                                }

                                                foreach (var index in groupIndexes)
                                                {
                                                    if (configurationsList.Where(conf => index == conf.GroupIndex).Any(conf => !device.IsConfigurationSet(conf, devHandle, testEngineWrapper, out _)))
                                                    {
                                                        validatedConfigOfTheSameSet = false;
                                                        break;
                                                    }
                                                }

                                                if (validatedConfigOfTheSameSet)
                                                {
                                                    errorOcurred = false;
                                                    configurationSet.Add(option.Name, cName);
                                                    break;
                                                }
                                            }

                                            if (errorOcurred)
                                            {
                                                LogWriter.Debug($"Did not found value for " + option.Name + " device option, trying to set to default");
                                                // The first sub-option flagged IsDefault is
                                                // recorded, again without checking the device.
                                                var defaultItem = option.GetAllSubOptions().FirstOrDefault(so => so.IsDefault);
                                                if (defaultItem != null)
                                                {
                                                    LogWriter.Debug($"Found default value for " + option.Name + " - " + defaultItem.Name + ", setting current to default");
                                                    configurationSet.Add(option.Name, defaultItem.Name);
                                                }
                                                else
                                                {
                                                    LogWriter.Warn("No option set for Device Option " + option.Name + " or option read failed, setting to null.");
                                                    configurationSet.Add(option.Name, null);
                                                    // A single option without any match or default is
                                                    // enough to lower the whole result to partial
                                                    // success, even if every other option matched.
                                                    success = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                                }
                                            }
                                        }
                                        else
                                        {
                                            LogWriter.Error($"Failed to find any Device Option {option.Name} configuration sub options for ADK {device?.CurrentADK?.AdkId}");
                                            // One option without candidates ends the whole read
                                            // with DeviceSettingsReadFailed, and the options after
                                            // it are never processed. Entries already added still
                                            // appear in the reported configuration text.
                                            return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                                        }
                                    }
                                    // Reached after every option was processed. An empty
                                    // configurationSet yields NotSatisfiedWithOptions; otherwise
                                    // the result is success, possibly lowered to partial success
                                    // along the way.
                                    return configurationSet.Settings.Any() ? success : DeviceServiceOperationResult.NotSatisfiedWithOptions;
                                }

                                LogWriter.Error($"Failed to read Device Options current device settings for device ID {device?.DeviceID}");
                                return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                            }
                            finally
                            {
                                // Closes the handle before the return value leaves the block, so
                                // the handle does not outlive this read.
                                testEngineWrapper.CloseTestEngine(devHandle);
                            }
                        }

                        // Reached only when TryOpenTestEngine returned 0.
                        LogWriter.Warn("TestEngine can't open the device");
                        return DeviceServiceOperationResult.OpenTestEngineFailed;
                    }

                    // Reads the whole configuration once; every later check in this path looks up
                    // entries in this byte array instead of querying the device again.
                    byte[] fullConfigHidData = device.ReadConfigurationHID();

                    // A null dump skips all matching and ends the read with
                    // FailedToReadDeviceHidData.
                    if (fullConfigHidData != null)
                    {
                        var misaniaButtons = device.CurrentDeviceSettings?.MisaniaButtons;
                        var misaniaButtonsEnabled = device.CurrentDeviceSettings?.MisaniaButtonsEnabled;

                        if (misaniaButtons != null)
                        {
                            if (misaniaButtonsEnabled != null)
                            {
                                //Update the enabled state of the misania buttons
                                foreach (var button in misaniaButtons)
                                {
                                    // The override merge is the same as in the test-engine path:
                                    // matched by MisaniaButtonId, with the text field following
                                    // IsEnabled.
                                    var pbCustomData = misaniaButtonsEnabled != null ? misaniaButtonsEnabled.FirstOrDefault(pb => pb.MisaniaButtonId == button.MisaniaButtonId) : null;
                                    if (pbCustomData != null)
                                    {
                                        button.IsEnabled = pbCustomData.IsEnabled;
                                        button.IsTextFieldEnabled = pbCustomData.IsEnabled;
                                        button.IsOnlyNumbersTextField = pbCustomData.IsOnlyNumbersTextField;
                                        if (!string.IsNullOrEmpty(pbCustomData.Description)) { button.Description = pbCustomData.Description; }
                                    }
                                }
                            }

                            // The HID candidate lists carry HIDConfigurationMethod values, so the
                            // runtime text filter below tests that enum instead of
                            // ConfigurationMethod.
                            var bpConfigurations = device.CurrentADK.GetMisaniaButtonValueHidConfigurations(misaniaButtons);

                            if (bpConfigurations != null)
                            {
                                var errorOcurred = true;
                                foreach (var item in bpConfigurations)
                                {
                                    var cName = item.Key;
                                    var configurationsList = item.Value.ToList();

                                    if (configurationsList != null)
                                    {
                                        // As in the test-engine path, a candidate with any runtime
                                        // variable-text entry is skipped whole and can only be
                                        // reported through the default.
                                        if (configurationsList.Any(c => c.Method == HIDConfigurationMethod.SetVariableTextRuntime || c.Method == HIDConfigurationMethod.FilterVariableTextRuntime))
                                        {
                                            LogWriter.Warn($"Skipping Device Option HID configuration " + $"{cName} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                            continue;
                                        }
                                    }

                                    var validatedConfigOfTheSameSet = true;
                                    var groupIndexes = new List<ushort>();

                                    // The distinct GroupIndex values are built the same lazy way,
                                    // so indexes 2, 1, 2 give [2, 1].
                                    foreach (var conf in configurationsList.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                    {
                                        groupIndexes.Add(conf.GroupIndex);
                                    }

                                    foreach (var index in groupIndexes)
                                    {
                                        // Checks against the dump through the byte-array overload
                                        // of IsConfigurationSet; no handle is involved on this
                                        // path.
                                        if (configurationsList.Where(conf => index == conf.GroupIndex).Any(conf => !device.IsConfigurationSet(conf, fullConfigHidData, out _)))
                                        {
                                            validatedConfigOfTheSameSet = false;
                                            break;
                                        }
                                    }

                                    if (validatedConfigOfTheSameSet)
                                    {
                                        errorOcurred = false;
                                        // The first fully matching candidate is recorded and the
                                        // break stops further lookups.
                                        configurationSet.Add(DataService.Instance.GetBPButtonConfigurationName(), cName);
                                        break;
                                    }
                                }

                                if (errorOcurred)
                                {
                                    LogWriter.Debug($"Did not found Misania Button option, trying to set to default");
                                    // The same default fallback applies: the IsDefault button is
                                    // recorded, or a null value with partial success.
                                    var defaultItem = misaniaButtons.FirstOrDefault(pb => pb.IsDefault);
                                    if (defaultItem != null)
                                    {
                                        LogWriter.Debug($"Found default Misania Button option " + defaultItem.Name + ", setting current to default");
                                        configurationSet.Add(DataService.Instance.GetBPButtonConfigurationName(), defaultItem.Name);
                                    }
                                    else
                                    {
                                        LogWriter.Warn("No option set for Misania Button or option read failed, setting to null.");
                                        configurationSet.Add(DataService.Instance.GetBPButtonConfigurationName(), null);
                                        success = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                    }
                                }
                            }
                            else
                            {
                                // Unlike the test-engine path, a missing candidate list here is
                                // only logged. No button entry is added and the read goes on to
                                // the device options.
                                LogWriter.Error($"Failed to find any Misania Button HID configuration options for ADK {device?.CurrentADK?.AdkId}");
                            }
                        }
                        else
                        {
                            // A missing button list still ends this path before the device
                            // options.
                            LogWriter.Error($"Failed to read Misania Button current device settings for device ID {device?.DeviceID}");
                            return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                        }

                        /***Now Device options ***/
                        var deviceOptions = device.CurrentDeviceSettings?.DeviceOptions;
                        var deviceOptionsEnabled = device.CurrentDeviceSettings?.DeviceOptionsEnabled;

                        // Only null is rejected here. An empty option list skips straight to the
                        // final return, where the outcome depends on whether a button entry was
                        // collected.
                        if (deviceOptions != null)
                        {
                            if (deviceOptionsEnabled != null)
                            {
                                //Update the enabled state of the device options and if set, the custom description
                                foreach (var option in deviceOptions)
                                {
                                    // The override merge is the same as in the test-engine path:
                                    // first match by DeviceOptionId, with sub-option lists
                                    // replaced only when non-empty.
                                    var optCustomData = deviceOptionsEnabled != null && option != null ? deviceOptionsEnabled.FirstOrDefault(opt => opt.DeviceOptionId == option.DeviceOptionId) : null;
                                    if (optCustomData != null)
                                    {
                                        option.IsEnabled = optCustomData.IsEnabled;
                                        if (!string.IsNullOrEmpty(optCustomData.Description)) { option.Description = optCustomData.Description; }
                                        if (optCustomData.ValueSubOptions != null && optCustomData.ValueSubOptions.Any())
                                        {
                                            option.ValueSubOptions = optCustomData.ValueSubOptions;
                                        }
                                        if (optCustomData.StateSubOptions != null && optCustomData.StateSubOptions.Any())
                                        {
                                            option.StateSubOptions = optCustomData.StateSubOptions;
                                        }
                                    }
                                }
                            }

                            foreach (var option in deviceOptions)
                            {
                                // Null and disabled options are skipped without adding any entry.
                                if (option == null)
                                {
                                    LogWriter.Debug($"Found null device option for Device ID {device.DeviceID}, skipping...");
                                    continue;
                                }

                                if (!option.IsEnabled)
                                {
                                    LogWriter.Debug($"Device Option {option.Name} is disabled for Device ID {device?.DeviceID}, skipping...");
                                    continue;
                                }

                                // The candidates come from the HID variant and use the option plus
                                // all of its sub-options, as in the test-engine path.
                                var deviceOptionConfigurations = device.CurrentADK.GetDeviceOptionValueHidConfigurations(option, option.GetAllSubOptions());
                                if (deviceOptionConfigurations != null)
                                {
                                    var errorOcurred = true;
                                    foreach (var item in deviceOptionConfigurations)
                                    {
                                        var cName = item.Key;
                                        var configurationsList = item.Value.ToList();

                                        if (configurationsList != null)
                                        {
                                            if (configurationsList.Any(c => c.Method == HIDConfigurationMethod.SetVariableTextRuntime || c.Method == HIDConfigurationMethod.FilterVariableTextRuntime))
                                            {
                                                LogWriter.Warn($"Skipping Device Option HID configuration " + $"{option.Name}:{item.Key} has unsupported TextField type in ADK {device.CurrentADK.AdkId}.");
                                                continue;
                                            }
                                        }

                                        var validatedConfigOfTheSameSet = true;
                                        var groupIndexes = new List<ushort>();

                                        foreach (var conf in configurationsList.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                        {
                                            groupIndexes.Add(conf.GroupIndex);
                                        }

                                        foreach (var index in groupIndexes)
                                        {
                                            // Every entry of a candidate must be found set in the
                                            // dump, checked group by group in first-seen order and
                                            // stopping at the first miss.
                                            if (configurationsList.Where(conf => index == conf.GroupIndex).Any(conf => !device.IsConfigurationSet(conf, fullConfigHidData, out _)))
                                            {
                                                validatedConfigOfTheSameSet = false;
                                                break;
                                            }
                                        }

                                        if (validatedConfigOfTheSameSet)
                                        {
                                            errorOcurred = false;
                                            configurationSet.Add(option.Name, cName);
                                            break;
                                        }
                                    }

                                    if (errorOcurred)
                                    {
                                        LogWriter.Debug($"Did not found value for " + option.Name + " device option, trying to set to default");
                                        // When no candidate matched, the first sub-option flagged
                                        // IsDefault is recorded; with none, a null value is stored
                                        // and the result drops to partial success.
                                        var defaultItem = option.GetAllSubOptions().FirstOrDefault(so => so.IsDefault);
                                        if (defaultItem != null)
                                        {
                                            LogWriter.Debug($"Found default value for " + option.Name + " - " + defaultItem.Name + ", setting current to default");
                                            configurationSet.Add(option.Name, defaultItem.Name);
                                        }
                                        else
                                        {
                                            LogWriter.Warn("No option set for Device Option " + option.Name + " or option read failed, setting to null.");
                                            configurationSet.Add(option.Name, null);
                                            success = DeviceServiceOperationResult.DeviceConfigurationPartialSuccess;
                                        }
                                    }
                                }
                                else
                                {
                                    // Also only logged here: the option gets no entry and the
                                    // remaining options are still processed.
                                    LogWriter.Error($"Failed to find any Device Option {option.Name} configuration sub options for ADK {device?.CurrentADK?.AdkId}");
                                }
                            }
                            // Follows the same final rule as the test-engine path. Because missing
                            // candidate lists on this path are only logged, a read that skipped
                            // options can still return Success.
                            return configurationSet.Settings.Any() ? success : DeviceServiceOperationResult.NotSatisfiedWithOptions;
                        }

                        // Reached when the device options list itself is null.
                        LogWriter.Error($"Failed to read Device Options current device settings for device ID {device?.DeviceID}");
                        return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                    }

                    LogWriter.Error($"Failed to read full HID configuration for DeviceId={device?.DeviceID}");
                    // Reached when ReadConfigurationHID returned null; nothing was matched, so the
                    // configuration text reflects an empty set.
                    return DeviceServiceOperationResult.FailedToReadDeviceHidData;
                }

                LogWriter.Warn("CurrentADK is null");
                // Reached only when CurrentADK is null, before either path starts.
                return DeviceServiceOperationResult.CoreConfigurationNotFound;
            }
            catch (Exception e)
            {
                // Any exception from either path is logged and mapped to UnknownError. On the
                // test-engine path the handle has already been closed by the inner finally by the
                // time this runs.
                LogWriter.Error(LogWriter.GetExceptionString(e));
                return DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                // Runs on every exit, so callers receive the partial configuration alongside error
                // codes as well as with Success.
                configuration = configurationSet.ToString();
                LogWriter.Trace("Exiting...");
            }
        }
    }
}
