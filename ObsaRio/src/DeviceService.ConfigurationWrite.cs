/*
 * Headset configuration is written or reset for every connected device that shares the requested
 * device's ProductId. SetHeadsetConfigurationInternal and ResetHeadsetConfigurationInternal run
 * the same checks in the same order. Between steps they test for cancellation, then refuse while
 * an upgrade runs, claim the configuration-in-progress state, find the device and require the
 * latest firmware on the whole group. Each early refusal sends the summary callback with zero
 * counts and returns the same code. Set then writes each device through ApplyHeadsetConfiguration,
 * or, in DFU mode, queues the devices in WriteConfigurationMetaData, starts
 * ClassicDFUStartConfigureNext and blocks on the completion source. Reset queues the devices, asks
 * each to restore defaults and waits up to 30 seconds on that source;
 * ResetHeadsetConfigurationAsync runs Reset on a pool thread whose token is stored under its
 * context.
 */
using BlueCreationWrappers;
using VelreRia;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using RenriVel;
using ELLEVIOUtils;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Threading;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.ServiceModel;
using static ObsaRio.ELLEVIOEnums.SdkOperationResultConverter;
using System.Windows.Forms;

namespace ObsaRio
{
    internal partial class DeviceService : Form, IDeviceService
    {
        #region Internal Methods

        /// <summary>
        /// Runs the checks, validates the JSON against the requested device, then writes it to the
        /// whole product group. The return code and the summary callback carry the same result,
        /// except on DFU cancellation, where no summary is sent. A cancelled token surfaces as
        /// OperationCanceledException rather than as a callback.
        /// </summary>
        ELLEVIOEnums.DeviceServiceOperationResult SetHeadsetConfigurationInternal(int deviceId,
                                                                                        string configuration,
                                                                                        SetHeadsetConfigurationByDeviceCallback deviceCallback,
                                                                                        SetHeadsetConfigurationCallback callback,
                                                                                        ulong context,
                                                                                        System.Threading.CancellationToken? token,
                                                                                        bool isReportOnly = false)
        {
            LogWriter.Trace("Entering...");
            bool configurationClaimed = false;
            try
            {
                // The token is nullable, so with no token every cancellation check here is
                // skipped.
                token?.ThrowIfCancellationRequested();

                // An upgrade in progress stops the call before the configuration state is claimed;
                // the callback gets zero succeeded and zero total.
                if (IsUpgradeInProgressCheck())
                {
                    LogWriter.Error(string.Format("Unable to start configuration for device ID={0} - device upgrade operation is in progress.", deviceId));
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.UpgradeInProgress.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.UpgradeInProgress;
                }

                token?.ThrowIfCancellationRequested();

                // A false return means another write already holds the configuration state; the
                // callbacks, configuration, context and token are handed over with the claim.
                configurationClaimed = SetConfigurationInProgress(deviceCallback, configuration, context, token);
                if (!configurationClaimed)
                {
                    LogWriter.Error(string.Format("Unable to start configuration for device ID={0} - another configuration is already in progress.", deviceId));
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteInProgress.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteInProgress;
                }

                token?.ThrowIfCancellationRequested();

                // The requested device only supplies the ProductId, model name, mode and
                // validation rules; the writes target the whole group found next.
                Device resultDevice = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (resultDevice == null)
                {
                    LogWriter.Error(string.Format("Failed to find device with device Id = {0}", deviceId));
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.DeviceNotFound.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.DeviceNotFound;
                }

                token?.ThrowIfCancellationRequested();

                // The group always includes the requested device itself, so it is never empty
                // here. For example, with three headsets of product A and one of product B, asking
                // for any A headset targets all three A headsets.
                List<Device> devices = _AvailableDevices.Where(d => d.DeviceProperties.ProductId == resultDevice.DeviceProperties.ProductId).ToList();

                // The latest firmware is looked up for the requested device only and used as the
                // bar for every device in the group.
                var fwVersionResult = GetLatestFirmwareVersion(deviceId, out string latestFWVersion);
                if (fwVersionResult != ELLEVIOEnums.DeviceServiceOperationResult.Success)
                {
                    LogWriter.Error(string.Format("Failed to get latest FW Version for device Id = {0}", deviceId));
                    callback?.Invoke(fwVersionResult.ToSdkOperationResult(), 0, 0, context);
                    return fwVersionResult;
                }

                // A single device below the latest version fails the whole operation before
                // anything is written to any device.
                if (devices.Any(d => new ELLEVIOUtils.Version(d.FWVersion) < new ELLEVIOUtils.Version(latestFWVersion)))
                {
                    LogWriter.Error($"One or more {resultDevice.DeviceModel?.Name} devices do not have latest FW version, failing the configuration.");
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidVersion.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidVersion;
                }

                token?.ThrowIfCancellationRequested();

                //Validate against CurrentADK
                bool jsonFormatValid;
                // Both PSKeys modes count as PSKeys for validation.
                bool isPSKeysModeType = ((resultDevice.DeviceProperties.Mode == ModeType.PSKeysMode) || (resultDevice.DeviceProperties.Mode == ModeType.PSKeysModeNoOCS));
                if (!resultDevice.IsConfigurationValid(configuration, !isPSKeysModeType, out jsonFormatValid))
                {
                    // jsonFormatValid splits the failure: JSON that parsed but broke the schema
                    // gives SchemaValidationError, and JSON that did not parse gives Malformed.
                    ELLEVIOEnums.DeviceServiceOperationResult retResult = jsonFormatValid ? ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidData : ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidFormat;
                    LogWriter.Error(string.Format("Device configuration validation failed, formatValid: {0}", jsonFormatValid));
                    callback?.Invoke(retResult.ToSdkOperationResult(), 0, 0, context);
                    return retResult;
                }

                token?.ThrowIfCancellationRequested();

                // Report-only runs every check but writes nothing, and reports Success with zero
                // counts.
                if (isReportOnly)
                {
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.Success.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.Success;
                }

                
                //Configure all devices

                if (resultDevice.DeviceProperties.Mode == ModeType.DFUMode)
                {
                    // The task is taken before any device is queued, because the queue chain
                    // completes this source and must not finish before it is captured.
                    var configurationTask = WriteConfigurationMetaData.WriteConfigurationTcs?.Task;
                    foreach (var device in devices)
                    {
                        LogWriter.Trace(string.Format("Adding device ID {0} to the write configuration queue.", device.DeviceID));
                        // Devices join the shared queue in group order;
                        // ClassicDFUStartConfigureNext always works on index 0.
                        WriteConfigurationMetaData.AddDevice(device);
                    }
                    // Only the first queued device is handled by this call; the overall outcome
                    // arrives through WriteConfigurationTcs.
                    ClassicDFUStartConfigureNext();

                    // Result blocks this thread with no timeout until the completion source is
                    // set.
                    ELLEVIOEnums.DeviceServiceOperationResult result = configurationTask.Result;

                    // A cancelled result sends no summary callback. Otherwise the success count
                    // comes from WriteConfigurationMetaData.Results, the total is the group size,
                    // and the context is the one stored in the metadata.
                    if (result != ELLEVIOEnums.DeviceServiceOperationResult.DeviceServiceOperationCancelled)
                    {
                        callback?.Invoke(result.ToSdkOperationResult(), WriteConfigurationMetaData.Results.Count(r => r == ELLEVIOEnums.DeviceServiceOperationResult.Success), devices.Count(), WriteConfigurationMetaData.Context);
                    }

                    return result;
                }

                // The combined result follows every device in turn. Example: writes of ok, fail,
                // ok give Success, then PartialDFUFailure, then PartialDFUFailure, because
                // anyFailed stays true. Writes of fail, fail give DFUFailed.
                ELLEVIOEnums.DeviceServiceOperationResult combinedResult = ELLEVIOEnums.DeviceServiceOperationResult.Success;
                var anySucceeded = false;
                var anyFailed = false;
                int numOfSuccessfulConfigWrites = 0;

                foreach (var device in devices)
                {
                    // Devices are written one after another, and the token is not checked inside
                    // this loop.
                    ELLEVIOEnums.DeviceServiceOperationResult deviceResult = ApplyHeadsetConfiguration(device, configuration);

                    if (deviceResult == ELLEVIOEnums.DeviceServiceOperationResult.Success)
                    {
                        anySucceeded = true;
                        numOfSuccessfulConfigWrites++;
                        combinedResult = anyFailed ? ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationPartialSuccess : ELLEVIOEnums.DeviceServiceOperationResult.Success;
                    }
                    else
                    {
                        anyFailed = true;
                        combinedResult = anySucceeded ? ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationPartialSuccess : ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteFailed;
                    }

                    // The per-device callback fires after each write, whatever its outcome.
                    deviceCallback?.Invoke(device.DeviceID, deviceResult.ToSdkOperationResult(), context);
                }
                // The summary reports how many writes succeeded out of the group size, for example
                // 2 of 3 in the ok, fail, ok case.
                callback?.Invoke(combinedResult.ToSdkOperationResult(), numOfSuccessfulConfigWrites, devices.Count(), context);

                return combinedResult;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller decides what to report; the finally block
                // still runs.
                throw;
            }
            catch (Exception e)
            {
                // Any other exception ends the call as UnknownError, through both the callback and
                // the return value.
                LogWriter.Error("Exception caught while setting device configuration.");
                LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.UnknownError.ToSdkOperationResult(), 0, 0, context);
                return ELLEVIOEnums.DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                // Frees the configuration state only if this call claimed it; an early refusal
                // leaves the claim of the operation that holds it.
                if (configurationClaimed)
                {
                    ResetIsConfigurationInProgress();
                }
                LogWriter.Trace("Exiting...");
            }
        }

        /// <summary>
        /// Follows the same checks as the set path, with ResetConfigurationString standing in for
        /// the configuration and no JSON validation. It resets every device in the group and
        /// returns whatever the shared completion source yields within 30 seconds.
        /// </summary>
        ELLEVIOEnums.DeviceServiceOperationResult ResetHeadsetConfigurationInternal(int deviceId,
                                                                                        SetHeadsetConfigurationByDeviceCallback deviceCallback,
                                                                                        SetHeadsetConfigurationCallback callback,
                                                                                        ulong context,
                                                                                        System.Threading.CancellationToken? token,
                                                                                        bool isReportOnly = false)
        {
            LogWriter.Trace("Entering...");
            bool configurationClaimed = false;
            try
            {
                token?.ThrowIfCancellationRequested();

                if (IsUpgradeInProgressCheck())
                {
                    LogWriter.Error(string.Format("Unable to start configuration reset for device ID={0} - device upgrade operation is in progress.", deviceId));
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.UpgradeInProgress.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.UpgradeInProgress;
                }

                token?.ThrowIfCancellationRequested();

                configurationClaimed = SetConfigurationInProgress(deviceCallback, ResetConfigurationString, context, token);
                if (!configurationClaimed)
                {
                    LogWriter.Error(string.Format("Unable to start configuration reset for device ID={0} - another configuration is already in progress.", deviceId));
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteInProgress.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteInProgress;
                }

                token?.ThrowIfCancellationRequested();

                Device resultDevice = _AvailableDevices.FirstOrDefault(dev => dev.DeviceID == deviceId);
                if (resultDevice == null)
                {
                    LogWriter.Error(string.Format("Failed to find device with device Id = {0}", deviceId));
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.DeviceNotFound.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.DeviceNotFound;
                }

                token?.ThrowIfCancellationRequested();

                List<Device> devices = _AvailableDevices.Where(d => d.DeviceProperties.ProductId == resultDevice.DeviceProperties.ProductId).ToList();

                var fwVersionResult = GetLatestFirmwareVersion(deviceId, out string latestFWVersion);
                if (fwVersionResult != ELLEVIOEnums.DeviceServiceOperationResult.Success)
                {
                    LogWriter.Error(string.Format("Failed to get latest FW Version for device Id = {0}", deviceId));
                    callback?.Invoke(fwVersionResult.ToSdkOperationResult(), 0, 0, context);
                    return fwVersionResult;
                }


                if (devices.Any(d => new ELLEVIOUtils.Version(d.FWVersion) < new ELLEVIOUtils.Version(latestFWVersion)))
                {
                    LogWriter.Error($"One or more {resultDevice.DeviceModel?.Name} devices do not have latest FW version, failing the configuration.");
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidVersion.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidVersion;
                }

                token?.ThrowIfCancellationRequested();

                if (isReportOnly)
                {
                    callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.Success.ToSdkOperationResult(), 0, 0, context);
                    return ELLEVIOEnums.DeviceServiceOperationResult.Success;
                }

                int numOfResetWrites = 0;
                // The task is captured before queueing for the same reason as in the DFU set path;
                // here the source is read without a null check.
                var configurationTask = WriteConfigurationMetaData.WriteConfigurationTcs.Task;
                foreach (var device in devices)
                {
                    // Each device is queued and marked as in a restore-default reset before the
                    // reset is requested.
                    WriteConfigurationMetaData.AddDevice(device);
                    device.CurrentState = GlobalState.DeviceConfigurationRestoreDefaultReset;
                    // A reset that is refused at once only triggers a per-device WriteFailed
                    // callback; the device stays queued and the loop goes on.
                    if (!device.ResetConfigurationToDefault())
                    {
                        deviceCallback?.Invoke(device.DeviceID, ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteFailed.ToSdkOperationResult(), context);
                    }
                }

                // If the source is not set within 30 seconds, the result becomes
                // DeviceServiceOperationCancelled, so a slow reset ends with no summary callback.
                // A faulted task throws from Wait and ends as UnknownError.
                var result = configurationTask.Wait(TimeSpan.FromSeconds(30)) ?
                                    configurationTask.Result :
                                    ELLEVIOEnums.DeviceServiceOperationResult.DeviceServiceOperationCancelled;

                if (result != ELLEVIOEnums.DeviceServiceOperationResult.DeviceServiceOperationCancelled)
                {
                    // The success count comes from WriteConfigurationMetaData.Results; the total is
                    // the size of the product group.
                    numOfResetWrites = WriteConfigurationMetaData.Results.Count(r => r == ELLEVIOEnums.DeviceServiceOperationResult.Success);
                    callback?.Invoke(result.ToSdkOperationResult(), numOfResetWrites, devices.Count(), context);
                }

                return result;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while resetting device configuration.");
                LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                callback?.Invoke(ELLEVIOEnums.DeviceServiceOperationResult.UnknownError.ToSdkOperationResult(), 0, 0, context);
                return ELLEVIOEnums.DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                // Frees the configuration state on every exit after this call claimed it, so a
                // later set or reset can claim it.
                if (configurationClaimed)
                {
                    ResetIsConfigurationInProgress();
                }
                LogWriter.Trace("Exiting...");
            }
        }
       
        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Takes the head of WriteConfigurationMetaData.Devices and asks it to switch to classic
        /// DFU. A successful switch returns with the device still at the head of the queue. A
        /// failed switch removes it, sets it to Idle and recurses to the next device, so the
        /// recursion is at most as deep as the queue. Exceptions are logged and not rethrown; they
        /// complete the shared source with UnknownError.
        /// </summary>
        void ClassicDFUStartConfigureNext()
        {
            LogWriter.Trace("Entering...");
            try
            {
                // An empty queue completes the shared source with DeviceNotFound. For example, if
                // every queued device fails to switch, the recursion empties the queue and ends
                // here.
                if (!WriteConfigurationMetaData.Devices.Any())
                {
                    LogWriter.Error("No devices to configure in WriteConfigurationMetadata.");
                    WriteConfigurationMetaData.WriteConfigurationTcs.SetResult(ELLEVIOEnums.DeviceServiceOperationResult.DeviceNotFound);
                    return;
                }

                Device device = WriteConfigurationMetaData.Devices.FirstOrDefault();

                // Null entries are dropped and the next entry is tried.
                if (device == null)
                {
                    LogWriter.Warn("Next device to configure in WriteConfigurationMetadata is null. Skipping...");
                    WriteConfigurationMetaData.Devices.RemoveAt(0);
                    ClassicDFUStartConfigureNext();
                    return;
                }

                LogWriter.Debug($"Trying to switch device ID = {device?.DeviceID} to classic DFU mode, set current state to HidToDFUDeviceConfigurationReset.");
                // The state is set before the switch call and is put back to Idle only if the
                // switch fails.
                device.CurrentState = GlobalState.HidToDFUDeviceConfigurationReset;

                LogWriter.Debug($"Call SwitchToClassicDFU");
                if (!device.SwitchToClassicDFU())
                {
                    LogWriter.Error($"SwitchToClassicDFU failed for device ID = {device.DeviceID}");
                    LogWriter.Trace($"Trying to remove a write configuration item from the write queue for device ID {device.DeviceID}");
                    WriteConfigurationMetaData.Devices.RemoveAt(0);
                    device.CurrentState = GlobalState.Idle;
                    ClassicDFUStartConfigureNext();
                }
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to configure next classic DFU device");
                LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                WriteConfigurationMetaData.WriteConfigurationTcs?.TrySetResult(ELLEVIOEnums.DeviceServiceOperationResult.UnknownError);
            }
            finally
            {
                LogWriter.Trace("Exiting...");
            }
        }

        /// <summary>
        /// Validates the configuration again for one device, replaces the BP button key with the
        /// default name, and converts the JSON into configuration items. Items are written group by
        /// group in order of first appearance. Non-PSKeys devices are written directly; PSKeys
        /// devices are written through a test engine handle. The first failed write stops the
        /// device with DeviceConfigurationWriteFailed, and any exception gives UnknownError.
        /// </summary>
        ELLEVIOEnums.DeviceServiceOperationResult ApplyHeadsetConfiguration(Device device, string configurationString)
        {
            LogWriter.Trace("Entering...");
            LogWriter.Debug($"Starting device configuration for device ID = {device.DeviceID}, configuration = [{configurationString}]");

            try
            {               
                // Devices that are not in a PSKeys mode take the simplified HID path.
                bool isSimplifiedConfigurationType = !device.IsPSKeysModeType();

                // Without a CurrentADK the JSON cannot be validated or converted, so the result is
                // CoreConfigurationNotFound.
                if (device.CurrentADK != null)
                {
                    bool jsonFormatValid;
                    if (device.IsConfigurationValid(configurationString, isSimplifiedConfigurationType, out jsonFormatValid))
                    {                       
                        // The key named by DataService's BP button configuration name is renamed
                        // to ConfigurationDefinitions.DefaultBPButtonConfigName before conversion.
                        configurationString = ELLEVIOUtils.JsonHelper.ReplaceKey(configurationString, DataService.Instance.GetBPButtonConfigurationName(), ConfigurationDefinitions.DefaultBPButtonConfigName);

                        if (isSimplifiedConfigurationType)//new hid configurations received
                        {
                            // A null or empty list of items is reported as
                            // DeviceSettingsReadFailed.
                            var hidConfigurations = device.CurrentADK.GetHidConfigurationsByJsonString(configurationString)?.ToList();
                            if (hidConfigurations != null && hidConfigurations.Any())
                            {                                
                                var groupIndexes = new List<ushort>();
                                // The Where filter reads groupIndexes while the loop fills it, so
                                // it yields distinct indexes in order of first appearance. For
                                // example, items with indexes 2, 1, 2, 3 give 2, 1, 3.
                                foreach (var hidConfItem in hidConfigurations.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                {
                                    groupIndexes.Add(hidConfItem.GroupIndex);
                                }

                                foreach (var groupIndex in groupIndexes)
                                {
                                    var configurationsInGroup = hidConfigurations.Where(conf => groupIndex == conf.GroupIndex);

                                    // Any stops at the first failed write, so later items and
                                    // groups are not written, and the items already written stay
                                    // applied.
                                    if (configurationsInGroup.Any(conf => !device.ApplyConfiguration(conf, string.Empty)))
                                    {
                                        return ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteFailed;
                                    }
                                }
                                return ELLEVIOEnums.DeviceServiceOperationResult.Success;
                            }
                            else
                            {
                                LogWriter.Error($"Failed to find configurations for given list of options");
                                return ELLEVIOEnums.DeviceServiceOperationResult.DeviceSettingsReadFailed;
                            }
                        }
                        else //Classic configurations
                        {
                            var configurations = device.CurrentADK.GetConfigurationsByJsonString(configurationString)?.ToList();
                            if (configurations != null && configurations.Any())
                            {

                                // A handle of 0 means the test engine could not open the device
                                // path, which gives OpenTestEngineFailed.
                                TestEngineWrapper testEngine = new TestEngineWrapper();
                                uint devHandle = testEngine.TryOpenTestEngine(device.DeviceProperties.DevicePath);
                                if (devHandle != 0)
                                {
                                    try
                                    {
                                        List<ushort> groupIndexes = new List<ushort>();
                                        // Builds the same first-appearance list of distinct group
                                        // indexes as the simplified path.
                                        foreach (var confItem in configurations.Where(conf => !groupIndexes.Contains(conf.GroupIndex)))
                                        {
                                            groupIndexes.Add(confItem.GroupIndex);
                                        }

                                        foreach (var index in groupIndexes)
                                        {
                                            var configurationsInGroup = configurations.Where(conf => index == conf.GroupIndex);

                                            // Every write shares the one open handle and engine,
                                            // and a failure stops the remaining groups.
                                            if (configurationsInGroup.Any(conf => !device.ApplyConfiguration(conf, string.Empty, devHandle, testEngine)))
                                            {
                                                LogWriter.Error($"Failed to apply configuration for deviceId={device.DeviceID}");
                                                return ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationWriteFailed;
                                            }
                                        }
                                        return ELLEVIOEnums.DeviceServiceOperationResult.Success;
                                    }
                                    finally
                                    {
                                        // The handle is closed on every path after a successful
                                        // open, including an early return after a failed write.
                                        testEngine.CloseTestEngine(devHandle);
                                    }
                                }
                                else
                                {
                                    LogWriter.Error($"TestEngine can't open the device");
                                    return ELLEVIOEnums.DeviceServiceOperationResult.OpenTestEngineFailed;
                                }
                            }
                            else
                            {
                                LogWriter.Error($"Failed to find configurations for given list of options");
                                return ELLEVIOEnums.DeviceServiceOperationResult.DeviceSettingsReadFailed;
                            }
                        }
                    }

                    // Reached only when the configuration failed validation for this device.
                    LogWriter.Warn($"Configuration string is not valid, jsonFormatValid={jsonFormatValid}");
                    return jsonFormatValid ? ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidData : ELLEVIOEnums.DeviceServiceOperationResult.DeviceConfigurationInvalidFormat;
                }

                LogWriter.Warn("CurrentADK is null");
                // Reached only when the device has no CurrentADK.
                return ELLEVIOEnums.DeviceServiceOperationResult.CoreConfigurationNotFound;
            }
            catch (Exception e)
            {
                LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                return ELLEVIOEnums.DeviceServiceOperationResult.UnknownError;
            }
            finally
            {
                LogWriter.Trace("Exiting...");
            }
        }        

        #endregion

        #region Public Methods

        /// <summary>
        /// Starts a reset on a pool thread and returns as soon as the task is scheduled; the
        /// outcome reaches the caller only through the callbacks. The task's cancellation source is
        /// stored under context in _CancellationTokens while the task runs.
        /// </summary>
        public GeneralOperationResult ResetHeadsetConfigurationAsync(int deviceId,
                                                                        SetHeadsetConfigurationByDeviceCallback deviceCallback,
                                                                        SetHeadsetConfigurationCallback callback,
                                                                        ulong context,
                                                                        bool isReportOnly = false)
        {
            LogWriter.Trace("Entering...");
            // The task waits on this event so its work never starts before this method has
            // returned.
            var invocationComplete = new ManualResetEvent(false);
            try
            {
                System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource();
                System.Threading.CancellationToken token = cts.Token;

                // Removal matches both the context and this exact source, so another entry with
                // the same context is left in place.
                KeyValuePair<ulong, System.Threading.CancellationTokenSource> tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, cts);

                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                // Passing the token to Task.Run means the delegate does not run at all if the
                // token is cancelled before the task starts.
                Task.Run(() =>
                {
                    try
                    {
                        invocationComplete.WaitOne();
                        invocationComplete.Dispose();
                        Thread.Sleep(100);
                        // The return code is discarded; ResetHeadsetConfigurationInternal has
                        // already reported through the callbacks.
                        this.ResetHeadsetConfigurationInternal(deviceId, deviceCallback, callback, context, token, isReportOnly);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled reset sends no callback of any kind.
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));

                        // Unexpected failures on the task report
                        // GeneralOperationResult.UnknownError with zero counts.
                        callback?.Invoke(GeneralOperationResult.UnknownError.ToSdkOperationResult(), 0, 0, context);
                    }
                    finally
                    {
                        lock (_CancellationLock)
                        {
                            // The source is removed on every exit of the task body, under the same
                            // lock that guarded the add.
                            _CancellationTokens.Remove(tsItem);
                        }
                    }
                }, token);

                // Success here only means the task was scheduled.
                return GeneralOperationResult.Success;
            }
            catch (Exception e)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                // Failing to set up or schedule the task gives AsyncInvocationFailed, and no
                // callback is sent.
                return GeneralOperationResult.AsyncInvocationFailed;
            }
            finally
            {
                // Set in finally so the waiting task is released on every path out of this method.
                invocationComplete.Set();
                LogWriter.Trace("Exiting...");
            }
        }

        #endregion
    }
}
