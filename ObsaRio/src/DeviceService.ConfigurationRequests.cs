/*
 * Builds a serialized description of a device's configurable settings, and starts background reads
 * and writes of headset configuration. GetConfigurationSettings works only from the cached
 * settings of a device in _AvailableDevices: it keeps enabled Misania Buttons and device options
 * that exist in the current ADK and have no text-field configuration. The two async entry points
 * register a CancellationTokenSource under the caller's context in the shared _CancellationTokens
 * collection, then start a task that waits until the entry method reaches its finally block.
 * GetHeadsetConfigurationInternal runs its checks in a fixed order and reports each outcome
 * through the callback. A cancellation surfaces as OperationCanceledException, which the task logs
 * without calling back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using RenriVel;
using VelreRia;
using ELLEVIOUtils;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using System.Threading.Tasks;
using VelreRia.DeviceOptions;
using ConfigDescription = ELLEVIOUtils.Configuration.ConfigDescription;
using ConfigSet = ELLEVIOUtils.Configuration.ConfigSet;

namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        #region Public SDK Methods

        /// <summary>
        /// Returns a status code and always fills configurationSettings from the finally block.
        /// Early exits such as DatabaseUnavailable or DeviceNotFound therefore yield the string
        /// form of an empty description, and an exception yields whatever had been added before it
        /// was thrown.
        /// </summary>
        public DeviceServiceOperationResult GetConfigurationSettings(int deviceId, out string configurationSettings)
        {
            LogWriter.Trace("Entering...");
            configurationSettings = string.Empty;

            // Declared outside the try block so the finally block can serialize it on every exit
            // path, including the early returns and the catch.
            ConfigDescription configDescription = ConfigDescription.Empty();

            try
            {
                // Checked before the device lookup. Returning here still runs the finally block,
                // so the caller gets an empty description.
                if (!_DatabaseAvailable)
                {
                    return DeviceServiceOperationResult.DatabaseUnavailable;
                }

                // Getting all the configs for the device - configuration count will vary per device.
                Device targetDevice = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                // If several devices share the ID, FirstOrDefault picks the first. A missing
                // device ends the method with an empty description.
                if (targetDevice == null)
                {
                    return DeviceServiceOperationResult.DeviceNotFound;
                }

                // Uses the settings already cached on the device. Nothing is read from the
                // hardware in this method.
                DeviceSettings deviceSettings = targetDevice.CurrentDeviceSettings;
                if (deviceSettings == null)
                {
                    return DeviceServiceOperationResult.DeviceSettingsReadFailed;
                }

                // Only RasHID and RasHIDwBT count as HID configuration devices. This flag chooses
                // between the HID and non-HID configuration maps and is passed to every
                // HasConfiguration lookup in both sections below.
                bool hidConfigTypeDevice = targetDevice.DeviceProperties.Mode == VelreRia.ModeType.RasHID || targetDevice.DeviceProperties.Mode == VelreRia.ModeType.RasHIDwBT;
                LogWriter.Trace($"Device Id {deviceId} is HID configuration type = {hidConfigTypeDevice}");

                // Misania Buttons.
                ICollection<MisaniaButton> misaniaButtons = deviceSettings.MisaniaButtons;
                // A null or empty button list skips the whole button section with a debug log. The
                // method still returns Success.
                if (misaniaButtons != null && misaniaButtons.Any())
                {
                    // Enabled flags from the custom data overwrite IsEnabled on the MisaniaButton
                    // objects themselves, so the device's cached settings are changed in place.
                    // Buttons without a matching entry keep their flag. For example, if A is false
                    // and B is true, and only A has an entry with IsEnabled true, both end up
                    // enabled. A null custom list leaves every flag unchanged.
                    ICollection<MisaniaButtonCustomData> misaniaButtonCustomData = deviceSettings.MisaniaButtonsEnabled;
                    if (misaniaButtonCustomData != null)
                    {
                        foreach (MisaniaButton button in misaniaButtons)
                        {
                            // If the custom data holds several entries for one button ID, the
                            // first one wins.
                            MisaniaButtonCustomData customData = misaniaButtonCustomData?.FirstOrDefault(pb => pb.MisaniaButtonId == button.MisaniaButtonId);
                            if (customData != null)
                            {
                                button.IsEnabled = customData.IsEnabled;
                            }
                        }
                    }

                    // The grouped button option is built only when at least one button is enabled
                    // after the override above.
                    if (misaniaButtons.Any(pb => pb.IsEnabled))
                    {
                        // all Buttons in the collection.
                        ConfigOptionDescription misaniaButtonsConfigOption = new ConfigOptionDescription(
                            DataService.Instance.GetBPButtonConfigurationName(),
                            DataService.Instance.GetBPButtonConfigurationDescription(),
                            DataService.Instance.GetBPButtonConfigurationLink(),
                            null);

                        // All buttons share one option whose name, description and link come from
                        // DataService. This flag becomes true only when a button passes both the
                        // ADK check and the text-field check, so an empty button group is never
                        // added.
                        bool addMisaniaButtonOption = false;
                        foreach (MisaniaButton button in misaniaButtons.Where(pb => pb.IsEnabled))
                        {
                            // A button must exist in the current ADK under the default BP button
                            // configuration name. A missing one is logged as a warning and
                            // skipped, not treated as an error.
                            if (!targetDevice.CurrentADK.HasConfiguration(ConfigurationDefinitions.DefaultBPButtonConfigName, button.Name, hidConfigTypeDevice))
                            {
                                LogWriter.Warn($"Misania Button {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                                    $"configuration {button.Name} not found in ADK {targetDevice.CurrentADK.AdkId}. Possible misconfiguration.");
                                continue;
                            }

                            // The map is keyed by button name. A button is skipped if any of its
                            // entries uses TextField or MultiSelectTextField. The HID branch
                            // checks HIDConfigurationMethod, and the other branch checks the
                            // parallel ConfigurationMethod values.
                            if (hidConfigTypeDevice)
                            {
                                var configMap = targetDevice.CurrentADK.GetMisaniaButtonValueHidConfigurations();
                                if (configMap != null && configMap.Any(c => c.Key == button.Name && c.Value.Any(cc => cc.Method == HIDConfigurationMethod.TextField || cc.Method == HIDConfigurationMethod.MultiSelectTextField)))
                                {
                                    LogWriter.Info($"Skipping Misania Button {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                                        $"configuration {button.Name} has unsupported TextField type in ADK {targetDevice.CurrentADK.AdkId}.");
                                    continue;
                                }
                            }
                            else
                            {
                                var configMap = targetDevice.CurrentADK.GetMisaniaButtonValueConfigurations();
                                if (configMap != null && configMap.Any(c => c.Key == button.Name && c.Value.Any(cc => cc.Method == ConfigurationMethod.TextField || cc.Method == ConfigurationMethod.MultiSelectTextField)))
                                {
                                    LogWriter.Info($"Skipping Misania Button {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                                        $"configuration {button.Name} has unsupported TextField type in ADK {targetDevice.CurrentADK.AdkId}.");
                                    continue;
                                }
                            }

                            addMisaniaButtonOption = true;
                            // Each button becomes one value entry that carries only its name and
                            // description.
                            misaniaButtonsConfigOption.Add(new ConfigOptionValueDescription
                            {
                                Name = button.Name,
                                Description = button.Description
                            });
                        }

                        if (addMisaniaButtonOption)
                        {
                            // The group is added once, after all enabled buttons have been
                            // checked.
                            configDescription.Add(misaniaButtonsConfigOption);
                        }
                    }
                    else
                    {
                        LogWriter.Debug($"No enabled Misania Buttons options found for Device ID {deviceId}.");
                    }
                }
                else
                {
                    LogWriter.Debug($"No Misania Buttons {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                        $"configuration found for Device ID {deviceId}. Possible db corruption.");
                }

                // Device options owned by ADK.
                ICollection<DeviceOption> deviceOptions = deviceSettings.DeviceOptions;
                // Device options follow the same enable-override pattern as the buttons. Unlike
                // the buttons, each enabled option becomes its own ConfigOptionDescription.
                if (deviceOptions != null && deviceOptions.Any())
                {
                    ICollection<DeviceOptionCustomData> deviceOptionCustomData = deviceSettings.DeviceOptionsEnabled;
                    if (deviceOptionCustomData != null)
                    {
                        foreach (DeviceOption option in deviceOptions)
                        {
                            // As with the buttons, this overwrites IsEnabled on the cached option
                            // objects. The first matching custom entry wins, and options without
                            // an entry keep their flag.
                            DeviceOptionCustomData customData = deviceOptionCustomData?.FirstOrDefault(opt => opt.DeviceOptionId == option.DeviceOptionId);
                            if (customData != null)
                            {
                                option.IsEnabled = customData.IsEnabled;
                            }
                        }
                    }

                    if (deviceOptions.Any(o => o.IsEnabled))
                    {
                        foreach (DeviceOption option in deviceOptions.Where(o => o.IsEnabled))
                        {
                            if (hidConfigTypeDevice)
                            {
                                // The map here belongs to one option and is not filtered by key.
                                // If any entry in it uses a text-field method, the whole option
                                // and all its sub-options are dropped.
                                var configMap = targetDevice.CurrentADK.GetDeviceOptionValueHidConfigurations(option);
                                if (configMap != null && configMap.Any(c => c.Value.Any(cc => cc.Method == HIDConfigurationMethod.TextField || cc.Method == HIDConfigurationMethod.MultiSelectTextField)))
                                {
                                    LogWriter.Info($"Skipping Device Option {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                                        $"configuration {option.Name} has unsupported TextField type in ADK {targetDevice.CurrentADK.AdkId}.");
                                    continue;
                                }
                            }
                            else
                            {
                                var configMap = targetDevice.CurrentADK.GetDeviceOptionValueConfigurations(option);
                                if (configMap != null && configMap.Any(c => c.Value.Any(cc => cc.Method == ConfigurationMethod.TextField || cc.Method == ConfigurationMethod.MultiSelectTextField)))
                                {
                                    LogWriter.Info($"Skipping Device Option {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                                        $"configuration {option.Name} has unsupported TextField type in ADK {targetDevice.CurrentADK.AdkId}.");
                                    continue;
                                }
                            }

                            // The option's own name, description and link are used. The fourth
                            // argument is null, as for the button group.
                            ConfigOptionDescription deviceConfigOption = new ConfigOptionDescription(option.Name, option.Description, option.Link, null);
                            bool addDeviceOption = false;
                            // Each sub-option is looked up in the ADK by option name and
                            // sub-option name, and its UserPrompt becomes the value description.
                            // For example, if option X has sub-options a and b and the ADK defines
                            // only X:a, then X is added with the single value a and b is logged as
                            // a warning.
                            foreach (DeviceSubOption subOption in option.GetAllSubOptions())
                            {
                                if (!targetDevice.CurrentADK.HasConfiguration(option.Name, subOption.Name, hidConfigTypeDevice))
                                {
                                    LogWriter.Warn($"Device Option {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                                        $"configuration {option.Name}:{subOption.Name} not found in ADK {targetDevice.CurrentADK.AdkId}. Possible misconfiguration.");
                                    continue;
                                }

                                addDeviceOption = true;
                                deviceConfigOption.Add(new ConfigOptionValueDescription
                                {
                                    Name = subOption.Name,
                                    Description = subOption.UserPrompt
                                });
                            }

                            // An option with no sub-option found in the ADK is left out entirely.
                            if (addDeviceOption)
                            {
                                configDescription.Add(deviceConfigOption);
                            }
                        }
                    }
                    else
                    {
                        LogWriter.Debug($"No enabled Device Options found for Device ID {deviceId}.");
                    }
                }
                else
                {
                    LogWriter.Debug($"No Device Options {(hidConfigTypeDevice ? "HID " : string.Empty)}" +
                        $"configuration found for Device ID {deviceId}. Possible db corruption.");
                }

                // Success is returned even if neither section added anything. In that case the
                // finally block produces an empty description.
                return DeviceServiceOperationResult.Success;
            }
            catch (Exception e)
            {
                // The catch returns UnknownError, but the finally block still serializes whatever
                // was collected before the exception.
                LogWriter.Error($"Exception caught when getting configuration settings for deviceId={deviceId}.");
                LogWriter.Error(LogWriter.GetExceptionString(e));
                return DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                configurationSettings = configDescription.ToString();
                LogWriter.Trace("Exiting...");
            }
        }

        /// <summary>
        /// Returns as soon as the work is scheduled. The real outcome, together with a
        /// configuration string, reaches the caller through the callback on a worker thread,
        /// carrying the caller's context value.
        /// </summary>
        public GeneralOperationResult GetHeadsetConfigurationAsync(int deviceId, QueryHeadsetConfigurationCallback callback, ulong context)
        {
            LogWriter.Trace($"Entering...");

            // This event acts as a gate. The task blocks on it until this method's finally block
            // sets it, so the callback cannot run before the entry method has finished its own
            // work.
            ManualResetEvent invocationComplete = new ManualResetEvent(false);

            try
            {
                var cancellationTokenSource = new CancellationTokenSource();
                var token = cancellationTokenSource.Token;
                // The pair is kept so that exactly this entry can be removed in the task's finally
                // block. The entry therefore exists only while the task runs.
                var tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, cancellationTokenSource);
                // The lock serializes access to the shared _CancellationTokens collection between
                // concurrent async calls and their task completions.
                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                // The token is also passed to Task.Run. If cancellation is requested before the
                // task starts, the delegate does not run at all.
                Task.Run(() =>
                {
                    try
                    {
                        invocationComplete.WaitOne();
                        invocationComplete.Dispose();
                        // Adds a fixed 100 ms delay after the gate opens and before the read
                        // begins.
                        Thread.Sleep(100);
                        // The returned status is discarded here. The caller learns the outcome
                        // only through the callback invoked inside
                        // GetHeadsetConfigurationInternal.
                        GetHeadsetConfigurationInternal(deviceId, callback, context, token);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancellation reaches this handler because
                        // GetHeadsetConfigurationInternal rethrows it. No callback is made.
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        LogWriter.Error(LogWriter.GetExceptionString(e));
                        // Any other failure in the task is reported as UnknownError with the
                        // string form of an empty ConfigSet.
                        string emptyConfig = ConfigSet.Empty().ToString();
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError), emptyConfig, context);
                    }
                    finally
                    {
                        lock (_CancellationLock)
                        {
                            _CancellationTokens.Remove(tsItem);
                        }
                    }

                }, token);

                // Success here means only that the task was queued, not that the read succeeded.
                return GeneralOperationResult.Success;
            }
            catch (Exception e)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(e));
                // AsyncInvocationFailed is returned if registering the token or scheduling the
                // task throws.
                return GeneralOperationResult.AsyncInvocationFailed;
            }
            finally
            {
                // The gate is set in finally so that a scheduled task is always released, whether
                // this method succeeded or failed.
                invocationComplete.Set();
                LogWriter.Trace("Exiting...");
            }
        }

        /// <summary>
        /// Runs checks in this order: upgrade in progress, configuration write in progress, device
        /// present, latest firmware known, firmware not older. Each refusal invokes the callback
        /// with its result and an empty ConfigSet, then returns the same result. A null token
        /// disables the cancellation checks. Cancellation is checked only between steps, not during
        /// the device switch or the read.
        /// </summary>
        private DeviceServiceOperationResult GetHeadsetConfigurationInternal(int deviceId, QueryHeadsetConfigurationCallback callback, ulong context, CancellationToken? token)
        {
            LogWriter.Trace($"Entering...");
            Device targetDevice;
            DeviceServiceOperationResult result;
            string latestVersion;

            try
            {
                token?.ThrowIfCancellationRequested();

                // An upgrade in progress is checked first, so it takes precedence over a
                // configuration write in progress.
                if(IsUpgradeInProgressCheck())
                {
                    LogWriter.Error($"Unable to start configuration for device ID={deviceId} - device upgrade operation is in progress.");
                    callback.Invoke(
                        SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.UpgradeInProgress),
                        ConfigSet.Empty().ToString(), context);
                    result = DeviceServiceOperationResult.UpgradeInProgress;
                    return result;
                }

                token?.ThrowIfCancellationRequested();

                if (IsConfigurationInProgressCheck())
                {
                    LogWriter.Error($"Unable to start configuration for device ID={deviceId} - device configuration operation is in progress.");
                    callback.Invoke(
                        SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationWriteInProgress),
                        ConfigSet.Empty().ToString(), context);
                    result = DeviceServiceOperationResult.DeviceConfigurationWriteInProgress;
                    return result;
                }

                token?.ThrowIfCancellationRequested();

                // The device is looked up only when the task runs, after the gate and the delay. A
                // device that was removed in the meantime is reported as DeviceNotFound.
                targetDevice = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (targetDevice == null)
                {
                    callback.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceNotFound),
                        ConfigSet.Empty().ToString(), context);
                    result = DeviceServiceOperationResult.DeviceNotFound;
                    return result;
                }

                token?.ThrowIfCancellationRequested();

                // If the latest version cannot be obtained, that failure result is passed to the
                // callback unchanged.
                result = GetLatestFirmwareVersion(deviceId, out latestVersion);
                if (result != DeviceServiceOperationResult.Success)
                {
                    LogWriter.Error($"Failed to get latest FW Version for device Id = {deviceId}");
                    callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(result), ConfigSet.Empty().ToString(), context);
                    return result;
                }

                ELLEVIOUtils.Version deviceCurrentVersion = new ELLEVIOUtils.Version(targetDevice.FWVersion);
                ELLEVIOUtils.Version deviceLatestVersion = new ELLEVIOUtils.Version(latestVersion);
                // Only firmware ordered strictly below the latest version by the Version
                // comparison is refused. An equal or newer version proceeds.
                if (deviceCurrentVersion < deviceLatestVersion)
                {
                    LogWriter.Error($"Device {deviceId} does not have latest FW version, failing the configuration read.");
                    callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationInvalidVersion), ConfigSet.Empty().ToString(), context);
                    result = DeviceServiceOperationResult.DeviceConfigurationInvalidVersion;
                    return result;
                }
                else
                {
                    token?.ThrowIfCancellationRequested();

                    // RasC1 devices are not read here. The request is queued and the device is
                    // switched to classic DFU. On success the stored callback and context are the
                    // only record of the request, and no callback is made in this method.
                    if (targetDevice.DeviceProperties.Mode == VelreRia.ModeType.RasC1)
                    {
                        // The check and the add happen under one lock, so two concurrent reads for
                        // the same device cannot both be queued.
                        lock (_ReadConfigurationQueueLock)
                        {
                            // Only one pending read is allowed per device ID. A second request is
                            // refused with DeviceConfigurationReadInProgress.
                            if (ReadConfigurationQueue.ContainsKey(deviceId))
                            {
                                LogWriter.Error($"Read Configuration already in progress for device ID {deviceId}");
                                callback.Invoke(
                                SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.DeviceConfigurationReadInProgress),
                                ConfigSet.Empty().ToString(), context);
                                result = DeviceServiceOperationResult.DeviceConfigurationReadInProgress;
                                return result;
                            }

                            LogWriter.Trace($"Trying to add a read configuration item to queue for device ID {deviceId}");
                            ReadConfigurationQueue.Add(deviceId, new ReadConfigurationQueueItem
                            {
                                Callback = callback,
                                Context = context
                            });
                        }

                        //switch to dfu
                        LogWriter.Debug($"Trying to switch device ID = {deviceId} to classic DFU mode, set current state to HidToDFUDeviceConfigurationReset");
                        // The state is set before the switch is attempted, and it is reset to Idle
                        // if the switch fails.
                        targetDevice.CurrentState = GlobalState.HidToDFUDeviceConfigurationReset;
                        LogWriter.Debug($"Call SwitchToClassicDFU");
                        if (!targetDevice.SwitchToClassicDFU())
                        {
                            LogWriter.Error($"SwitchToClassicDFU failed for device ID = {deviceId}");
                            //Need to remove this from the queue.
                            lock (_ReadConfigurationQueueLock)
                            {
                                LogWriter.Trace($"Trying to remove a read configuration item from the read queue for device ID {deviceId}");
                                // Removing the queued item on failure keeps later reads for this
                                // device from being refused as already in progress.
                                ReadConfigurationQueue.Remove(deviceId);
                            }
                            targetDevice.CurrentState = GlobalState.Idle;
                            callback.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.SwitchToDFUModeFailed), ConfigSet.Empty().ToString(), context);
                            result = DeviceServiceOperationResult.SwitchToDFUModeFailed;
                        }
                        else
                        {
                            // Success here means the switch to DFU was accepted. The read result
                            // itself is not yet known.
                            result = DeviceServiceOperationResult.Success;
                        }
                    }
                    else
                    {
                        string headsetConfiguration;
                        // All other modes read synchronously on this worker thread. The result
                        // string is passed to the callback exactly as returned.
                        DeviceServiceOperationResult operationResult = ReadHeadsetConfiguration(targetDevice, out headsetConfiguration);
                        if (callback != null)
                        {
                            callback.Invoke(SdkOperationResultConverter.ToSdkOperationResult(operationResult), headsetConfiguration, context);
                        }
                        result = operationResult;
                    }
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                // The exception is rethrown so the async wrapper can log the cancellation and skip
                // the callback.
                throw;
            }
            catch (Exception e)
            {
                // Like the checked refusals above, this path invokes the callback with an empty
                // ConfigSet and returns UnknownError.
                LogWriter.Error("Exception caught while getting device configuration.");
                LogWriter.Error(LogWriter.GetExceptionString(e));
                result = DeviceServiceOperationResult.UnknownError;
                callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(result), ConfigSet.Empty().ToString(), context);
                return result;
            }
            finally
            {
                LogWriter.Trace("Exiting...");
            }
        }

        /// <summary>
        /// Follows the same scheduling pattern as GetHeadsetConfigurationAsync. It registers a
        /// token under the context, gates the task until this method's finally block, and reports
        /// outcomes through the callbacks. The configuration string, both callbacks and
        /// isReportOnly are passed unchanged to SetHeadsetConfigurationInternal.
        /// </summary>
        public GeneralOperationResult SetHeadsetConfigurationAsync(int deviceId, string configuration, SetHeadsetConfigurationByDeviceCallback deviceCallback, SetHeadsetConfigurationCallback callback, ulong context, bool isReportOnly = false)
        {
            LogWriter.Trace($"Entering...");
            
            ManualResetEvent invocationComplete = new ManualResetEvent(false);

            try
            {
                var cancellationTokenSource = new CancellationTokenSource();
                var token = cancellationTokenSource.Token;
                var tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, cancellationTokenSource);
                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                Task.Run(() =>
                {
                    try
                    {
                        // The task waits for the gate set in this method's finally block, then
                        // waits a further 100 ms before starting.
                        invocationComplete.WaitOne();
                        invocationComplete.Dispose();
                        Thread.Sleep(100);
                        // The return value is not used here. Results reach the caller only through
                        // the callbacks passed in.
                        SetHeadsetConfigurationInternal(deviceId, configuration, deviceCallback, callback, context, token, isReportOnly);
                    }
                    catch (OperationCanceledException)
                    {
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        LogWriter.Error(LogWriter.GetExceptionString(e));
                        // This failure callback carries UnknownError, zero for both numeric
                        // arguments, and the caller's context.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError), 0, 0, context);
                    }
                    finally
                    {
                        lock (_CancellationLock)
                        {
                            // The token entry is removed after success, cancellation or failure
                            // alike.
                            _CancellationTokens.Remove(tsItem);
                        }
                    }
                }, token);

                return GeneralOperationResult.Success;
            }
            catch (Exception e)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(e));
                // A scheduling failure is reported synchronously through the return value. No
                // callback is made.
                return GeneralOperationResult.AsyncInvocationFailed;
            }
            finally
            {
                // Releases the gate on every path so that a queued task never waits forever.
                invocationComplete.Set();
                LogWriter.Trace("Exiting...");
            }
        }

        #endregion
    }

}
