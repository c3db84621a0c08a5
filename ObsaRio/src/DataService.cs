/*
 * Keeps the operating-system and device-model arrays in memory as a lazily created singleton,
 * loading them first from encrypted files under the application's offline folder and then from the
 * data server. The constructor starts the file load in the background, Run triggers an immediate
 * server read and starts a repeating timer, and RefreshConfigAsync runs one read and reports it
 * through a callback. Successful loads end in UpdateDatabase, which runs under a shared lock to
 * replace the arrays, clear the cached OS and settings lookups, raise DatabaseUpdated and, for
 * server data, rewrite the files. CeaseActivity cancels pending reads through the token lists,
 * stops the timer and empties the arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using VelreRia;
using RenriVel;
using ObsaRio.DeferredErrors;
using ObsaRio.Extensions;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using ObsaRio.ELLEVIOServerInteraction;
using ObsaRio.ELLEVIOSettings;
using ELLEVIOUtils;

namespace ObsaRio
{
    public class DataService : IDataService
    {
        /// <summary>
        /// Offline files live in the offline/models folder below the application base directory;
        /// CheckAndCreateOfflineDirectories creates that folder on demand before any write.
        /// </summary>
        private static readonly string offlineBasePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "offline");
        private static readonly string modelsBasePath = Path.Combine(offlineBasePath, "models");
        private static readonly string deviceModelsOfflinePath = Path.Combine(modelsBasePath, "device-models.dat");
        private static readonly string osModelsOfflinePath = Path.Combine(modelsBasePath, "os-models.dat");

        /// <summary>
        /// Guards both singleton creation in Instance and the _Running flag in Run and Stop.
        /// </summary>
        private static readonly object _SyncLock = new object();
        /// <summary>
        /// Serializes the offline file load against server updates, so each path's
        /// check-then-update runs without the other changing the arrays in between.
        /// </summary>
        private static readonly object _DBReadWriteLock = new object();
        /// <summary>
        /// Guards _CancellationTokens and _ServiceCancellationTokens, which RefreshConfigAsync
        /// tasks, Run, timer ticks, CancelAsyncCallback and CeaseActivity all modify from
        /// different threads.
        /// </summary>
        private static readonly object _CancellationLock = new object();

        private static DataService _Instance;

        private bool _Running;
        private bool _Disposed;

        /// <summary>
        /// Raises Elapsed on thread-pool threads every _DatabaseCheckInterval once Run starts it;
        /// it is created disabled in the constructor.
        /// </summary>
        private System.Timers.Timer _DatabaseUpdateTimer;
        private readonly TimeSpan _DatabaseCheckInterval;

        /// <summary>
        /// Read through ConfigManager on each access, so later calls see the current configuration,
        /// though the timer interval is taken from it only once at construction.
        /// </summary>
        private ConfigurationModel _Configuration => ConfigManager.Instance.Configuration;

        private readonly IDataServerService _DataServerService = DataServerService.Instance;

        /// <summary>
        /// Waits between server retries, indexed by the attempt number: attempt 0 sleeps 1 minute
        /// and attempt 4 sleeps 1 hour, so a read that keeps failing gives up after five retries
        /// and about 106 minutes of waiting.
        /// </summary>
        private readonly TimeSpan[] _ReadDatabaseRetryIntervals = new TimeSpan[] { TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1) };

        /// <summary>
        /// When reading the files throws and offline mode is enabled, the first read is followed by
        /// up to this many retries, spaced by the interval below.
        /// </summary>
        private readonly int _ReadOfflineDatabaseMaxAttempts = 3;
        private readonly TimeSpan _ReadOfflineDatabaseAttemptInterval = TimeSpan.FromSeconds(5);

        private OS _currentOperatingSystem;
        private ApplicationSettings _currentApplicationSettings;

        /// <summary>
        /// Pairs each RefreshConfigAsync context with its token source; a context may appear more
        /// than once, and CancelAsyncCallback cancels every entry with that key.
        /// </summary>
        private static List<KeyValuePair<ulong, CancellationTokenSource>> _CancellationTokens = new List<KeyValuePair<ulong, CancellationTokenSource>>();

        /// <summary>
        /// Token sources for reads started by Run and by the timer; a timer read removes its own
        /// when it ends, and CeaseActivity cancels and clears the rest together.
        /// </summary>
        private static List<CancellationTokenSource> _ServiceCancellationTokens = new List<CancellationTokenSource>();

        /// <summary>
        /// Returned by CurrentApplicationSettings when no server entry matches; its single OS takes
        /// the running system's major and minor version with Windows as the type.
        /// </summary>
        private static readonly ApplicationSettings _DefaultApplicationSettings = new ApplicationSettings(
            "",
            ProductVersionTypes.ELLEVIO_Updater_Online,
            3600,
            3600,
            86400,
            3600,
            20,
            DisplayUpdatesNotificationsOption.Always,
            new List<VersionInterval> { new VersionInterval("x", "x") },
            new List<OS>
            {
                new OS("", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, OSType.Windows, null, new List<ApplicationSettings>(), null)
            },
            true,
            VelreRia.LogLevels.Warn,
            null,
            true,
            true,
            0,
            null,
            string.Empty,
            null,
            string.Empty,
            false,
            ConfigurationDefinitions.DefaultBPButtonConfigName,
            string.Empty);

        /// <summary>
        /// Private, so that instances come only from the Instance property.
        /// </summary>
        private DataService()
        {
            // The check interval comes from configuration once here; later configuration changes
            // do not alter the timer.
            _DatabaseCheckInterval = TimeSpan.FromMilliseconds(_Configuration.DatabaseCheckIntervalMS);

            _DatabaseUpdateTimer = new System.Timers.Timer();
            // Each tick gets its own token source, registered so that CeaseActivity can cancel a
            // read still in progress; the read runs synchronously on the timer's thread starting
            // at attempt 0, so it may retry.
            _DatabaseUpdateTimer.Elapsed += (sender, args) =>
            {
                var dbUpdateCancellationTokenSource = new CancellationTokenSource();
                lock (_CancellationLock)
                {
                    _ServiceCancellationTokens.Add(dbUpdateCancellationTokenSource);
                }
                try
                {
                    ReadDatabase(dbUpdateCancellationTokenSource.Token);
                }
                finally
                {
                    lock (_CancellationLock)
                    {
                        _ServiceCancellationTokens.Remove(dbUpdateCancellationTokenSource);
                    }
                    dbUpdateCancellationTokenSource.Dispose();
                }
            };
            _DatabaseUpdateTimer.Interval = _DatabaseCheckInterval.TotalMilliseconds;
            // Left disabled; Run is what starts it.
            _DatabaseUpdateTimer.Enabled = false;

            // The offline load runs in the background so construction does not block on disk
            // access or its retry sleeps; if a server read sets the data first, the load skips
            // itself.
            Task.Run(() => { ReadOfflineData(); });
        }

        /// <summary>
        /// Singleton instance.
        /// </summary>
        public static IDataService Instance
        {
            // Double-checked locking: the unlocked null test avoids taking _SyncLock on every
            // access, and the second test inside the lock stops two threads from both
            // constructing.
            get
            {
                if (_Instance == null)
                {
                    lock (_SyncLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new DataService();
                        }
                    }
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Event that will be triggered once the database has been updated (read).
        /// </summary>
        public event EventHandler<DatabaseUpdatedEventArgs> DatabaseUpdated;

        /// <summary>
        /// Holds the operating systems as list read from the database.
        /// </summary>
        public OS[] OperatingSystems { get; private set; }

        /// <summary>
        /// Holds the device models as list read from the database.
        /// </summary>
        public DeviceModel[] DeviceModels { get; private set; }

        /// <summary>
        /// Returns the General Updater details for the OS on which the application is running.
        /// </summary>
        public OS CurrentOperatingSystem
        {
            get
            {
                // A matched OS is cached until UpdateDatabase clears it; a null result is not
                // cached, so the search reruns on the next access.
                if (_currentOperatingSystem != null)
                {
                    return _currentOperatingSystem;
                }

                // Matches on major version, minor version and OS type of the running system; if
                // OperatingSystems is null or nothing matches, the result is null.
                _currentOperatingSystem = OperatingSystems?.FirstOrDefault(x =>
                    x.MajorVersion == Environment.OSVersion.Version.Major &&
                    x.MinorVersion == Environment.OSVersion.Version.Minor &&
                    x.OSType == Environment.OSVersion.GetOSType());

                return _currentOperatingSystem;
            }
        }

        /// <summary>
        /// Returns the application settings for the OS on which the application is running.
        /// </summary>
        public ApplicationSettings CurrentApplicationSettings
        {
            get
            {
                if (_currentApplicationSettings != null)
                {
                    return _currentApplicationSettings;
                }

                // Among the current OS's entries ordered by descending Priority, takes the first
                // that is enabled, has the product version type the OS derives from the
                // offline-mode flag, and has version intervals containing the SDK version; entries
                // of equal priority keep their list order because OrderByDescending is stable.
                _currentApplicationSettings = CurrentOperatingSystem?.ApplicationsSettings?
                    .OrderByDescending(s => s.Priority)
                    .FirstOrDefault(s => s.IsEnabled &&
                                         s.ProductVersionType == CurrentOperatingSystem.GetProductVersionType(_Configuration.OfflineModeEnabled) &&
                                         VersionInterval.IsVersionInIntervals(new ELLEVIOUtils.Version(ELLEVIOUpdaterApi.SDKVersion.ToString()), s.VersionIntervals));

                // A null current OS and a settings list without a match both fall through to the
                // default.
                if (_currentApplicationSettings == null)
                {
                    LogWriter.Warn($"ApplicationSettings not found for OS Name: {CurrentOperatingSystem?.Name} " +
                                           $"Major Version {CurrentOperatingSystem?.MajorVersion} " +
                                           $"Minor Version {CurrentOperatingSystem?.MinorVersion}." +
                                           $"Using default application settings.");

                    // The default is cached like a real match, so this property never returns null
                    // and keeps returning the default until UpdateDatabase clears the cache.
                    _currentApplicationSettings = _DefaultApplicationSettings;
                }

                return _currentApplicationSettings;
            }
        }

        /// <summary>
        /// Starts a timer to trigger database read based on a specified interval.
        /// </summary>
        public void Run()
        {
            LogWriter.Trace("Entering..");

            // Double-checked like Instance; a second Run call while running only logs.
            if (!_Running)
            {
                lock (_SyncLock)
                {
                    if (!_Running)
                    {
                        var cancellationTokenSource = new CancellationTokenSource();
                        lock (_CancellationLock)
                        {
                            _ServiceCancellationTokens.Add(cancellationTokenSource);
                        }
                        // An immediate read, so data can arrive before the first timer tick; its
                        // token source is registered for CeaseActivity.
                        Task.Run(() => ReadDatabase(cancellationTokenSource.Token));
                        _DatabaseUpdateTimer.Start();

                        _Running = true;
                    }
                }
            }
            else
            {
                LogWriter.Debug("DataService already running.");
            }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Stops the DataService and allows execution of Dispose.
        /// </summary>
        public void Stop()
        {
            LogWriter.Trace("Entering..");

            if (_Running)
            {
                lock (_SyncLock)
                {
                    if (_Running)
                    {
                        // Only the timer is stopped; reads already running continue, and
                        // CeaseActivity is what cancels them.
                        _DatabaseUpdateTimer.Stop();
                        _Running = false;
                    }
                }
            }
            else
            {
                LogWriter.Debug("DataService already stopped.");
            }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Reads the offline data from file.
        /// </summary>
        private void ReadOfflineData()
        {
            // Starts with the full attempt budget, which shrinks on each recursive retry.
            ReadOfflineData(_ReadOfflineDatabaseMaxAttempts);
        }

        /// <summary>
        /// Reads the offline data from file.
        /// </summary>
        /// <param name="remainingAttempts">Number of remeaning attempts to read the offline database.</param>
        private void ReadOfflineData(int remainingAttempts)
        {
            LogWriter.Trace("Entering..");

            try
            {
                // The lock covers both the check and the update; an exception leaves the lock
                // before the retry sleep, so server updates are not blocked while waiting.
                lock (_DBReadWriteLock)
                {
                    // Both arrays being non-empty means a server read or earlier load already set
                    // data, and the file copy must not replace it.
                    if ((OperatingSystems?.Length ?? 0) > 0 && (DeviceModels?.Length ?? 0) > 0)
                    {
                        LogWriter.Debug("Runtime data already set, ignoring offline data read.");
                        return;
                    }

                    // Deserialize data
                    var osData = ReadOfflineData<OS[]>(osModelsOfflinePath);
                    var dmData = ReadOfflineData<DeviceModel[]>(deviceModelsOfflinePath);

                    // Check data
                    if (osData == null || dmData == null || osData.Length == 0 || dmData.Length == 0)
                    {
                        // Empty, undecryptable or unparsable files return here without retry; only
                        // thrown exceptions, such as a missing file, reach the retry path. Valid
                        // data goes to UpdateDatabase with file writing off, since it was just
                        // read from those files.
                        LogWriter.Error($"Couldn't read data from offline data store, operatingSystems {(osData == null ? "was null" : $"had {osData.Length} elements")}, deviceModels {(dmData == null ? "was null" : $"had {dmData.Length} elements")}");
                        return;
                    }

                    // Update runtime data
                    UpdateDatabase(osData, dmData, false);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to read offline data.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                // If the offline mode is disabled, we don't have anything to do right now
                if (_Configuration.OfflineModeEnabled)
                {
                    // Proceed with the retry only if OfflineModeEnabled is true
                    if (remainingAttempts-- > 0)
                    {
                        // With 3 attempts, failures retry with 2, 1 and 0 remaining after 5-second
                        // sleeps, and the call holding 0 publishes the deferred ReadDBFailed
                        // error, so at most four reads run; with offline mode disabled a failure
                        // is only logged.
                        LogWriter.Debug($"Retrying to read the offline database. Retry interval: {_ReadOfflineDatabaseAttemptInterval.TotalSeconds} sec, remaining attemts: { remainingAttempts }");

                        // Blocks the background thread running the load, so every retry stays on
                        // that same thread.
                        Thread.Sleep((int)_ReadOfflineDatabaseAttemptInterval.TotalMilliseconds);

                        ReadOfflineData(remainingAttempts);
                    }
                    else
                    {
                        LogWriter.Error("Exceeded maximum retry attempts to read offline database.");

                        DeferredErrorNotifier.PublishErrorMessage(GeneralOperationResult.ReadDBFailed.ToSdkOperationResult());
                    }
                }
            }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Reads DeviceModel[] and OS[] from their respective offline storages and encodes them into the required type.
        /// </summary>
        /// <typeparam name="T">The type to convert the serialized data into (must be either OS[] or DeviceModel[]).</typeparam>
        /// <param name="offlineDataPath">The path to file containing the offline data.</param>
        /// <returns>An array of the given type filled with the parsed data.</returns>
        private T ReadOfflineData<T>(string offlineDataPath)
        {
            // UpdateDatabase encrypts with the same literal passphrase, so the two must stay equal
            // for written files to decrypt here.
            var passPhrase = "OFFLINE_DATA_PASSPHRASE";
            // A missing file or folder throws here, and the caller treats that as a retryable
            // failure.
            var encryptedContent = File.ReadAllText(offlineDataPath, Encoding.Default);

            // catch empty file
            if (string.IsNullOrEmpty(encryptedContent))
            {
                LogWriter.Error($"Could not read [{offlineDataPath}] - file is empty.");
                // For the array types this is used with, default is null, which the caller treats
                // as no data.
                return default;
            }

            // catch non-decryptable file
            var content = StringCipher.Decrypt(encryptedContent, passPhrase);
            // A decryption that throws instead of returning null propagates to the caller's retry
            // handling.
            if(content == null)
            {
                LogWriter.Error($"Failed to decrypt [{offlineDataPath}].");
                return default;
            }

            // catch non-deserializable file
            var settings = new JsonSerializerSettings { MaxDepth = null };
            // Settings with MaxDepth null, which Json.NET treats as no nesting limit, are passed
            // along with the decrypted text.
            var assets = JsonHelper.DeserializeObject<T>(content, settings);
            if (assets == null)
            {
                LogWriter.Error($"Failed to deserialize [{offlineDataPath}].");
                return default;
            }

            return assets;
        }

        /// <summary>
        /// Refreshes the local data store with the contents of the database (OperatingSystem and DeviceModels tables). Direct database access.
        /// </summary>
        /// <param name="callback">Function to call to signal asynchronous operation completion.</param>
        /// <param name="context">Current operation context. Will be used to invoke the callback.</param>
        /// <returns>Returns GeneralOperationResult.Success if the asynchronous operation was started, GeneralOperationResult.AsyncInvocationFailed otherwise.</returns>
        public GeneralOperationResult RefreshConfigAsync(RefreshConfigCallback callback, ulong context)
        {
            CancellationToken token;
            KeyValuePair<ulong, CancellationTokenSource> tsItem;

            // Async callback can be made sooner than this method returns. Use this mechanism to ensure that we 
            // return (almost) before on-completion callback is invoked.
            var invocationComplete = new ManualResetEvent(false);

            try
            {
                // The token source is stored under the caller's context so CancelAsyncCallback or
                // CeaseActivity can cancel this refresh.
                var cts = new CancellationTokenSource();
                token = cts.Token;
                tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, cts);

                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                // The token is also given to Task.Run, so a refresh cancelled before the task
                // starts never runs its body.
                Task.Run(
                    () =>
                    {
                        try
                        {
                            // Passing the retry count as currentAttempt makes it equal to the
                            // array length, 5, so the retry test in ReadDatabase fails at once and
                            // a refresh makes a single server read; isSilent false is passed
                            // through to the data server calls.
                            var result = ReadDatabase(token, _ReadDatabaseRetryIntervals.Length, false);

                            // Waits for the finally block below to signal as the method returns;
                            // the extra 100 ms sleep pushes the callback further past that return.
                            invocationComplete.WaitOne();
                            invocationComplete.Dispose();
                            Thread.Sleep(100);
                            callback?.Invoke(result.ToSdkOperationResult(), context);
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation raised by ReadDatabase's token checks ends here, so a
                            // cancelled refresh gets no callback at all.
                            LogWriter.Info($"Async operation was cancelled by user. No callback will be received.");
                        }
                        catch (Exception ex)
                        {
                            LogWriter.Error("Exception caught while trying to run async Task.");
                            LogWriter.Error(LogWriter.GetExceptionString(ex));

                            // Any other failure still answers the caller, with UnknownError.
                            callback?.Invoke(DataServerOperationResult.UnknownError.ToSdkOperationResult(), context);
                        }
                        finally
                        {
                            lock (_CancellationLock)
                            {
                                // Removes this refresh's entry on every outcome; KeyValuePair
                                // equality compares both key and token source, so another entry
                                // with the same context stays.
                                _CancellationTokens.Remove(tsItem);
                            }
                        }
                    }, token);

                // Success only means the task was queued; the read's own result arrives through
                // the callback.
                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                return GeneralOperationResult.AsyncInvocationFailed;
            }
            finally
            {
                // Signalled on every exit path, releasing the wait inside the task.
                invocationComplete.Set();
            }
        }

        /// <summary>
        /// Reads the database (OperatingSystem and DeviceModels tables). Direct database access.
        /// </summary>
        /// <param name="token">A <see cref="CancellationToken"/>.</param>
        /// <param name="currentAttempt">The index of the current attempt if the previous attempt(s) failed due to a server issue.</param>
        /// <param name="isSilent">If <c>true</c>, then no error message will be displayed. Otherwise, error message will be displayed.</param>
        /// <returns>Operation result.</returns>
        private DataServerOperationResult ReadDatabase(CancellationToken? token = null, int currentAttempt = 0, bool isSilent = true)
        {
            LogWriter.Trace("Entering..");

            try
            {
                // With a null token these checks are skipped and the read cannot be cancelled.
                token?.ThrowIfCancellationRequested();

                // Without an installed client certificate no server call is made and no retry
                // happens.
                if (_DataServerService.CertificateInstalled)
                {
                    DataServerOperationResult serverOpResult;
                    OS[] osData = null;
                    DeviceModel[] dmData = null;

                    serverOpResult = _DataServerService.GetOperatingSystems(out osData, isSilent);
                    token?.ThrowIfCancellationRequested();

                    // Device models are fetched only after the OS request succeeds; the device
                    // call's own result is ignored, and its outcome is judged by whether dmData
                    // came back non-empty.
                    if (serverOpResult == DataServerOperationResult.Success)
                    {
                        // Get device data only if operating system data is successful
                        _DataServerService.GetDeviceModels(out dmData, isSilent);

                        token?.ThrowIfCancellationRequested();
                    }

                    if (osData == null || dmData == null || osData.Length == 0 || dmData.Length == 0)
                    {
                        // A failed OS request leaves dmData null, so both kinds of failure land
                        // here.
                        LogWriter.Warn($"Couldn't read data from data server, operatingSystems {(osData == null ? "was null" : $"had {osData.Length} elements")}, deviceModels {(dmData == null ? "was null" : $"had {dmData.Length} elements")}");
                        
                        // Retry after some time, if previous reads failed
                        if (currentAttempt < _ReadDatabaseRetryIntervals.Length)
                        {
                            LogWriter.Debug($"Retrying to read database. Retry interval: {_ReadDatabaseRetryIntervals[currentAttempt].TotalMinutes} min, attemt: { currentAttempt + 1 } of { _ReadDatabaseRetryIntervals.Length }");

                            // A cancellation requested during this wait ends it and is seen at
                            // the first token check after it.
                            (token ?? CancellationToken.None).WaitHandle.WaitOne(_ReadDatabaseRetryIntervals[currentAttempt]);

                            // Recursion advances the attempt index; reads from the timer or Run
                            // start at 0 and pass through all five intervals before giving up.
                            return ReadDatabase(token, ++currentAttempt);
                        }

                        LogWriter.Warn("Exceeded maximum retry attempts to read database from data server.");

                        return DataServerOperationResult.InvalidServerResponse;
                    }

                    // Update DB on data change
                    lock (_DBReadWriteLock)
                    {
                        // Checked again inside the lock, so a read cancelled while waiting for the
                        // lock does not replace the data.
                        token?.ThrowIfCancellationRequested();

                        UpdateDatabase(osData, dmData);
                    }

                    // Success is returned even when UpdateDatabase finds nothing changed or logs
                    // its own failure, because it catches its exceptions.
                    return DataServerOperationResult.Success;
                }
                else
                {
                    LogWriter.Warn($"Client certificate is not installed - unable to connect to data server.");
                    return DataServerOperationResult.CertificateNotInstalled;
                }
            }
            catch (OperationCanceledException)
            {
                // Will be handled in an upper layer
                throw;
            }
            catch (Exception ex)
            {
                // Cancellation was rethrown above for the caller; everything else becomes
                // UnknownError.
                LogWriter.Error("Exception caught while reading the DB.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return DataServerOperationResult.UnknownError;
            }
            finally
            {
                LogWriter.Trace("Exiting.");
            }
        }

        /// <summary>
        /// Updates the database and local storage with the latest data provided as input.
        /// </summary>
        /// <param name="osData">Operating systems to be set as input.</param>
        /// <param name="dmData">Device models to be set as input.</param>
        private void UpdateDatabase(OS[] osData, DeviceModel[] dmData, bool updateOfflineData = true)
        {
            try
            {
                // Skips only when both arrays are set, both offline files exist, and both new
                // arrays equal the current ones element by element under the OS and device
                // comparers; a missing file forces the update so the files are rewritten.
                if (OperatingSystems != null && DeviceModels != null &&
                    Directory.Exists(modelsBasePath) && File.Exists(deviceModelsOfflinePath) && File.Exists(osModelsOfflinePath) &&
                    OperatingSystems.SequenceEqual(osData, new OSComparer()) && DeviceModels.SequenceEqual(dmData, new DeviceModelComparer()))
                {
                    // Do not process data change if nothing changed.
                    LogWriter.Debug("Data sets have not changed, ignoring the update.");
                    return;
                }

                LogWriter.Debug($"Updating local database files - { osData?.Length } OS, { dmData?.Length } DeviceModels.");

                // True only when both arrays are null, as on the first load or after CeaseActivity
                // empties them; listeners receive this flag in the event.
                var initialUpdate = OperatingSystems == null && DeviceModels == null;

                // Store data in runtime memory
                OperatingSystems = osData;
                DeviceModels = dmData;
                _currentOperatingSystem = null; // as OperatingSystems and DeviceModel are updated, need to clear instance
                _currentApplicationSettings = null; // Need to clear caching to determine if there are new appsettings

                // Raise datachange event on callback
                DatabaseUpdated?.Invoke(this, new DatabaseUpdatedEventArgs(osData, dmData, initialUpdate));

                // On database update, store the new content also to a local file
                if (updateOfflineData && CheckAndCreateOfflineDirectories())
                {
                    // The OS file is written before the device file; an exception on either write
                    // is caught below after the in-memory arrays and the event have already been
                    // updated.
                    var passPhrase = "OFFLINE_DATA_PASSPHRASE";
                    File.WriteAllText(osModelsOfflinePath, StringCipher.Encrypt(JsonHelper.SerializeObject(osData), passPhrase));
                    File.WriteAllText(deviceModelsOfflinePath, StringCipher.Encrypt(JsonHelper.SerializeObject(dmData), passPhrase));
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged, so callers cannot tell that the update or the file
                // write failed.
                LogWriter.Error($"Exception caught while updating the DB.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
        }

        /// <summary>
        /// Stops the service and clears the database currently stored in RAM.
        /// </summary>
        /// <returns>OperationResult.Success on success, Exception otherwise.</returns>
        public GeneralOperationResult CeaseActivity()
        {
            try
            {
                // Cancels reads started by Run and the timer; those sources are not disposed, only
                // dropped from the list.
                if (_ServiceCancellationTokens != null)
                {
                    lock (_CancellationLock)
                    {
                        _ServiceCancellationTokens.ForEach(t =>
                        {
                            t.Cancel();
                        });
                        _ServiceCancellationTokens.Clear();
                    }
                }

                // Cancel all ongoing read db operations
                if (_CancellationTokens != null)
                {
                    // Refresh sources are cancelled and disposed under the lock; their tasks then
                    // skip the callback, and their own removal finds the list already empty.
                    lock (_CancellationLock)
                    {
                        // Check again in case the stop was called prior to start execution
                        if (_CancellationTokens != null)
                        {
                            // Iterate over all running async db operations and cancel token sources
                            foreach (var tsItem in _CancellationTokens)
                            {
                                tsItem.Value.Cancel();
                                tsItem.Value.Dispose();
                            }
                            _CancellationTokens.Clear();
                        }
                    }
                }

                // Stop the service
                Stop();

                // Clear DB
                OperatingSystems = null;
                // With both arrays null, the next successful load counts as an initial update and
                // bypasses the unchanged-data check.
                DeviceModels = null;

                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to cease activity.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return GeneralOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Cancels an async callback invocation.
        /// </summary>
        /// <param name="context">An ulong that identifies the async callback.</param>
        /// <returns>OperationResult.Success on success, Exception otherwise.</returns>
        public GeneralOperationResult CancelAsyncCallback(ulong context)
        {
            try
            {
                lock (_CancellationLock)
                {
                    // Every entry with this context is cancelled and disposed, then all of them
                    // are removed; an unknown context changes nothing and still returns Success.
                    _CancellationTokens.ForEach(t =>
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
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while cancelling async callback.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return GeneralOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Checks if the necessary directories exist and creates them if not.
        /// </summary>
        private bool CheckAndCreateOfflineDirectories()
        {
            try
            {
                // CreateDirectory also creates the missing offline parent folder; a false result
                // makes UpdateDatabase skip the file write but keep the in-memory update.
                if (!Directory.Exists(modelsBasePath))
                {
                    Directory.CreateDirectory(modelsBasePath);
                }

                return true;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught while trying to check and create offline data directories.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return false;
            }
        }

        public string GetBPButtonConfigurationName()
        {
            // CurrentApplicationSettings never returns null, so only the name needs a fallback: a
            // null or empty name gives the default configuration name.
            var buttonConfigName = CurrentApplicationSettings.BPButtonOptionName;
            return string.IsNullOrEmpty(buttonConfigName) ? ConfigurationDefinitions.DefaultBPButtonConfigName : buttonConfigName;
        }

        public string GetBPButtonConfigurationDescription()
        {
            // A null description becomes an empty string, so callers always get a string; the link
            // below follows the same rule.
            return CurrentApplicationSettings.BPButtonOptionDescription ?? string.Empty;
        }

        public string GetBPButtonConfigurationLink()
        {
            return CurrentApplicationSettings.BPButtonOptionLink ?? string.Empty;
        }

        #region Dispose
        /// <summary>
        /// Releases Updater SDK local assets; mandatory for proper host application exit from Updater SDK operating mode.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes local assets in the derived class.
        /// </summary>
        /// <param name="disposing">Suppress garbage collection exactly once</param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls skip the timer disposal; only the timer is
            // released, while token sources and loaded data stay as they are.
            if (!_Disposed)
            {
                _DatabaseUpdateTimer.Stop();
                _DatabaseUpdateTimer.Dispose();

                _Disposed = true;
            }
        }
        #endregion
    }
}
