/*
 * Asks a data server for notifications about the user's known devices and raises
 * NotificationsReceived with the returned JSON. A lazily created single instance runs one check as
 * soon as Run is called and then one on each tick of a timer. Each check goes through
 * CheckWithRetry, which retries failed calls after growing delays. Background checks register a
 * cancellation token source in a shared static list, so Stop, CeaseActivity and Dispose can cancel
 * checks still in flight. GetNotificationsAsync is a separate on-demand path that passes its
 * request to the data server's asynchronous call and forwards the result to the caller's callback.
 */
using ObsaRio.ELLEVIOEnums;
using RenriVel;
using ObsaRio.ELLEVIOSettings;
using ELLEVIOUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using ObsaRio.ELLEVIODeviceStatistics;
using ObsaRio.ELLEVIOInterfaces;
using ObsaRio.ELLEVIOServerInteraction;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace ObsaRio.ELLEVIONotifications
{
    public class NotificationService : INotificationService, IDisposable
    {
        private static NotificationService _Instance;
        private static readonly object _SyncLock = new object();
        private static readonly object _CancellationLock = new object();
        /// <summary>
        /// Entries are keyed by a caller's correlation context; CancelAsyncCallback and
        /// CeaseActivity cancel, dispose and remove entries here, under _CancellationLock.
        /// </summary>
        private static List<KeyValuePair<ulong, CancellationTokenSource>> _CancellationTokens = new List<KeyValuePair<ulong, CancellationTokenSource>>();
        private readonly IDataServerService _DataServerService;
        /// <summary>
        /// Token sources for background checks started by Run or a timer tick; each one is removed
        /// by its own task when the check ends, or all are cancelled and cleared by Stop.
        /// </summary>
        private static readonly List<CancellationTokenSource> _ServiceCancellationTokens = new List<CancellationTokenSource>();
        private readonly Timer _CheckTimer;
        private readonly TimeSpan _CheckInterval;
        private bool _Running;
        private bool _Disposed;
        /// <summary>
        /// Delay before each retry, indexed by the attempt number, so a failing check is tried up
        /// to six times with about 106 minutes of waiting in total.
        /// </summary>
        private readonly TimeSpan[] _RetryIntervals = {
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(5),
            TimeSpan.FromMinutes(10),
            TimeSpan.FromMinutes(30),
            TimeSpan.FromHours(1)
        };

        /// <summary>
        /// Read afresh on each access, but the constructor reads the check interval only once, so
        /// later configuration changes do not alter the timer.
        /// </summary>
        private ConfigurationModel _Configuration => ConfigManager.Instance.Configuration;

        private NotificationService()
        {
            _DataServerService = DataServerService.Instance;
            _CheckInterval = TimeSpan.FromMilliseconds(_Configuration.NotificationsCheckIntervalMS);
            _CheckTimer = new Timer();
            // Elapsed is raised on a thread-pool thread; each tick gets its own token source so
            // that Stop can cancel that check whether it is still waiting or still retrying.
            _CheckTimer.Elapsed += (sender, args) =>
            {
                var cts = new CancellationTokenSource();
                lock (_CancellationLock)
                {
                    _ServiceCancellationTokens.Add(cts);
                }

                // Passing the token to Task.Run means a check cancelled before it is scheduled
                // never starts.
                Task.Run(() =>
                {
                    try
                    {
                        CheckWithRetry(cts.Token);
                    }
                    finally
                    {
                        // Remove returns false without error if Stop has already cleared the list,
                        // so this cleanup is harmless after cancellation.
                        lock (_CancellationLock)
                        {
                            _ServiceCancellationTokens.Remove(cts);
                        }
                    }
                }, cts.Token);
            };
            _CheckTimer.Interval = _CheckInterval.TotalMilliseconds;
            // The timer stays off until Run starts it, so building the instance sends no requests.
            _CheckTimer.Enabled = false;
        }

        public event Action<string> NotificationsReceived;

        public static NotificationService Instance
        {
            get
            {
                if (_Instance == null)
                {
                    // Double-checked locking: the outer null test skips the lock once the instance
                    // exists, and the inner test stops two threads that both saw null from
                    // building two instances.
                    lock (_SyncLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new NotificationService();
                        }
                    }
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Starts one check right away instead of waiting a full interval for the first timer tick.
        /// </summary>
        public void Run()
        {
            // Fast path without the lock; the check is repeated inside the lock because another
            // thread may start the service between the two tests.
            if (_Running)
            {
                LogWriter.Debug("NotificationService already running.");
                return;
            }

            lock (_SyncLock)
            {
                if (_Running) { return; }

                var cts = new CancellationTokenSource();
                lock (_CancellationLock)
                {
                    _ServiceCancellationTokens.Add(cts);
                }

                Task.Run(() =>
                {
                    try
                    {
                        CheckWithRetry(cts.Token);
                    }
                    finally
                    {
                        lock (_CancellationLock)
                        {
                            _ServiceCancellationTokens.Remove(cts);
                        }
                    }
                }, cts.Token);

                _CheckTimer.Start();
                _Running = true;
            }
        }

        public void Stop()
        {
            if (!_Running)
            {
                LogWriter.Debug("NotificationService already stopped.");
                return;
            }

            lock (_SyncLock)
            {
                if (!_Running) { return; }

                // The timer is stopped before tokens are cancelled, so no new tick adds a token
                // after the list has been cleared.
                _CheckTimer.Stop();
                lock (_CancellationLock)
                {
                    foreach (var cts in _ServiceCancellationTokens)
                    {
                        cts.Cancel();
                        cts.Dispose();
                    }

                    _ServiceCancellationTokens.Clear();
                }

                _Running = false;
            }
        }

        /// <summary>
        /// Dispatches an asynchronous notifications request using the provided correlation context.
        /// </summary>
        /// <param name="callback">Callback signature (int resultCode, string resultJson, ulong context).</param>
        /// <param name="context">Correlation id returned via callback to map to the caller.</param>
        public GeneralOperationResult GetNotificationsAsync(GetNotificationsJsonCallback callback, ulong context)
        {
            try
            {
                string requestJson = BuildRequestJson();
                if (string.IsNullOrWhiteSpace(requestJson))
                {
                    return GeneralOperationResult.UnknownError;
                }

                // The result returned here only says whether the request was dispatched; the
                // server's outcome arrives later through the wrapped callback.
                return _DataServerService.GetNotificationsJsonAsync(
                    requestJson,
                    (resultCode, resultJson, callbackContext) =>
                    {
                        // Subscribers are told only about a successful, non-blank reply; the
                        // caller's callback is then called with every outcome and with the context
                        // unchanged.
                        if (resultCode == (int)GeneralOperationResult.Success && !string.IsNullOrWhiteSpace(resultJson))
                        {
                            NotificationsReceived?.Invoke(resultJson);
                        }

                        callback?.Invoke(resultCode, resultJson, callbackContext);
                    },
                    context);
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while dispatching async notifications request.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return GeneralOperationResult.AsyncInvocationFailed;
            }
        }

        /// <summary>
        /// Cancels and disposes every token registered under this context, so duplicate keys are
        /// all handled, then hands the context on to the data server, which holds the tokens of
        /// the requests that GetNotificationsAsync dispatched.
        /// </summary>
        public GeneralOperationResult CancelAsyncCallback(ulong context)
        {
            try
            {
                lock (_CancellationLock)
                {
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

                return _DataServerService.CancelAsyncCallback(context);
            }
            catch (Exception exception)
            {
                LogWriter.Error("Exception caught while cancelling async callback.");
                LogWriter.Error(LogWriter.GetExceptionString(exception));
                return GeneralOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Service tokens are cancelled and the list cleared before Stop runs, so Stop then only
        /// stops the timer and clears _Running; if the service was not running, Stop returns early.
        /// </summary>
        public GeneralOperationResult CeaseActivity()
        {
            try
            {
                if (_ServiceCancellationTokens != null)
                {
                    lock (_CancellationLock)
                    {
                        _ServiceCancellationTokens.ForEach(t => t.Cancel());
                        _ServiceCancellationTokens.Clear();
                    }
                }

                if (_CancellationTokens != null)
                {
                    lock (_CancellationLock)
                    {
                        if (_CancellationTokens != null)
                        {
                            foreach (var cts in _CancellationTokens)
                            {
                                cts.Value.Cancel();
                                cts.Value.Dispose();
                            }

                            _CancellationTokens.Clear();
                        }
                    }
                }

                Stop();

                return GeneralOperationResult.Success;
            }
            catch (Exception exception)
            {
                LogWriter.Error("Exception caught while trying to cease activity.");
                LogWriter.Error(LogWriter.GetExceptionString(exception));
                return GeneralOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Each attempt builds a fresh request, so devices seen during a long retry wait are
        /// included. The function calls itself with attempt + 1 after sleeping
        /// _RetryIntervals[attempt]. Example: attempts 0 to 4 sleep 1, 5, 10, 30 and 60 minutes,
        /// and after the sixth failure the last server result is returned.
        /// </summary>
        private DataServerOperationResult CheckWithRetry(CancellationToken? token = null, int currentAttempt = 0)
        {
            try
            {
                // The token is checked at the start of each attempt, ends the wait between
                // attempts and is passed to the server call, so a cancellation takes effect during
                // the wait, at the next attempt or inside that call.
                token?.ThrowIfCancellationRequested();

                var json = BuildRequestJson();
                if (string.IsNullOrWhiteSpace(json))
                {
                    return DataServerOperationResult.InvalidServerResponse;
                }

                var result = _DataServerService.GetNotificationsJson(json, out var receivedJson, token);
                if (result == DataServerOperationResult.Success)
                {
                    if (!string.IsNullOrWhiteSpace(receivedJson))
                    {
                        NotificationsReceived?.Invoke(receivedJson);
                    }

                    return DataServerOperationResult.Success;
                }

                if (currentAttempt < _RetryIntervals.Length)
                {
                    LogWriter.Debug($"Retrying notifications read. Interval: {_RetryIntervals[currentAttempt].TotalMinutes} min, attempt: {currentAttempt + 1} of {_RetryIntervals.Length}");
                    (token ?? CancellationToken.None).WaitHandle.WaitOne(_RetryIntervals[currentAttempt]);
                    return CheckWithRetry(token, ++currentAttempt);
                }

                LogWriter.Warn("Exceeded maximum retry attempts to retrieve notifications from server.");
                return result;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown rather than logged, so it ends the whole retry chain
                // and the caller's task instead of being turned into an error code.
                throw;
            }
            catch (Exception exception)
            {
                LogWriter.Error("Exception caught during passive notifications check.");
                LogWriter.Error(LogWriter.GetExceptionString(exception));
                return DataServerOperationResult.UnknownError;
            }
        }

        /// <summary>
        /// Devices are sent in order of most recent use. Each product id is written as 0x followed
        /// by at least four lowercase hex digits, so 0x1A2B becomes "0x1a2b" and 5 becomes
        /// "0x0005". Any exception gives null, which both callers treat as a failure through their
        /// blank-string checks.
        /// </summary>
        private static string BuildRequestJson()
        {
            try
            {
                var devices = DeviceStatisticsService.Instance
                    .GetKnownDevicesList()
                    .OrderByDescending(device => device.LastSeenUtcTicks)
                    .Select(device => new NotificationRequestDevice
                {
                    Pid = $"0x{device.ProductId:x4}",
                    DeviceId = device.MacAddress,
                    FirmwareVersion = device.FWVersion
                }).ToArray();

                var request = new NotificationRequest
                {
                    ClientUuid = ELLEVIOUpdaterApi.Instance.ClientId.ToString(),
                    TenantUuid = "test",
                    Devices = devices
                };
                return JsonHelper.SerializeObject(request);
            }
            catch (Exception exception)
            {
                LogWriter.Error("Exception caught while building notifications request payload.");
                LogWriter.Error(LogWriter.GetExceptionString(exception));
                return null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _Disposed flag makes later calls do nothing; Stop cancels background checks before
        /// the timer they depend on is disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                Stop();
                _CheckTimer.Dispose();
                _Disposed = true;
            }
        }

        /// <summary>
        /// Request body sent to the server; the JsonProperty attributes set the snake_case field
        /// names the request uses.
        /// </summary>
        private sealed class NotificationRequest
        {
            [JsonProperty("client_uuid")]
            public string ClientUuid { get; set; }

            [JsonProperty("tenant_uuid")]
            public string TenantUuid { get; set; }

            [JsonProperty("devices")]
            public NotificationRequestDevice[] Devices { get; set; }
        }

        private sealed class NotificationRequestDevice
        {
            [JsonProperty("pid")]
            public string Pid { get; set; }

            [JsonProperty("device_id")]
            public string DeviceId { get; set; }

            [JsonProperty("firmware_version")]
            public string FirmwareVersion { get; set; }
        }
    }
}
