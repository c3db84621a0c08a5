/*
 * Exposes the SDK's public commands through one process-wide instance that ties together the
 * configuration, device, data-server, data and notification services, each taken from its own
 * singleton. Initialize builds the instance once and installs process-wide exception logging. It
 * applies the requested log level and data-source mode, and starts background data and
 * notification work only when online; after that, device connect and disconnect events and
 * offline-mode changes start or stop that work. Every command method first checks that APIState is
 * Active, which the task queued by Initialize sets, and most then forward to one service and
 * convert its result to an integer SDK code. Asynchronous calls register a cancellation source
 * under the caller's context in a static list guarded by a lock, so CancelAsyncCallback and
 * CeaseActivity can suppress pending callbacks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using RenriVel;
using ObsaRio.DeferredErrors;
using ObsaRio.ELLEVIODeviceStatistics;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using ObsaRio.ELLEVIOServerInteraction;
using ObsaRio.ELLEVIOSettings;
using ObsaRio.ELLEVIONotifications;
using System.Threading.Tasks;
using ClientIdManager = ELLEVIOUtils.ClientIdManager;

namespace ObsaRio
{
    /// <summary>
    ///   This class provides access to all SDK commands.
    /// </summary>
    public class ELLEVIOUpdaterApi : IDisposable
    {
        /// <summary>
        ///   <para>Version of SDK.</para>
        /// </summary>
        internal static readonly Version SDKVersion = new Version("210.3.3.0");

        /// <summary>
        /// Passed to the logger both when the instance is built and whenever the level changes, so
        /// every reconfiguration keeps the same log file and only the level differs between
        /// configurations.
        /// </summary>
        private static readonly String LoggingPath = "logs/ObsaRio.log";

        /// <summary>
        ///   Gets the singleton instance.
        /// </summary>
        /// <value>
        ///   The instance.
        /// </value>
        public static ELLEVIOUpdaterApi Instance { get; private set; }

        /// <summary>
        /// Obtained from ClientIdManager.GetOrCreate in the constructor, before the logger is
        /// configured, and then written to the startup log lines; only this class can set it.
        /// </summary>
        public Guid ClientId { get; private set; }

        /// <summary>
        /// Reads straight through to the shared configuration on each access instead of caching a
        /// copy. It therefore reflects the constructor's override and any later change to
        /// OfflineModeEnabled that other code makes.
        /// </summary>
        public bool OfflineModeEnabled
        {
            get { return configManager.Configuration.OfflineModeEnabled; }
        }

        /// <summary>
        ///   The <c>APIState</c> represents the present state of the API.
        /// </summary>
        private SdkState APIState = SdkState.Idle;

        /// <summary>
        /// Lock object for _CancellationTokens. Each add, remove, cancel and clear on that list in
        /// this class happens under it, because the list is touched both from client threads and
        /// from the pool tasks started by Initialize and GetSDKVersionAsync. It is static, like the
        /// list, so it is shared by every instance.
        /// </summary>
        private static readonly object _CancellationLock = new object();
        /// <summary>
        /// Pairs each caller-supplied context with the cancellation source of one pending
        /// asynchronous call. Because it is a list of pairs, several pending calls may carry the
        /// same context, and CancelAsyncCallbackInternal cancels every entry whose key matches.
        /// Each task removes its own pair in its finally block. Being static, the list outlives an
        /// instance that CeaseActivity(true) disposes.
        /// </summary>
        private static List<KeyValuePair<ulong, CancellationTokenSource>> _CancellationTokens = new List<KeyValuePair<ulong, CancellationTokenSource>>();

        /// <summary>
        /// Service references, each filled once in the constructor from that service's singleton
        /// Instance. The public methods forward to these references, and Dispose disposes them.
        /// </summary>
        IConfigManager configManager;
        IDeviceService deviceService;
        IDataServerService dataServerService;
        IDataService dataService;
        IDeviceStatisticsService deviceStatisticsService;
        INotificationService notificationService;

        #region Private methods

        /// <summary>
        /// Runs only from Initialize, and only when no instance exists. Order matters here. The
        /// logger is configured before anything is logged, and the configuration is fetched before
        /// the offline override writes to it. Services are assigned and their events wired before
        /// the device and configuration handlers are attached at the very end, so those handlers
        /// can rely on every service field already being set.
        /// </summary>
        private ELLEVIOUpdaterApi(SdkDataSourceMode sdkDataSourceMode, int logLevel, ServerType serverType)
        {
            // configure unhandled exception handlers
            Application.ThreadException += Application_ThreadException;
            // CatchException routes unhandled exceptions on Windows Forms UI threads to the
            // ThreadException handler attached above. This is a process-wide setting. If the host
            // application has already created a window, the framework throws
            // InvalidOperationException here, and Initialize's catch turns that into
            // AsyncInvocationFailed.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // Covers exceptions on threads that are not Windows Forms UI threads. This event only
            // lets the handler log the exception and publish an error. It does not stop the
            // runtime from terminating the process afterwards.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            ClientId = ClientIdManager.GetOrCreate();

            // The first logger configuration passes the path only, so the startup lines below are
            // written before the caller's level is applied by SetLoggingLevelInternal.
            LogWriter.SetLoggerConfiguration(LogWriter.LoggerConfiguration(LoggingPath));
            LogWriter.Info("ELLEVIOUpdaterApi initialization.");
            LogWriter.Info($"ELLEVIO Updater SDK version: {SDKVersion}");
            LogWriter.Info($"ELLEVIO Updater SKD client ID: {ClientId}");

            // Replaces the logger configuration with the caller's level. An integer not defined in
            // LogLevels is not rejected; SetLoggingLevelInternal falls back to Info and logs a
            // warning.
            SetLoggingLevelInternal(logLevel);

            // The configuration is read here. Unless the caller overrides it just below, its
            // OfflineModeEnabled value decides whether any background work starts.
            configManager = ConfigManager.Instance;

            // ConfigFile leaves the loaded OfflineModeEnabled value as it is. Any other mode
            // overwrites it: Offline writes true, and every other non-ConfigFile value writes
            // false.
            if (sdkDataSourceMode != SdkDataSourceMode.ConfigFile)
            {
                LogWriter.Info($"Client application is explicitly overriding default LogLevel and configuration setting. OfflineMode = {sdkDataSourceMode == SdkDataSourceMode.Offline}");
                // OnConfigChanged is attached only at the end of the constructor, so this instance
                // does not react to this assignment through that handler. The Run calls further
                // down start the services according to the final value instead.
                configManager.Configuration.OfflineModeEnabled = (sdkDataSourceMode == SdkDataSourceMode.Offline);
            }

            deviceService = DeviceService.Instance;

            dataServerService = DataServerService.Instance;
            // The server type is applied before any service is started below. The result of this
            // call is not checked here, whereas the public SetSeverType passes the same call's
            // result back to the client.
            dataServerService.SetServerType(serverType);

            dataService = DataService.Instance;

            // Forwards database updates to the client's DBUpdated callback, unless the update
            // carries the initializing flag, in which case it is only traced. Clients therefore
            // hear about later updates, not the initial load.
            dataService.DatabaseUpdated += (s, a) =>
            {
                if (!a.IsInitializingUpdate)
                {
                    // The delegate field is read when the event fires, so callbacks added later
                    // through SubscribeEvents are reached. When nothing is subscribed, nothing is
                    // called.
                    DBUpdatedEvent?.Invoke();
                }
                else
                {
                    LogWriter.Trace("Ignoring initializing db update.");
                }
            };

            deviceStatisticsService = DeviceStatisticsService.Instance;


            notificationService = NotificationService.Instance;

            // Relays the received JSON text unchanged to the NotificationsUpdated callbacks
            // subscribed at that moment. With no subscriber the text is dropped.
            notificationService.NotificationsReceived += json =>
            {
                NotificationsUpdatedEvent?.Invoke(json);
            };

            // Background work starts only when online. The notification service is started in that
            // case, but the data service starts only if a device is already connected; otherwise
            // OnDeviceConnected starts it later. In offline mode neither starts here, and
            // OnConfigChanged starts both if offline mode is switched off later.
            if (!configManager.Configuration.OfflineModeEnabled)
            {
                notificationService.Run();
                if (deviceService.HasConnectedDevices)
                {
                    dataService.Run();
                }
            }


            // Attached last, so these handlers only ever see a fully built instance. CeaseActivity
            // detaches this same pair.
            deviceService.SubscribeBaseEvents(OnDeviceConnected, OnDeviceDisconnected);
            // Dispose detaches this handler. The device handlers attached above are detached in
            // CeaseActivity instead.
            configManager.ConfigChanged += OnConfigChanged;
        }

        /// <summary>
        /// Called for every connection. While online it calls Run each time, even when another
        /// connected device has already started the data service. While offline it does nothing.
        /// </summary>
        private void OnDeviceConnected(Device device)
        {
            if (!configManager.Configuration.OfflineModeEnabled)
            {
                dataService.Run();
            }
        }

        /// <summary>
        /// Stops the data service only when the device service reports no connected device, so with
        /// two devices attached, the first disconnect leaves it running. Stop is called regardless
        /// of offline mode.
        /// </summary>
        private void OnDeviceDisconnected(Device device)
        {
            if (!deviceService.HasConnectedDevices)
            {
                dataService.Stop();
            }
        }

        /// <summary>
        /// Acts only when the changed parameter names include OfflineModeEnabled; other
        /// configuration changes are ignored here. Switching to online starts both the data and
        /// notification services even with no device connected, whereas the constructor and
        /// OnDeviceConnected start the data service only when a device is present. Switching to
        /// offline stops both.
        /// </summary>
        private void OnConfigChanged(object sender, ConfigChangedEventArgs args)
        {
            if (args.ChangedParameters.Contains("OfflineModeEnabled"))
            {
                if (!configManager.Configuration.OfflineModeEnabled)
                {
                    dataService.Run();
                    notificationService.Run();
                }
                else
                {
                    dataService.Stop();
                    notificationService.Stop();
                }
            }
        }

        /// <summary>
        /// Shared by the constructor and SetLoggingLevel. An integer outside the values defined by
        /// LogLevels logs a warning and is replaced by Info; a defined value is used as given. The
        /// "Setting LogLevel" line is written before the new configuration takes effect, so it
        /// appears under the previous level.
        /// </summary>
        private void SetLoggingLevelInternal(int logLevel)
        {
            if (!Enum.IsDefined(typeof(LogLevels), logLevel))
            {
                LogWriter.Warn($"Unknown LogLevel value {logLevel} detected, defaulting to Info");
                logLevel = (int)LogLevels.Info;
            }

            LogWriter.Info($"Setting LogLevel to {(LogLevels)logLevel}");
            // Rebuilds the whole logger configuration from the same path and the chosen level
            // instead of adjusting the current one.
            LogWriter.SetLoggerConfiguration(LogWriter.LoggerConfiguration(LoggingPath, (LogLevels)logLevel));
        }

        #endregion

        #region Public methods

        /// <summary>
        ///   Method initializes the singleton API instance.
        /// </summary>
        /// <param name="callback">
        ///   Callback method to be invoked when initialization is complete. Cannot be <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when API initialization
        ///   is complete. Used for tracking completion of async operation.
        /// </param>
        /// <param name="dataSourceMode">
        ///   <para>This enum parameter indicates whether the SDK should be loaded in Offline (loaded database) mode 
        ///   or whether the SDK should load automatically via value stored in <c>ELLEVIOUserSettings.xml</c> file.</para>
        ///   <para>This is an oprional parameter. If not provided the SDK will default to loading via 
        ///   <c>ELLEVIOUserSettings.xml</c> file.</para>
        /// </param>
        /// <param name="logLevel">
        ///   <para>This enum parameter indicates what logger level to enable during SDK execution.</para>
        ///   <para>This is an optional parameter. If not provided the SDK will default
        ///   to logging at the <c>Info</c> level.</para>
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if asynchronous initialization was successfully invoked
        ///     (actual initialization can still fail)</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if API's singleton has been initialized</item>
        ///   </list>
        /// </returns>
        public static int Initialize(
            InitializeCallback callback,
            ulong context,
            SdkDataSourceMode dataSourceMode = SdkDataSourceMode.ConfigFile,
            int logLevel = (int)LogLevels.Info,
            ServerType serverType = ServerType.Production)
        {
            // Holds back the task's callback until this method reaches its finally block, which
            // sets the event on every exit path. The callback therefore cannot run before
            // Initialize has produced its own return value. The 100 ms sleep after the wait adds a
            // further gap before the callback.
            ManualResetEvent invocationComplete = new ManualResetEvent(false);

            try
            {
                // The source is added under the caller's context before the task is queued, so
                // CancelAsyncCallback with that context, or CeaseActivity, can cancel it. Its
                // token is also passed to Task.Run, so a cancellation that lands before the task
                // is scheduled means the delegate never runs.
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                CancellationToken token = tokenSource.Token;
                KeyValuePair<ulong, CancellationTokenSource> tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, tokenSource);

                // The constructor runs only on the first call, or after CeaseActivity(true) has
                // cleared Instance. A repeat call keeps the existing instance, so the data-source
                // mode, log level and server type passed now are ignored. It reattaches the device
                // handlers and, when online, restarts the notification service and, with a device
                // connected, the data service.
                if (Instance == null)
                {
                    Instance = new ELLEVIOUpdaterApi(dataSourceMode, logLevel, serverType);
                }
                else
                {
                    Instance.deviceService.UnsubscribeBaseEvents(Instance.OnDeviceConnected, Instance.OnDeviceDisconnected);
                    Instance.deviceService.SubscribeBaseEvents(Instance.OnDeviceConnected, Instance.OnDeviceDisconnected);
                    if (!ConfigManager.Instance.Configuration.OfflineModeEnabled)
                    {
                        Instance.notificationService.Run();
                    }
                    if (!ConfigManager.Instance.Configuration.OfflineModeEnabled &&
                        Instance.deviceService.HasConnectedDevices)
                    {
                        Instance.dataService.Run();
                    }
                }

                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                // Activation happens on a pool thread. APIState becomes Active before the task
                // waits on the event, so command methods can already pass their state check before
                // the client receives the callback.
                Task.Run(() =>
                {
                    try
                    {
                        // A cancellation requested before this point throws here, and the general
                        // catch below turns it into an UnknownError callback rather than no
                        // callback at all.
                        token.ThrowIfCancellationRequested();
                
                        Instance.APIState = SdkState.Active;
                        invocationComplete.WaitOne();
                        Thread.Sleep(100);
                        // The callback receives the instance, so the client can take it from
                        // there. A null callback is skipped without error.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success), ELLEVIOUpdaterApi.Instance, context);
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Exception caught when creating a ELLEVIOUpdaterAPI instance.");
                        LogWriter.Error(LogWriter.GetExceptionString(ex));
                        // Any exception in the activation steps, including the cancellation check,
                        // reaches the client as UnknownError. If the exception came before the
                        // assignment, APIState keeps its previous value.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError), ELLEVIOUpdaterApi.Instance, context);
                    }
                    finally
                    {
                        // The pair is removed whether the callback succeeded or failed, so a
                        // finished call cannot be cancelled afterwards. If CeaseActivity has
                        // already cleared the list, Remove finds nothing and does nothing.
                        lock (_CancellationLock)
                        {
                            _CancellationTokens.Remove(tsItem);
                        }
                        invocationComplete.WaitOne();
                        invocationComplete.Dispose();
                    }
                }, token);

                // Success here only means the instance exists and the task was queued; the actual
                // outcome arrives through the callback.
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                // Reached when the constructor or the queuing of the task throws. No task runs in
                // that case, so no callback follows this return value.
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.AsyncInvocationFailed);
            }
            finally
            {
                // Releases the waiting task on every exit path, including the failure path above.
                invocationComplete.Set();
            }
        }

        /// <summary>
        /// Sets the logging level for the SDK.
        /// </summary>
        /// <param name="logLevel">LogLevel value to be set.</param>
        /// <returns>
        /// <para>Method returns:</para>
        /// <list type="bullet">
        /// <item><see cref="SdkOperationResult"/>.<c>Success</c> if logging level was set successfully</item>
        /// <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if unexpected exception occured while setting log level</item>
        /// </list>
        /// </returns>
        public int SetLoggingLevel(int logLevel)
        {
            // Requires the Active state like the other commands, even though the logger it
            // reconfigures is shared by the whole SDK.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            try
            {
                // An undefined level is not treated as failure. It falls back to Info inside
                // SetLoggingLevelInternal, and this method still returns Success.
                SetLoggingLevelInternal(logLevel);
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while setting logging level.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        /// <summary>
        /// Logs the exception object at Fatal level and publishes UnknownError through
        /// DeferredErrorNotifier. Clients that passed a Deferred handler to SubscribeEvents thereby
        /// learn of failures that happen outside any SDK call.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            LogWriter.Fatal($"ObsaRio Domain Exception: {(Exception)e.ExceptionObject}");
            DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError));
        }

        /// <summary>
        /// Reports the same way as the domain handler, for exceptions on Windows Forms UI threads
        /// that reach Application.ThreadException under the CatchException mode set in the
        /// constructor.
        /// </summary>
        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            LogWriter.Fatal($"ObsaRio Thread Exception: {e.Exception}");
            DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError));  
        }

        /// <summary>
        ///   Method causes the SDK to immediately cease adding device events to the handler's event queue, as well
        ///   as to immediately cease automatic querying for configuration status of an already connected device and performing
        ///   a restore/update activity of an already connected device. All current subscriptions to 
        ///   <see cref="AttachedDeviceCallback"/> and <see cref="DetachedDeviceCallback"/> will be removed.
        /// </summary>
        /// <param name="isAppTerminated"><c>true</c> if client application is shutting down, <c>false</c> otherwise.</param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        /// <item><see cref="SdkOperationResult"/>.<c>Success</c> if SDK activity was successfully stopped</item>
        /// <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if an exception occured during execution of activity to cease</item>
        /// <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        /// </list>
        /// </returns>
        public int CeaseActivity(bool isAppTerminated = false)
        {
            // Shutdown order: device events are detached first, so a new connection cannot restart
            // the data service. Next, pending callbacks are cancelled, and then each service stops
            // in turn. When a step reports failure, the method returns that code at once, later
            // services are not stopped, and APIState stays Active, so a later call passes the
            // state check again.
            try
            {
                // Also tests Instance for null, which is its state after an earlier
                // CeaseActivity(true); that case returns NotInitialized instead of touching a
                // cleared singleton.
                if ((Instance == null) || (Instance.APIState != SdkState.Active))
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
                }

                deviceService.UnsubscribeBaseEvents(OnDeviceConnected, OnDeviceDisconnected);

                if (_CancellationTokens != null)
                {
                    lock (_CancellationLock)
                    {
                        if (_CancellationTokens != null)
                        {
                            // Every pending source is cancelled and disposed, whatever its
                            // context, and the list is then emptied. Tasks still running find
                            // their pairs gone when their finally blocks call Remove, which then
                            // simply finds nothing.
                            foreach (KeyValuePair<ulong, CancellationTokenSource> item in _CancellationTokens)
                            {
                                item.Value.Cancel();
                                item.Value.Dispose();
                            }

                            _CancellationTokens.Clear();
                        }
                    }
                }

                // A non-Success result from a service is converted and returned unchanged, so the
                // returned code identifies the stage that failed and no later service is stopped.
                int result = SdkOperationResultConverter.ToSdkOperationResult(deviceService.CeaseActivity());
                if (result != (int)GeneralOperationResult.Success)
                {
                    deviceService.SubscribeBaseEvents(OnDeviceConnected, OnDeviceDisconnected);
                    return result;
                }

                // Stopping the notification service reports no result, so this step cannot end the
                // sequence early.
                notificationService.Stop();

                result = SdkOperationResultConverter.ToSdkOperationResult(dataServerService.CeaseActivity());
                if (result != (int)GeneralOperationResult.Success)
                {
                    return result;
                }

                result = SdkOperationResultConverter.ToSdkOperationResult(dataService.CeaseActivity());
                if (result != (int)GeneralOperationResult.Success)
                {
                    return result;
                }

                // Idle makes every state-checked command return NotInitialized until Initialize
                // queues its activation task again, which sets Active on the existing instance.
                Instance.APIState = SdkState.Idle;

                // With isAppTerminated, the services are disposed and the singleton is cleared, so
                // the next Initialize runs the constructor again. Without it, the instance and its
                // services are kept, and a later Initialize only reactivates them.
                if (isAppTerminated)
                {
                    Instance.Dispose();
                    Instance = null;
                }

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when executing CeaseActivity.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        /// <summary>
        ///   Method returns string representing the SDK version information.
        /// </summary>
        /// <param name="version">
        ///   SDK version information returned as formatted string.
        /// </param>
        /// <param name="versionFieldCount">
        ///   Optional parameter indicating the number of fields needed to format the version string.
        ///   Defaults to <c>3</c>. Range is <c>0-4</c>.
        /// </param>
        /// <param name="token"></param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if unexpected exception occured</item>
        ///   </list>
        /// </returns>
        public static int GetSDKVersion(out String version, int versionFieldCount = 3, CancellationToken? token = null)
        {
            version = null;
            try
            {
                token?.ThrowIfCancellationRequested();
                version = SDKVersion.ToString(versionFieldCount);
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown instead of being reported as an error, so
                // GetSDKVersionAsync can tell a cancelled request apart from a failure and skip
                // its callback.
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when executing GetSDKVersion.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        /// <summary>
        ///   Method returns string representing the SDK version information.
        /// </summary>
        /// <param name="callback">
        ///   Callback method to be invoked when asynchronous operation is complete. Cannot be 
        ///   <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <param name="versionFieldCount">
        ///   Optional parameter indicating the number of fields needed to format the version string.
        ///   Defaults to <c>3</c>. Range is <c>0-4</c>.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>AsyncInvocationFailed</c> if the asynchronous invocation failed</item>
        ///   </list>
        /// </returns>
        public static int GetSDKVersionAsync(GetSDKVersionCallback callback, ulong context,
            int versionFieldCount = 3)
        {
            // Static, so it needs neither Initialize nor the Active state. It uses the same gating
            // event as Initialize: the event is set in this method's finally block, so the
            // callback cannot run before this call has produced its return value.
            ManualResetEvent invocationComplete = new ManualResetEvent(false);
            try
            {
                CancellationTokenSource tokenSource = new CancellationTokenSource();
                CancellationToken token = tokenSource.Token;
                // The pair is registered under the caller's context before the task is queued, so
                // CancelAsyncCallback or CeaseActivity can reach it while the task is still
                // pending.
                KeyValuePair<ulong, CancellationTokenSource> tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, tokenSource);

                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                Task.Run(() =>
                {
                    try
                    {
                        // The version is computed before the wait, with the task's token so a
                        // cancelled request throws here. Only the delivery of the callback is held
                        // back by the event and the 100 ms pause.
                        int result = GetSDKVersion(out string version, versionFieldCount, token);
                        invocationComplete.WaitOne();
                        Thread.Sleep(100);
                        token.ThrowIfCancellationRequested();
                        callback?.Invoke(result, version, context);
                    }
                    catch (OperationCanceledException)
                    {
                        // A cancelled token, rethrown by GetSDKVersion, ends the task with this
                        // log line and no callback. This is how CancelAsyncCallback suppresses the
                        // result for a context.
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        LogWriter.Error(LogWriter.GetExceptionString(ex));
                        // Any other exception thrown inside the task, including one thrown by the
                        // client's own callback, lands here and is reported as UnknownError with
                        // an empty version string.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError), String.Empty, context);
                    }
                    finally
                    {
                        // Removes this call's pair on every outcome. Remove compares the stored
                        // pair, so other calls that share the same context keep their entries.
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
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.AsyncInvocationFailed);
            }
            finally
            {
                invocationComplete.Set();
            }
        }

        /// <summary>
        /// Subscribe to required and optional SDK event callbacks. Only one callback can be assigned per event family.
        /// </summary>
        /// <param name="Attached">ELLEVIOUpdaterAPI.AttachedDeviceCallback delegate. This caslback is NOT optional.</param>
        /// <param name="Detached">ELLEVIOUpdaterAPI.DetachedDeviceCallback delegate. This caslback is NOT optional.</param>
        /// <param name="DevicePropertiesUpdated">ELLEVIOUpdaterAPI.DevicePropertiesUpdatedCallback delegate. This caslback is NOT optional.</param>
        /// <param name="DBUpdated">ELLEVIOUpdaterAPI.DBUpdatedCallback delegate. This caslback is optional.</param>
        /// <param name="Deferred">ELLEVIOUpdaterAPI.DeferredErrorHandler delegate. This caslback is optional.</param>
        /// <param name="NoOp">ELLEVIOUpdaterAPI.NoOpCallback delegate. This caslback is optional.</param>
        /// <param name="DeviceBatteryLevelChanged">ELLEVIOUpdaterAPI.DeviceBatteryLevelCallback delegate. This caslback is optional.</param>
        /// <returns>
        /// <para>Method Returns:</para>
        /// <list type="bullet">
        /// <item><see cref="SdkOperationResult"/>.<c>Success</c> if event subscription completed successfully</item>
        /// <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        /// <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if unexpected exception occured while attempting to subscribe</item>
        /// </list>
        /// </returns>
        public int SubscribeEvents(AttachedDeviceCallback Attached, DetachedDeviceCallback Detached,
            DevicePropertiesUpdatedCallback DevicePropertiesUpdated, DBUpdatedCallback DBUpdated = null, DeferredErrorHandler Deferred = null, NoOpCallback NoOp = null, DeviceBatteryLevelCallback DeviceBatteryLevelChanged = null, NotificationsUpdatedCallback NotificationsUpdated = null)
        {
            // Returns NotInitialized before touching any callback. Past that check, the general
            // callbacks are combined into the existing delegates, and the device-related callbacks
            // go to the device service. Only the device service's result becomes the return value.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            SubscribeEventsInternal(DBUpdated, Deferred, NoOp, NotificationsUpdated);
            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.SubscribeEvents(Attached, Detached, DevicePropertiesUpdated, DeviceBatteryLevelChanged));
        }


        /// <summary>
        /// Uses +=, so each call adds to whatever is already subscribed and a null argument adds
        /// nothing. Deferred is attached to the static DeferredErrorNotifier, so it stays attached
        /// across Dispose until ClearSubscriptions clears that notifier.
        /// </summary>
        private GeneralOperationResult SubscribeEventsInternal(DBUpdatedCallback DBUpdated,
            DeferredErrorHandler Deferred, NoOpCallback NoOp, NotificationsUpdatedCallback NotificationsUpdated)
        {
            try
            {
                DBUpdatedEvent += DBUpdated;
                NotificationsUpdatedEvent += NotificationsUpdated;
                NoOpEvent += NoOp;

                DeferredErrorNotifier.DeferredError += Deferred;
                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error caught while subscribing to general events.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return GeneralOperationResult.UnknownError;
            }
        }

        /// <summary>
        ///   Method causes the SDK to remove all general and device callback subscriptions.
        /// </summary>
        /// <returns>
        /// <para>This method returns:</para>
        /// <list type="bullet">
        /// <item><see cref="SdkOperationResult"/>.<c>Success</c> if callback subscriptions were successfully cleared</item>
        /// <item><see cref="SdkOperationResult"/>.<c>DeviceHandlerError</c> if handler's previous session state is still active</item>
        /// <item><see cref="SdkOperationResult"/>.<c>LostDeviceHandlerSession</c> if no event subscriptions present</item>
        /// <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if unexpected exception occured while clearing callback subscriptions</item>
        /// </list>
        /// </returns>
        public int ClearSubscriptions()
        {
            try
            {
                if (APIState != SdkState.Active)
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
                }
                // General callbacks are cleared first. If that fails, the device callbacks are
                // left attached and the general failure code is returned; otherwise the device
                // service's code decides the result.
                GeneralOperationResult clearSubcriptionsByGeneralEvents = ClearSubscriptionsInternal();
                if (clearSubcriptionsByGeneralEvents != GeneralOperationResult.Success)
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(clearSubcriptionsByGeneralEvents);
                }

                DeviceServiceOperationResult clearSubcriptionsByDeviceEvents = deviceService.ClearSubscriptions();
                if (clearSubcriptionsByDeviceEvents != DeviceServiceOperationResult.Success)
                {
                    return SdkOperationResultConverter.ToSdkOperationResult(clearSubcriptionsByDeviceEvents);
                }

                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);

            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to clear subscriptions.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        /// <summary>
        /// Assigning null drops every delegate that earlier SubscribeEvents calls combined, all at
        /// once. The deferred-error handlers held by the static notifier are cleared in the same
        /// step.
        /// </summary>
        private GeneralOperationResult ClearSubscriptionsInternal()
        {
            try
            {
                NoOpEvent = null;
                DBUpdatedEvent = null;
                NotificationsUpdatedEvent = null;
                DeferredErrorNotifier.ClearSubscriptions();

                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to clear general subscriptions.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return GeneralOperationResult.UnknownError;
            }
        }

        /// <summary>
        ///   Method invokes a no-operation request to test for responsiveness of API.
        /// </summary>
        /// <param name="text">
        ///   Text containing feedback.
        ///   returned to caller.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if callback to test event subscription produced no errors</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if unexpected exception occured while invoking event callback</item>
        ///   </list>
        /// </returns>
        public int SendNoOp(String text)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }
            try
            {
                // The callback runs synchronously on the calling thread with the given text. An
                // exception thrown by the client's handler is logged and returned as UnknownError.
                // With no NoOp subscriber the call still returns Success.
                NoOpEvent?.Invoke(text);
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught during no-op invocation.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
            }
        }

        /// <summary>
        /// Cancels a callback from an asynchronous operation still awaiting invocation. Cancelling a callback for any/all
        /// asynchronous operation assigned the same context will result in NO callback notification.  Cannot be used to
        /// cancel a firmware upgrade/install, use <see cref="CancelFWUpgrade"/> for that purpose.
        /// </summary>
        /// <param name="context">
        /// <para>Optional context parameter generated and passed by client application during async operation.</para> 
        /// <para>NOTE: May be any unique valid <c>ulong</c> value.</para> 
        /// </param>
        /// <returns>
        /// <para>This method returns:</para>
        /// <list type="bullet">
        /// <item><see cref="SdkOperationResult"/>.<c>Success</c> if async callback was successfully canceled</item>
        /// <item><see cref="SdkOperationResult"/>.<c>LostDeviceHandlerSession</c> if no async callbacks are currently subscribed</item>
        /// <item><see cref="SdkOperationResult"/>.<c>ServerSessionError</c> if current callback was not found (no-op, possibly invoked)</item>
        /// <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if unexpected exception occured while clearing async callback subscriptions</item>
        /// <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        /// </list>
        /// </returns>
        public int CancelAsyncCallback(ulong context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // The same context is cancelled in four places in parallel: this class's token list
            // and the device, data-server and data services' own tracking. The method blocks in
            // Task.WaitAll until all four return.
            List<Task<GeneralOperationResult>> taskList = new List<Task<GeneralOperationResult>>()
            {
                Task.Run(() =>
                {
                    return CancelAsyncCallbackInternal(context);
                }),

                Task.Run(() =>
                {
                    return deviceService.CancelAsyncCallback(context);
                }),

                Task.Run(() =>
                {
                    return dataServerService.CancelAsyncCallback(context);
                }),

                Task.Run(() =>
                {
                    return dataService.CancelAsyncCallback(context);
                })
            };

            Task.WaitAll(taskList.ToArray());

            // Success requires all four results to be Success; any mixture collapses to
            // UnknownError. For example, three Success results and one failure still return
            // UnknownError, even though three of the cancellations took effect.
            if (taskList.All(t => t.Result == GeneralOperationResult.Success))
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.Success);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError);
        }

        /// <summary>
        /// Cancels and disposes every source registered under this context, then removes those
        /// entries. A context with no entries is not an error and still returns Success. Because
        /// contexts need not be unique, this suppresses every pending call that shares the context.
        /// </summary>
        private GeneralOperationResult CancelAsyncCallbackInternal(ulong context)
        {
            try
            {
                lock (_CancellationLock)
                {
                    _CancellationTokens.ForEach((t) =>
                    {
                        if (t.Key == context)
                        {
                            t.Value.Cancel();
                            t.Value.Dispose();
                        }
                    });

                    // Removal is a separate pass after ForEach, because List<T>.ForEach throws if
                    // the list is modified while it iterates.
                    _CancellationTokens.RemoveAll((t) => (t.Key == context));
                }

                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while cancelling async callback.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return GeneralOperationResult.UnknownError;
            }
        }

        /// <summary>
        ///   Method returns the array of DeviceType objects that represent all currently connected
        ///   headset devices. If no headsets are currently attached to the
        ///   system the out parameter will return <c>null</c>.
        /// </summary>
        /// <param name="devices">
        ///   Array of DeviceType objects representing all currently connected headset devices.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetConnectedHeadsets(out Device[] devices)
        {
            // devices starts as an empty array, so a NotInitialized return still hands back an
            // empty, non-null array. On the forwarded path the device service assigns it.
            devices = Array.Empty<Device>();

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetAvailableDevices(out devices));
        }

        /// <summary>
        ///   Method returns the a JSON string representing the array of DeviceType objects that
        ///   represent all currently connected headset devices.
        /// </summary>
        /// <param name="serializedDevices">
        ///   <para>JSON string representation of array of <see cref="Device"/> objects</para>
        ///   <para>Method returns <c>empty string</c> if any error occurs</para>
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully (regardless if devices available)</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>UnknownError</c> if unexpected exception occured while serializing device information to string</item>
        ///   </list>
        /// </returns>
        public int GetSerializedAvailableDevices(out String serializedDevices)
        {
            // serializedDevices starts as an empty string, so the NotInitialized path returns
            // empty text rather than null; the device service supplies the JSON otherwise.
            serializedDevices = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetSerializedAvailableDevices(out serializedDevices));
        }

        /// <summary>
        ///   Method returns the array of Strings for header setails
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for headset name
        /// </param>
        /// <param name="deviceDetails">
        ///   String Array of device details.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetHeadsetDetails(int DeviceID, out String deviceDetails)
        {
            // DeviceID is passed through unchecked; validating it and producing the details text
            // are left to the device service. The out value stays empty on NotInitialized.
            deviceDetails = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetHeadsetDetails(DeviceID, out deviceDetails));
        }

        /// <summary>
        ///   Method returns the name for given device
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for headset name
        /// </param>
        /// <param name="deviceName">
        ///   String containing the user friendly name of the device
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetDeviceName(int DeviceID, out String deviceName)
        {
            // Same shape as the other per-device getters: an empty name on NotInitialized,
            // otherwise whatever the device service assigns along with its converted result.
            deviceName = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceName(DeviceID, out deviceName));
        }

        /// <summary>
        ///   Method returns the currently installed firmware version information for a provided device.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for firmware version.
        /// </param>
        /// <param name="deviceFWVersion">
        ///   String containing the currently installed firmware version of the device.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetCurrentFirmwareVersion(int DeviceID, out String deviceFWVersion)
        {
            // Reports the firmware version installed on the device. GetLatestFirmwareVersion and
            // GetAvailableFirmwareVersionsForDevice report what could be installed.
            deviceFWVersion = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetCurrentFirmwareVersion(DeviceID, out deviceFWVersion));
        }

        /// <summary>
        ///   Method returns the latest firmware version information for a provided device.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for latest firmware version.
        /// </param>
        /// <param name="deviceFWVersion">
        ///   String containing the latest available firmware version of the device.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetLatestFirmwareVersion(int DeviceID, out String deviceFWVersion)
        {
            // The latest version is obtained by the device service. This method adds only the
            // state check and the result conversion, and returns an empty string on
            // NotInitialized.
            deviceFWVersion = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetLatestFirmwareVersion(DeviceID, out deviceFWVersion));
        }

        /// <summary>
        ///   Method returns the device firmware release note url for a provided device.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for device firmware release note url.
        /// </param>
        /// <param name="releaseNoteUrl">
        ///   String containing the device firmware release note url for the device.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetDeviceFirmwareReleaseNoteUrl(int DeviceID, out String releaseNoteUrl)
        {
            // Returns an empty string on NotInitialized; otherwise the device service supplies the
            // release note address for this device ID.
            releaseNoteUrl = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceFirmwareReleaseNoteUrl(DeviceID, out releaseNoteUrl));
        }

        /// <summary>
        ///   Method returns the device regulatory certification url for a provided device.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for device regulatory certification url.
        /// </param>
        /// <param name="regCertUrl">
        ///   String containing the device regulatory certification url for the device.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetDeviceRegulatoryCertificationUrl(int DeviceID, out String regCertUrl)
        {
            // Same pattern: empty output when the API is not Active, otherwise the device
            // service's value and converted result are passed back unchanged.
            regCertUrl = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceRegulatoryCertificationUrl(DeviceID, out regCertUrl));
        }

        /// <summary>
        ///   Method returns the device User Manual url for a provided device.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for device user manual url.
        /// </param>
        /// <param name="usrManUrl">
        ///   String containing the device user manual url for the device.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetDeviceUserManualUrl(int DeviceID, out String usrManUrl)
        {
            // Same pattern again: the out parameter is emptied first, so callers never see an
            // unassigned value on the NotInitialized path.
            usrManUrl = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetDeviceUserManualUrl(DeviceID, out usrManUrl));
        }

        /// <summary>
        ///   Method returns the firmware versions available for a provided device.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for available firmware versions.
        /// </param>
        /// <param name="versions">
        ///   Collection of strings containing the firmware versions available for the device.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetAvailableFirmwareVersionsForDevice(int DeviceID, out String[] versions)
        {
            // versions starts as an empty array, so callers can enumerate it even when
            // NotInitialized is returned; the device service replaces it on the forwarded path.
            versions = Array.Empty<String>();

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetAvailableFirmwareVersions(DeviceID, out versions));
        }

        /// <summary>
        ///   Method returns the image of the provided headset device.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device to query for image.
        /// </param>
        /// <param name="deviceImage">
        ///   Byte array of image of device.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int GetHeadsetImage(int DeviceID, out Byte[] deviceImage)
        {
            // Unlike the string and array getters, the image starts as null, so callers must check
            // for null when NotInitialized is returned.
            deviceImage = null;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetHeadsetImage(DeviceID, out deviceImage));
        }

        /// <summary>
        ///   Method to install headset drivers on the host machine.
        /// </summary>
        /// <param name="callback">
        ///   Callback method to be invoked when asynchronous operation is complete. Cannot be 
        ///   <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if operation completed successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>AsyncInvocationFailed</c> if the asynchronous invocation failed</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int InstallDrivers(InstallDriversCallback callback, ulong context)
        {
            // Passes callback and context unchanged to the device service's InstallDriversAsync,
            // and returns only that call's converted start result.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.InstallDriversAsync(callback, context));
        }

        /// <summary>
        ///   Method to update the firmware of the headset connected to the host
        ///   machine.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device intended for upgrade.
        /// </param>
        /// <param name="statusCallBack">
        ///   Callback method to be invoked to report update status updates. Optional parameter.
        /// </param>
        /// <param name="callback">
        ///   Callback method to be invoked when asynchronous operation is complete. Cannot be 
        ///   <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <param name="firmwareFile">
        ///   Optional parameter that indicates the firmware file (with full path) that should be used for
        ///   the selected device. Passing an empty string, <c>null</c> string, or <c>undefined</c> value
        ///   for this parameter will cause the operation to utilize the SDK's internally defined file source.
        /// </param>
        /// <param name="isReportOnly">
        ///   Optional parameter indicating whether only those headsets needing updates should be reported using the callback
        ///   ('true'), or whether headset install should actually be applied ('false'). Performs install only by default ('false').
        ///   NOTE: This is the only way to acquire needed install information for Multiple Device updates.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if firmware upgrade (or device status) was successfully started</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NewFirmwareVersionFileInvalid</c> if passed firmware file resulted in no resolvable upgrade</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int StartUpgrade(int DeviceID, UpdateStatusCallback statusCallBack, UpdateDeviceCallback callback, ulong context,
            String firmwareFile = null, bool isReportOnly = false)
        {
            // Forwards to the full overload with null external flash firmware and null external
            // flash settings, keeping the caller's main firmware file and isReportOnly.
            return StartUpgrade(DeviceID, statusCallBack, callback, context, firmwareFile, null, null, isReportOnly);
        }

        /// <summary>
        ///   Method to update the firmware of the headset connected to the host
        ///   machine.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device intended for upgrade.
        /// </param>
        /// <param name="statusCallBack">
        ///   Callback method to be invoked to report update status updates. Optional parameter.
        /// </param>
        /// <param name="callback">
        ///   Callback method to be invoked when asynchronous operation is complete. Cannot be 
        ///   <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <param name="firmwareFile">
        ///   Optional parameter that indicates the SPIRAN firmware file (with full path) that should be used for
        ///   the selected device. Passing an empty string, <c>null</c> string, or <c>undefined</c> value
        ///   for this parameter will cause the operation to utilize the SDK's internally defined file source.
        /// </param>
        /// <param name="externalFlashFirmwareFile">
        ///   Optional parameter that indicates the external flash firmware file (with full path) that should be potentially used with
        ///   the selected device. Passing an empty string, <c>null</c> string, or <c>undefined</c> value
        ///   for this parameter indictate that external flash should be unchanged.
        /// </param>
        /// <param name="externalFlashSettingsJson">
        ///   Optional parameter that indicates the external flash settings (e.g. language settings) that should be used with
        ///   the selected device. Passing an empty string, <c>null</c> string, or <c>undefined</c> value
        ///   for this parameter indicates that external flash settings should be unchanged.
        /// </param>
        /// <param name="isReportOnly">
        ///   Optional parameter indicating whether only those headsets needing updates should be reported using the callback
        ///   ('true'), or whether headset install should actually be applied ('false'). Performs install only by default ('false').
        ///   NOTE: This is the only way to acquire needed install information for Multiple Device updates.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if firmware upgrade (or device status) was successfully started</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NewFirmwareVersionFileInvalid</c> if passed firmware file resulted in no resolvable upgrade</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int StartUpgrade(int DeviceID, UpdateStatusCallback statusCallBack, UpdateDeviceCallback callback, ulong context,
            String firmwareFile, String externalFlashFirmwareFile, String externalFlashSettingsJson = null, bool isReportOnly = false)
        {
            // All firmware arguments, including null or empty file names and the settings text,
            // are passed on untouched; this method does not interpret them.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.StartUpgrade(DeviceID, statusCallBack, callback, context, 
                firmwareFile, externalFlashFirmwareFile, externalFlashSettingsJson, isReportOnly));
        }

        /// <summary>
        /// Cancels an in-progress firmware installation. Only applicable for the overall installation;
        /// if a "No Op" file is used to update an external flash during this phase,
        /// the actual file will not be cancelled. But the it does cancel the (spiran) fw install.
        /// Will not cancel an external flash upgrade file present.
        /// </summary>
        /// <returns>
        /// <para>This method returns:</para>
        /// <list type="bullet">
        /// <item><see cref="SdkOperationResult"/>.<c>Success</c> if unexpected exception occured while clearing async callback subscriptions</item>
        /// <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        /// </list>
        /// </returns>
        public int CancelFWUpgrade()
        {
            // Takes no device ID or context, so it targets whatever upgrade the device service has
            // in progress. CancelAsyncCallback does not go through this path.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.CancelFWUpgrade());
        }

        /// <summary>
        ///   Method to get the current configuration settings of the headset connected to
        ///   the host machine.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device intended for configuration.
        /// </param>
        /// <param name="configurationSettings">
        ///   XML representation of the current configuration.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if configuration settings were retreived successfully</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int QueryConfigurationSettings(int DeviceID, out String configurationSettings)
        {
            // Synchronous counterpart of QueryHeadsetConfiguration. The settings come back in the
            // out string, which stays empty on NotInitialized.
            configurationSettings = String.Empty;

            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetConfigurationSettings(DeviceID, out configurationSettings));
        }

        /// <summary>
        ///   Method to get the current configuration settings of the headset connected to
        ///   the host machine.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device intended for configuration.
        /// </param>
        /// <param name="callback">
        ///   Callback method to be invoked when headset configuration query is complete. Cannot be <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if intention to retreive configuration was successfully started (configuration returned by callback)</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>       
        public int QueryHeadsetConfiguration(int DeviceID, QueryHeadsetConfigurationCallback callback, ulong context)
        {
            // Returns only the converted start result; callback and context go unchanged to the
            // device service's asynchronous query.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.GetHeadsetConfigurationAsync(DeviceID, callback, context));
        }

        /// <summary>
        ///   Method to set the current configuration settings of the headset connected to
        ///   the host machine.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device intended for configuration.
        /// </param>
        /// <param name="deviceConfiguration">
        ///   XML representation of the new configuration.
        /// </param>
        /// <param name="deviceCallback">
        ///   Callback method to be invoked by the device to deliver updated configuration settings. Cannot be
        ///   <c>null</c>.
        /// </param>
        /// <param name="callback">
        ///   Callback method to be invoked when headset device configuration is complete. Cannot be <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <param name="isReportOnly">
        ///   Optional parameter indicating whether only those headsets needing updates should be reported using the callback
        ///   <c>true</c>), or whether headset install should actually be applied <c>false</c>). Performs install only by default <c>false</c>).
        ///   NOTE: This is the only way to acquire needed install information for Multiple Device updates.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if intention to set devices' configuration was successfully started 
        ///     (updated config returned by <see cref="SetHeadsetConfigurationByDeviceCallback"/>, status returned by <see cref="SetHeadsetConfigurationCallback"/>)</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int SetHeadsetConfiguration(int DeviceID, String deviceConfiguration, SetHeadsetConfigurationByDeviceCallback deviceCallback,
            SetHeadsetConfigurationCallback callback, ulong context, bool isReportOnly = false)
        {
            // Passes the configuration text, both callbacks, context and isReportOnly straight to
            // the device service; the configuration is not examined here.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.SetHeadsetConfigurationAsync(DeviceID, deviceConfiguration, deviceCallback, callback, context, isReportOnly));
        }

        /// <summary>
        ///   Method to reset to factory default configuration settings of the headset connected to
        ///   the host machine.
        /// </summary>
        /// <param name="DeviceID">
        ///   ID of device intended for configuration.
        /// </param>
        /// <param name="deviceCallback">
        ///   Callback method to be invoked by the device to deliver updated configuration settings. Cannot be
        ///   <c>null</c>.
        /// </param>
        /// <param name="callback">
        ///   Callback method to be invoked when headset device configuration is complete. Cannot be <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <param name="isReportOnly">
        ///   Optional parameter indicating whether only those headsets needing updates should be reported using the callback
        ///   <c>true</c>), or whether headset install should actually be applied <c>false</c>). Performs install only by default <c>false</c>).
        ///   NOTE: This is the only way to acquire needed install information for Multiple Device updates.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if intention to reset devices' configuration was successfully started 
        ///     (updated config returned by <see cref="SetHeadsetConfigurationByDeviceCallback"/>, status returned by <see cref="SetHeadsetConfigurationCallback"/>)</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///   </list>
        /// </returns>
        public int ResetHeadsetConfiguration(int DeviceID, SetHeadsetConfigurationByDeviceCallback deviceCallback,
            SetHeadsetConfigurationCallback callback, ulong context, bool isReportOnly = false)
        {
            // Same shape as SetHeadsetConfiguration but without a configuration argument; the
            // reset request is handed to the device service with the same callbacks, context and
            // flag.
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(deviceService.ResetHeadsetConfigurationAsync(DeviceID, deviceCallback, callback, context, isReportOnly));
        }

        /// <summary>
        /// Tests connectivity with the update server, either via normal operations, or via manifest path (if set) 
        /// found in ELLEVIOConfiguration.xml Backdoor section. Must be in online mode prior to calling.
        /// </summary>
        /// <param name="callback">
        ///   Callback method to be invoked when update operation is complete. Cannot be <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <returns>
        /// <para>This method returns:</para>
        /// <list type="bullet">
        /// <item><see cref="SdkOperationResult"/>.<c>Success</c> if async intention to test server connection started (result returned by callback)</item>
        /// <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        /// <item><see cref="SdkOperationResult"/>.<c>ForbiddenInOfflineMode</c> if SDK is in offline mode</item>
        /// </list>
        /// </returns>
        public int TestServerAccess(TestServerAccessCallback callback, ulong context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // Offline mode is read from the live configuration at call time, so a change to
            // OfflineModeEnabled affects this check without reinitializing.
            if (configManager.Configuration.OfflineModeEnabled)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ForbiddenInOfflineMode);
            }

            // The last argument is fixed to false here, so clients calling this method cannot
            // choose it.
            return SdkOperationResultConverter.ToSdkOperationResult(dataServerService.TestServerConnectionAsync(callback, context, false));
        }

        /// <summary>
        ///   Sets the SDK server type - either pointed to production environment or test environment.
        /// </summary>
        /// <param name="serverType"><see cref="ServerType"/> enum representing server choice.
        ///   NOTE: It is strongly recommended that before using <c>ServerType.Test</c> values, that
        ///   <c>TestServerAccess</c> be called to first confirm that the server is accessible.</param>
        public int SetSeverType(ServerType serverType)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // Unlike the constructor's call, which discards the result, this one converts the
            // data-server service's result and returns it to the client.
            return SdkOperationResultConverter.ToSdkOperationResult(dataServerService.SetServerType(serverType));
        }

        /// <summary>
        ///   Method calls server to check if any new Config changes exist.
        ///   
        ///   If any new config changes are made available, the SDK returns the latest config file to the api client
        ///   via the callback parameter.
        ///   
        ///   This method is a complete no-op if SDK is in offline mode.
        /// </summary>
        /// <param name="callback">
        ///   Callback method to be invoked when config refresh operation is complete. Cannot be <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if async intention to refresh application config started (update info returned by callback)</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>ForbiddenInOfflineMode</c> if SDK is in offline mode</item>
        ///   </list>
        /// </returns>
        public int RefreshConfig(RefreshConfigCallback callback, ulong context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            // Rejects the request with ForbiddenInOfflineMode before the data service is
            // contacted, using the same live configuration check as TestServerAccess.
            if (configManager.Configuration.OfflineModeEnabled)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ForbiddenInOfflineMode);
            }

            return SdkOperationResultConverter.ToSdkOperationResult(dataService.RefreshConfigAsync(callback, context));
        }

        /// <summary>
        ///   Method calls server to check if any new notifications exist.
        ///   
        ///   If any new notifications are available, the SDK returns the notifications file to the api client
        ///   via the callback parameter
        ///   
        ///   This method is a complete no-op if SDK is in offline mode.
        /// </summary>
        /// <param name="callback">
        ///   Callback method to be invoked when notifications refresh operation is complete. Cannot be <c>null</c>.
        /// </param>
        /// <param name="context">
        ///   Optional parameter that will be made availbe via <see cref="UpdaterCompletedCallback"/> when  
        ///   operation is complete. Used for tracking completion of async operation.
        /// </param>
        /// <returns>
        ///   <para>This method returns:</para>
        ///   <list type="bullet">
        ///     <item><see cref="SdkOperationResult"/>.<c>Success</c> if async intention to get notifications file was successfully started (update info returned by callback)</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>NotInitialized</c> if SDK has not beed initialized</item>
        ///     <item><see cref="SdkOperationResult"/>.<c>ForbiddenInOfflineMode</c> if SDK is in offline mode</item>
        ///   </list>
        /// </returns>
        public int GetNotifications(GetNotificationsJsonCallback callback, ulong context)
        {
            if (APIState != SdkState.Active)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.NotInitialized);
            }

            if (configManager.Configuration.OfflineModeEnabled)
            {
                return SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ForbiddenInOfflineMode);
            }

            // Requests notifications once for this callback and context. The NotificationsUpdated
            // callback passed to SubscribeEvents is a separate path, fed by the notification
            // service's event that the constructor wired.
            return SdkOperationResultConverter.ToSdkOperationResult(notificationService.GetNotificationsAsync(callback, context));

        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Set after the first disposal, so later Dispose calls do nothing and the services are not
        /// disposed twice.
        /// </summary>
        private Boolean _Disposed = false;

        /// <summary>
        ///   Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // The class declares no finalizer, so SuppressFinalize only follows the standard
            // dispose pattern.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        ///   Releases unmanaged and - optionally - managed resources
        /// </summary>
        /// <param name="disposing">
        ///   <c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only
        ///   unmanaged resources.
        /// </param>
        protected virtual void Dispose(Boolean disposing)
        {
            // The disposing flag is not consulted: the first call detaches OnConfigChanged and
            // disposes all five services. Device connect and disconnect handlers, general
            // callbacks and the static deferred-error handlers are not touched here; CeaseActivity
            // detaches the device handlers before it calls Dispose.
            if (!_Disposed)
            {
                configManager.ConfigChanged -= OnConfigChanged;
                Application.ThreadException -= Application_ThreadException;
                AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
                deviceService.Dispose();
                dataService.Dispose();
                dataServerService.Dispose();
                notificationService.Dispose();
                // Disposed last, after its ConfigChanged handler was detached at the start of this
                // block.
                configManager.Dispose();

                _Disposed = true;
            }
        }

        #endregion

        #region Event Handling

        /// <summary>
        /// Invoke this callback when ELLEVIOUpdaterApi's internal database has been updated.
        /// </summary>
        public delegate void DBUpdatedCallback();

        /// <summary>
        /// <para>A general-utility callback mechanism to determine whether an integration has session 
        /// access to api dismpatcher to query for events. This callback method will include passed parameter data and is invoked by the 
        /// api dispatcher. Use for client-side dispatcher troubleshooting.
        /// </para>
        /// </summary>
        /// <param name="text"></param>
        public delegate void NoOpCallback(String text);

        /// <summary>
        /// Kept as private delegate fields rather than events, so the class combines, clears and
        /// invokes them directly; each is null while nothing is subscribed, which is why every
        /// invocation uses ?.
        /// </summary>
        private DBUpdatedCallback DBUpdatedEvent;
        /// <summary>
        /// Invoked from the NotificationsReceived handler that the constructor attached, with the
        /// JSON text the notification service delivers.
        /// </summary>
        private NotificationsUpdatedCallback NotificationsUpdatedEvent;
        /// <summary>
        /// Invoked only by SendNoOp, synchronously, with the text passed to it.
        /// </summary>
        private NoOpCallback NoOpEvent;
        #endregion

    }
}
