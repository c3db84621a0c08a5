using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Linq;
using System.Threading.Tasks;

using RenriVel;

using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOSettings;
using ObsaRio.ELLEVIOServerInteraction;
using ObsaRio.DeferredErrors;

namespace ObsaRio
{
    public class ELLEVIOUpdaterApi : IDisposable
    {
        #region Private Members
        /// <summary>
        /// Guards every access to _CancellationTokens, which is touched from caller threads and
        /// from background tasks.
        /// </summary>
        private static readonly object _CancellationLock = new object();
        /// <summary>
        /// Static and shared by all operations; a list of pairs rather than a dictionary so one
        /// context can own several pending operations.
        /// </summary>
        private static List<KeyValuePair<ulong, CancellationTokenSource>> _CancellationTokens = new List<KeyValuePair<ulong, CancellationTokenSource>>();
        private SdkState APIState = SdkState.Idle;
        /// <summary>
        /// Reported by GetSDKVersion and written to the log at construction.
        /// </summary>
        internal static readonly Version SDKVersion = new Version("210.1.18");
        #endregion

        #region Private properties
        private static readonly string LoggingPath = "logs/ObsaRio.log";
        private ELLEVIOInterfaces.IConfigManager configManager;
        private ELLEVIOInterfaces.IDeviceService deviceService;
        private ELLEVIOInterfaces.IDataServerService dataServerService;
        #endregion

        /// <summary>
        /// Set by Initialize and cleared only by CeaseActivity with isAppTerminated.
        /// </summary>
        public static ELLEVIOUpdaterApi Instance { get; private set; }
        private ELLEVIOInterfaces.IDataService dataService;

        private ELLEVIOUpdaterApi(SdkDataSourceMode sdkDataSourceMode, int logLevel, ServerType serverType) 
        {
            // Handlers are attached before anything else so failures during the rest of
            // construction are logged and published as deferred errors.
            Application.ThreadException += Application_ThreadException;
            // WinForms throws InvalidOperationException if this is called after the application
            // has created its first window, so the SDK must be initialized before that.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // The logger is configured before any message is written; the level is applied
            // afterwards by SetLoggingLevelInternal.
            LogWriter.SetLoggerConfiguration(LogWriter.LoggerConfiguration(LoggingPath));

            LogWriter.Info("ELLEVIOUpdaterApi initialization.");
            LogWriter.Info(string.Format("ELLEVIO Updater SDK version {0}", SDKVersion));
            SetLoggingLevelInternal(logLevel);

            configManager = ConfigManager.Instance;

            // Only an explicit Online or Offline mode writes into the configuration; ConfigFile
            // keeps whatever the stored configuration says.
            if (sdkDataSourceMode != SdkDataSourceMode.ConfigFile)
            {
                LogWriter.Info(string.Format("Client application is explicitly overriding default LogLevel and configuration setting. OfflineMode = {0}", sdkDataSourceMode == SdkDataSourceMode.Offline));
                configManager.Configuration.OfflineModeEnabled = (sdkDataSourceMode == SdkDataSourceMode.Offline);
            }

            deviceService = DeviceService.Instance;

            dataServerService = DataServerService.Instance;
            // The server type is applied before the data service is created and started, so its
            // first run already uses it.
            dataServerService.SetServerType(serverType);

            dataService = DataService.Instance;
            dataService.DatabaseUpdated += (s, a) =>
            {
                // Updates raised while the data service is initializing are not forwarded, so
                // DBUpdated subscribers see only later changes.
                if (a.IsInitializingUpdate)
                {
                    LogWriter.Trace("Ignoring initializing db update.");
                }
                else
                {
                    DBUpdatedEvent?.Invoke();
                }
            };

            // Start the data service when the SDK is online and headsets are connected.
            if (!configManager.Configuration.OfflineModeEnabled && deviceService.HasConnectedDevices)
            {
                dataService.Run();
            }

            deviceService.SubscribeBaseEvents(OnDeviceConnected, OnDeviceDisconnected);
            // Subscribed last, so the offline override above does not reach OnConfigChanged and
            // the data service is started only by the explicit check before it.
            configManager.ConfigChanged += OnConfigChanged;
        }

        public bool OfflineModeEnabled 
        { 
            get { return configManager.Configuration.OfflineModeEnabled; } 
        }

        private void OnDeviceConnected(Device device)
        {
            // In offline mode a new headset never starts the data service.
            if (!configManager.Configuration.OfflineModeEnabled)
            {
                dataService.Run();
            }
        }

        private void OnDeviceDisconnected(Device device)
        {
            // Stops the data service only once the last headset has gone; earlier disconnects
            // leave it running.
            if (!deviceService.HasConnectedDevices)
            {
                dataService.Stop();
            }
        }

        private void OnConfigChanged(object sender, ConfigChangedEventArgs args)
        {
            // Reacts only to changes of OfflineModeEnabled; going offline, or going online with no
            // headsets attached, both stop the data service.
            if (args.ChangedParameters.Contains("OfflineModeEnabled"))
            {
                if (!configManager.Configuration.OfflineModeEnabled && deviceService.HasConnectedDevices)
                {
                    dataService.Run();
                }
                else
                {
                    dataService.Stop();
                }
            }
        }

        void SetLoggingLevelInternal(int logLevel)
        {
            // Any value outside LogLevels falls back to 3, the same default Initialize uses,
            // instead of failing.
            if (!Enum.IsDefined(typeof(RenriVel.LogLevels), logLevel))
            {
                LogWriter.Warn(string.Format("Unknown LogLevel value {0} detected, defaulting to Info", logLevel));
                logLevel = 3;
            }

            LogWriter.Info(string.Format("Setting LogLevel to {0}", (RenriVel.LogLevels)logLevel));
            // Reconfigures the logger built in the constructor with the default level, keeping the
            // same log file.
            LogWriter.SetLoggerConfiguration(LogWriter.LoggerConfiguration(LoggingPath, (RenriVel.LogLevels)logLevel));
        }

        public static int Initialize(InitializeCallback callback, UInt64 context, SdkDataSourceMode dataSourceMode = SdkDataSourceMode.ConfigFile, int logLevel = 3, ServerType serverType = ServerType.Production)
        {
            ManualResetEvent invocationComplete = new ManualResetEvent(false);

            try
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                var token = cancellationTokenSource.Token;
                // Registered under the caller's context so CancelAsyncCallback(context) can reach
                // it; several operations may share one context and are then all cancelled
                // together.
                var tsItem = new KeyValuePair<UInt64, CancellationTokenSource>(context, cancellationTokenSource);

                // Only the first call builds the instance; on later calls the dataSourceMode,
                // logLevel and serverType arguments are ignored, the device events are reattached
                // after a cease, and the data service is restarted when headsets are connected.
                if (Instance == null)
                {
                    Instance = new ELLEVIOUpdaterApi(dataSourceMode, logLevel, serverType);
                }
                else
                {
                    if (Instance.APIState == SdkState.Idle)
                    {
                        Instance.deviceService.SubscribeBaseEvents(Instance.OnDeviceConnected, Instance.OnDeviceDisconnected);
                    }
                    if (Instance.deviceService.HasConnectedDevices)
                    {
                        // Restarts the data service on an existing instance, since CeaseActivity
                        // stopped it.
                        Instance.dataService.Run();
                    }
                }

                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                Task.Run(() =>
                {
                    try
                    {
                        // A cancellation after the task has started lands in the catch below and
                        // is reported to the callback as UnknownError, not suppressed as in
                        // GetSDKVersionAsync.
                        token.ThrowIfCancellationRequested();
                        // The state only becomes Active here, on the background task, so every
                        // other public method returns NotInitialized until this task has run, even
                        // after Initialize has returned Success.
                        Instance.APIState = SdkState.Active;
                        // Blocks until Initialize has returned (its finally sets the event), so
                        // the callback can never arrive before the caller has the synchronous
                        // result; the extra 100 ms sleep delays it further.
                        invocationComplete.WaitOne();
                        Thread.Sleep(100);
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success), Instance, context);
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error("Exception caught when creating a ELLEVIOUpdaterAPI instance.");
                        LogWriter.Error(LogWriter.GetExceptionString(e));
                       
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError), Instance, context);
                    }
                    finally
                    {
                        lock (_CancellationLock)
                        {
                            // Removes this operation's own entry; if a cancel already removed it,
                            // nothing happens.
                            _CancellationTokens.Remove(tsItem);
                        }
                        invocationComplete.WaitOne();
                        invocationComplete.Dispose();
                    }
                }, token);

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception e)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.AsyncInvocationFailed);
            }
            finally
            {
                // Setting the event in finally releases the waiting task on every exit path,
                // including the failure path, so the background task never blocks forever.
                invocationComplete.Set();
            }
        }

        public int SetLoggingLevel(int logLevel)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            try
            {
                SetLoggingLevelInternal(logLevel);
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while setting logging level.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogWriter.Fatal(string.Format("ObsaRio Domain Exception: {0}", (Exception)e.ExceptionObject));
            // Published as UnknownError through DeferredErrorNotifier, so only handlers passed as
            // Deferred to SubscribeEvents see it.
            DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError));
        }

        private void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            LogWriter.Fatal(string.Format("ObsaRio Thread Exception: {0}", e.Exception));
            // Reached only for exceptions on WinForms UI threads, because of the CatchException
            // mode set in the constructor.
            DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError));
        }

        public int CeaseActivity(bool isAppTerminated = false)
        {
            try
            {
                // Returns NotInitialized also after an earlier CeaseActivity has already set the
                // state back to Idle.
                if (Instance == null || Instance.APIState != SdkState.Active)
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
                }

                // Device events are detached first so a connect or disconnect during shutdown
                // cannot restart or stop the data service behind this method.
                deviceService.UnsubscribeBaseEvents(OnDeviceConnected, OnDeviceDisconnected);

                if (_CancellationTokens != null)
                {
                    lock (_CancellationLock)
                    {
                        if (_CancellationTokens != null)
                        {
                            foreach (var item in _CancellationTokens)
                            {
                                // Cancel before Dispose so any task still holding the token sees
                                // the cancellation; the list is then cleared, making the tasks'
                                // own Remove calls no-ops.
                                item.Value.Cancel();
                                item.Value.Dispose();
                            }
                            _CancellationTokens.Clear();
                        }
                    }
                }

                // A zero result means success; the first non-zero result is returned at once,
                // leaving APIState Active and the later services not yet stopped.
                int sdkResult = SdkOperationResultConverter.ToSdkOperationResult(deviceService.CeaseActivity());
                if (sdkResult != 0)
                {
                    deviceService.SubscribeBaseEvents(OnDeviceConnected, OnDeviceDisconnected);
                    return sdkResult;
                }

                sdkResult = SdkOperationResultConverter.ToSdkOperationResult(dataServerService.CeaseActivity());
                if (sdkResult != 0)
                {
                    return sdkResult;
                }

                sdkResult = SdkOperationResultConverter.ToSdkOperationResult(dataService.CeaseActivity());
                if (sdkResult != 0)
                {
                    return sdkResult;
                }

                Instance.APIState = SdkState.Idle;

                // Without termination the instance is kept, so a later Initialize reuses it
                // instead of constructing a new one.
                if (isAppTerminated)
                {
                    Instance.Dispose();
                    Instance = null;
                }

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught when executing CeaseActivity.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        public static int GetSDKVersion(out string version, int versionFieldCount = 3, CancellationToken? token = null)
        {
            version = null;
            try
            {
                token?.ThrowIfCancellationRequested();
                // Throws for a field count outside 0 to 3, since the version has three components;
                // for example 2 gives "210.1" and 3 gives "210.1.18".
                version = SDKVersion.ToString(versionFieldCount);
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the async wrapper can tell a user cancellation apart from a failure;
                // every other exception becomes UnknownError.
                throw;
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught when executing GetSDKVersion.");
                LogWriter.Error(LogWriter.GetExceptionString(e));
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        public static int GetSDKVersionAsync(GetSDKVersionCallback callback, UInt64 context, int versionFieldCount = 3)
        {
            ManualResetEvent invocationComplete = new ManualResetEvent(false);

            try
            {
                CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
                var token = cancellationTokenSource.Token;
                var tsItem = new KeyValuePair<UInt64, CancellationTokenSource>(context, cancellationTokenSource);
                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                Task.Run(() =>
                {
                    try
                    {
                        // The version is read before waiting, but the callback still waits for
                        // GetSDKVersionAsync to return, as in Initialize.
                        int sdkResult = GetSDKVersion(out string version, versionFieldCount, token);
                        invocationComplete.WaitOne();
                        Thread.Sleep(100);
                        token.ThrowIfCancellationRequested();
                        callback?.Invoke(sdkResult, version, context);
                    }
                    catch (OperationCanceledException)
                    {
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception e)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        LogWriter.Error(LogWriter.GetExceptionString(e));

                        // On failure the callback gets an empty version string, never null.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError), string.Empty, context);
                    }
                    finally
                    {
                        lock (_CancellationLock)
                        {
                            _CancellationTokens.Remove(tsItem);
                        }
                        invocationComplete.WaitOne();
                        invocationComplete.Dispose();
                    }
                }, token);

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.AsyncInvocationFailed);
            }
            finally
            {
                invocationComplete.Set();
            }
        }

        public int SubscribeEvents(AttachedDeviceCallback Attached, DetachedDeviceCallback Detached, DevicePropertiesUpdatedCallback DevicePropertiesUpdated, DBUpdatedCallback DBUpdated = null, DeferredErrorHandler Deferred = null, NoOpCallback NoOp = null, DeviceBatteryLevelCallback DeviceBatteryLevelChanged = null)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // General events are subscribed even if the device subscription below fails; its
            // result is not returned.
            SubscribeEventsInternal(DBUpdated, Deferred, NoOp);

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.SubscribeEvents(Attached, Detached, DevicePropertiesUpdated, DeviceBatteryLevelChanged));
        }

        private GeneralOperationResult SubscribeEventsInternal(DBUpdatedCallback DBUpdated, DeferredErrorHandler Deferred, NoOpCallback NoOp)
        {
            try
            {
                // Subscribing again adds the handlers again, so a repeated call delivers each
                // event twice; null handlers add nothing.
                DBUpdatedEvent += DBUpdated;
                NoOpEvent += NoOp;
                DeferredErrorNotifier.DeferredError += Deferred;

                return GeneralOperationResult.Success;
            }
            catch (Exception e)
            {
                LogWriter.Error("Error caught while subscribing to general events.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return GeneralOperationResult.UnknownError;
            }
        }

        public int ClearSubscriptions()
        {
            try
            {
                if (APIState != SdkState.Active)
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
                }

                // General subscriptions are cleared before device subscriptions; a failure here
                // leaves the device subscriptions in place.
                GeneralOperationResult localResult = ClearSubscriptionsInternal();
                if (localResult != GeneralOperationResult.Success)
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(localResult);
                }

                DeviceServiceOperationResult deviceResult = deviceService.ClearSubscriptions();
                if (deviceResult != DeviceServiceOperationResult.Success)
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(deviceResult);
                }

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to clear subscriptions.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        private GeneralOperationResult ClearSubscriptionsInternal()
        {
            try
            {
                // Assigning null drops every handler at once, including ones added by earlier
                // SubscribeEvents calls.
                NoOpEvent = null;
                DBUpdatedEvent = null;
                DeferredErrorNotifier.ClearSubscriptions();

                return GeneralOperationResult.Success;
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while trying to clear general subscriptions.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return GeneralOperationResult.UnknownError;
            }
        }

        public int SendNoOp(string text)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            try
            {
                // Handlers run synchronously on the caller's thread; one that throws stops the
                // rest and the call returns UnknownError.
                NoOpEvent?.Invoke(text);

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught during no-op invocation.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        /*CANCEL ASYNC CALLBACK*/
        public int CancelAsyncCallback(UInt64 context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // All four cancellations run in parallel and are always attempted; the overall result
            // is Success only if every one of them succeeds.
            var operationList = new List<Task<GeneralOperationResult>>()
            {
                Task.Run(() => CancelAsyncCallbackInternal(context)),
                Task.Run(() => deviceService.CancelAsyncCallback(context)),
                Task.Run(() => dataServerService.CancelAsyncCallback(context)),
                Task.Run(() => dataService.CancelAsyncCallback(context))
            };

            Task.WaitAll(operationList.ToArray());

            if (operationList.All(t => t.Result == GeneralOperationResult.Success))
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
        }

        private GeneralOperationResult CancelAsyncCallbackInternal(UInt64 context)
        {
            try
            {
                lock (_CancellationLock)
                {
                    // Every entry with this context is cancelled and disposed before any is
                    // removed, so the whole group goes together under one lock.
                    _CancellationTokens
                        .ForEach(t =>
                        {
                            if (t.Key == context)
                            {
                                t.Value.Cancel();
                                t.Value.Dispose();
                            }
                        });
                    _CancellationTokens.RemoveAll(t => t.Key == context);
                }
                return GeneralOperationResult.Success;
            }
            catch (Exception e)
            {
                LogWriter.Error("Exception caught while cancelling async callback.");
                LogWriter.Error(LogWriter.GetExceptionString(e));

                return GeneralOperationResult.UnknownError;
            }
        }

        public int GetConnectedHeadsets(out Device[] devices)
        {
            // The out value is set before the state check so callers get an empty array, not null,
            // when the SDK is not active.
            devices = Array.Empty<Device>();
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetAvailableDevices(out devices));
        }

        public int GetSerializedAvailableDevices(out string serializedDevices)
        {
            // Empty rather than null when the SDK is not active.
            serializedDevices = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetSerializedAvailableDevices(out serializedDevices));
        }

        public int GetHeadsetDetails(int DeviceID, out string deviceDetails)
        {
            deviceDetails = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetHeadsetDetails(DeviceID, out deviceDetails));
        }

        public int GetDeviceName(int DeviceID, out string deviceName)
        {
            deviceName = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceName(DeviceID, out deviceName));
        }

        public int GetCurrentFirmwareVersion(int DeviceID, out string deviceFWVersion)
        {
            deviceFWVersion = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetCurrentFirmwareVersion(DeviceID, out deviceFWVersion));
        }

        public int GetLatestFirmwareVersion(int DeviceID, out string deviceFWVersion)
        {
            deviceFWVersion = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetLatestFirmwareVersion(DeviceID, out deviceFWVersion));
        }

        public int GetDeviceFirmwareReleaseNoteUrl(int DeviceID, out string releaseNoteUrl)
        {
            releaseNoteUrl = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceFirmwareReleaseNoteUrl(DeviceID, out releaseNoteUrl));
        }

        public int GetDeviceRegulatoryCertificationUrl(int DeviceID, out string regCertUrl)
        {
            regCertUrl = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceRegulatoryCertificationUrl(DeviceID, out regCertUrl));
        }

        public int GetDeviceUserManualUrl(int DeviceID, out string usrManUrl)
        {
            usrManUrl = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceUserManualUrl(DeviceID, out usrManUrl));
        }

        public int GetAvailableFirmwareVersionsForDevice(int DeviceID, out string[] versions)
        {
            versions = Array.Empty<string>();
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetAvailableFirmwareVersions(DeviceID, out versions));
        }

        public int GetHeadsetImage(int DeviceID, out byte[] deviceImage)
        {
            // Unlike the other getters, the image stays null when the SDK is not active.
            deviceImage = null;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetHeadsetImage(DeviceID, out deviceImage));
        }

        public int InstallDrivers(InstallDriversCallback callback, UInt64 context) 
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.InstallDriversAsync(callback, context));
        }

        public int StartUpgrade(int DeviceID, UpdateStatusCallback statusCallBack, UpdateDeviceCallback callback, UInt64 context, string firmwareFile = null, bool isReportOnly = false)
        {
            // This overload passes no external flash firmware file and no external flash settings.
            return StartUpgrade(DeviceID, statusCallBack, callback, context, firmwareFile, null, null, isReportOnly);
        }

        public int StartUpgrade(int DeviceID, UpdateStatusCallback statusCallBack, UpdateDeviceCallback callback, UInt64 context, string firmwareFile, string externalFlashFirmwareFile, string externalFlashSettingsJson = null, bool isReportOnly = false)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.StartUpgrade(DeviceID, statusCallBack, callback, context, firmwareFile, externalFlashFirmwareFile, externalFlashSettingsJson, isReportOnly));
        }

        public int CancelFWUpgrade()
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.CancelFWUpgrade());
        }

        public int QueryConfigurationSettings(int DeviceID, out string configurationSettings)
        {
            configurationSettings = string.Empty;
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetConfigurationSettings(DeviceID, out configurationSettings));
        }

        public int QueryHeadsetConfiguration(int DeviceID, QueryHeadsetConfigurationCallback callback, UInt64 context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetHeadsetConfigurationAsync(DeviceID, callback, context));
        }

        public int SetHeadsetConfiguration(int DeviceID, string deviceConfiguration, SetHeadsetConfigurationByDeviceCallback deviceCallback, SetHeadsetConfigurationCallback callback, UInt64 context, bool isReportOnly = false)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.SetHeadsetConfigurationAsync(DeviceID, deviceConfiguration, deviceCallback, callback, context, isReportOnly));
        }

        public int ResetHeadsetConfiguration(int DeviceID, SetHeadsetConfigurationByDeviceCallback deviceCallback, SetHeadsetConfigurationCallback callback, UInt64 context, bool isReportOnly = false)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.ResetHeadsetConfigurationAsync(DeviceID, deviceCallback, callback, context, isReportOnly));
        }

        public int TestServerAccess(TestServerAccessCallback callback, UInt64 context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // Test connection if done while sdk is in offline mode should return corresponding error message 
            if (configManager.Configuration.OfflineModeEnabled)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ForbiddenInOfflineMode);
            }

            // The false argument is passed through unchanged to the data server service.
            return SdkOperationResultConverter.ToSdkOperationResult(dataServerService.TestServerConnectionAsync(callback, context, false));
        }

        public int SetSeverType(ServerType serverType)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(dataServerService.SetServerType(serverType));
        }

        public int RefreshConfig(RefreshConfigCallback callback, UInt64 context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // If the sdk is in offline mode, refreshing should return corresponding error message
            if (configManager.Configuration.OfflineModeEnabled)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ForbiddenInOfflineMode);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(dataService.RefreshConfigAsync(callback, context));
        }
        #region IDisposable implemention

        private bool _Disposed;
        /// <summary>
        /// Dispose of the API instance
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Explicit dispose of the API instance and its services
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Guards against a second dispose; the disposing flag is not consulted, so managed
            // services are disposed on either path.
            if (!_Disposed)
            {
                // Detached before the config manager is disposed so no change notification reaches
                // a half-disposed instance.
                configManager.ConfigChanged -= OnConfigChanged;
                Application.ThreadException -= Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;

                deviceService.Dispose();
                dataService.Dispose();
                dataServerService.Dispose();
                configManager.Dispose();

                _Disposed = true;
            }
        }
        #endregion

        #region Delegate Implements
        public delegate void DBUpdatedCallback();
        public delegate void NoOpCallback(string text);
        /// <summary>
        /// Private so only this class can raise them; external code registers through
        /// SubscribeEvents.
        /// </summary>
        private event DBUpdatedCallback DBUpdatedEvent;
        private event NoOpCallback NoOpEvent;
        #endregion
    }

}
