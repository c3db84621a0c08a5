/*
 * Acts as the process-wide entry point for the device storage and notification services, as a
 * lazily created singleton. On first creation it checks and installs the client certificate. If
 * that fails, it retries on a background task up to three times, five seconds apart. Each
 * synchronous request opens a fresh DataServerConnection for the current server type, makes one
 * call on its channel, and maps exceptions to DataServerOperationResult codes; those taking a
 * token rethrow OperationCanceledException instead. The Async variants register a
 * CancellationTokenSource under the caller's context in a static list, run the synchronous method
 * on a pool task and report through a callback. CeaseActivity and CancelAsyncCallback cancel
 * entries in that list.
 */
using RenriVel;
using VelreRia;
using ELLEVIOUtils;
using ObsaRio.DeferredErrors;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ObsaRio.ELLEVIOServerInteraction
{
    public class DataServerService : IDataServerService, IDisposable
    {
        #region Members

        /// <summary>
        /// Created on the first Instance access and kept for the life of the process.
        /// </summary>
        private static DataServerService _Instance;
        private static readonly object _SyncLock = new object();
        private static readonly object _CancellationLock = new object();
        /// <summary>
        /// Pairs each pending async operation's context with its token source. Contexts may repeat.
        /// Every add, remove and enumeration happens under _CancellationLock, and the list is
        /// static, so it is shared by all callers.
        /// </summary>
        private static List<KeyValuePair<ulong, CancellationTokenSource>> _CancellationTokens = new List<KeyValuePair<ulong, CancellationTokenSource>>();
        /// <summary>
        /// Read each time a request builds its DataServerConnection; until SetServerType is called
        /// it holds the enum's default value.
        /// </summary>
        private ServerType serverType;
        private bool _Disposed;
        /// <summary>
        /// With 3 attempts at the 5-second interval below, background retries span about 15 seconds
        /// after the first failure.
        /// </summary>
        private readonly int _CertificateInstallationMaxAttempts = 3;
        private readonly TimeSpan _CertificateInstallationInterval = TimeSpan.FromSeconds(5);

        #endregion Members

        #region Constructors

        private DataServerService()
        {
            // Runs synchronously inside the first Instance access, so that caller waits for the
            // first installation attempt.
            CertificateInstalled = CertificateUtil.CheckAndInstallELLEVIOCertificate();

            if (!CertificateInstalled)
            {
                DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.CertificateInstallationFailed));

                // Fire-and-forget: the constructor returns with CertificateInstalled false, and
                // the property can turn true later from a pool thread.
                _ = Task.Run(() =>
                {
                    for (int i = 0; i < _CertificateInstallationMaxAttempts; i++)
                    {
                        LogWriter.Debug($"Retrying to install certificate. Retry interval: {_CertificateInstallationInterval.TotalSeconds} sec, attempt: {i + 1} of {_CertificateInstallationMaxAttempts}");
                        Thread.Sleep((int)_CertificateInstallationInterval.TotalMilliseconds);

                        // Each failed retry publishes another error, so total failure yields four
                        // CertificateInstallationFailed messages: the initial one plus three.
                        CertificateInstalled = CertificateUtil.CheckAndInstallELLEVIOCertificate();
                        if (CertificateInstalled)
                        {
                            break;
                        }
                        else
                        {
                            DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.CertificateInstallationFailed));
                        }
                    }

                    if (!CertificateInstalled)
                    {
                        LogWriter.Error($"Failed to install certificate after {_CertificateInstallationMaxAttempts} attempts.");
                    }
                });
            }
        }

        #endregion Constructors

        #region Properties
        public static IDataServerService Instance
        {
            get
            {
                // Double-checked locking. The outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both passed the outer test from each
                // constructing one.
                if (_Instance is null)
                {
                    lock (_SyncLock)
                    {
                        if (_Instance is null)
                        {
                            _Instance = new DataServerService();
                        }
                    }
                }

                return _Instance;
            }
        }

        /// <summary>
        /// Reflects the latest installation attempt, including background retries.
        /// </summary>
        public bool CertificateInstalled { get; private set; }

        #endregion Properties

        #region Methods

        public GeneralOperationResult SetServerType(ServerType serverType)
        {
            try {
                // Only connections created after this call use the new type; requests already
                // running keep the address they were built with.
                this.serverType = serverType;
                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to set server type.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                return GeneralOperationResult.UnknownError;
            }
        }


        /// <summary>
        /// Takes object because channels are typed as contract interfaces; the proxies also
        /// implement ICommunicationObject, which is what gets closed. A null channel, one that was
        /// never created or one GetChannel failed to create, returns at once.
        /// </summary>
        private static void CloseChannel(object channel)
        {
            var communicationObject = channel as System.ServiceModel.ICommunicationObject;
            if (communicationObject == null)
            {
                return;
            }

            try
            {
                // A faulted channel cannot be closed gracefully, only aborted.
                if (communicationObject.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    communicationObject.Abort();
                }
                else
                {
                    communicationObject.Close();
                }
            }
            catch (Exception)
            {
                // If Close throws, for example on a timeout, Abort tears the channel down without
                // a handshake, so callers' finally blocks never throw from here.
                communicationObject.Abort();
            }
        }

        public DataServerOperationResult TestServerConnection(CancellationToken? token = null, bool isSilent = true)
        {
            // Declared outside the try so the finally can close it even when the call threw.
            ELLEVIODeviceDbServiceReference.IDeviceStorage channel = null;

            try
            {
                using (var dataServerConnection = new DataServerConnection<ELLEVIODeviceDbServiceReference.IDeviceStorage>(serverType))
                {
                    // Cancellation is checked before the connection is used and again before the
                    // remote call; once TestService is running, the token does not interrupt it.
                    token?.ThrowIfCancellationRequested();

                    // May be null if the factory failed; the call below then throws
                    // NullReferenceException and the result is UnknownError.
                    channel = dataServerConnection.GetChannel();

                    token?.ThrowIfCancellationRequested();

                    // The test passes when the reply contains the sent text. A reply of "test ok"
                    // gives Success; an empty reply gives InvalidServerResponse.
                    if (channel.TestService("test").Contains("test"))
                    {
                        LogWriter.Debug("Server connection test succeeded.");
                        return DataServerOperationResult.Success;
                    }
                    else
                    {
                        LogWriter.Warn("Server connection test failed.");
                        return DataServerOperationResult.InvalidServerResponse;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Rethrown unchanged so the async wrapper can recognise a cancellation and skip
                // its callback.
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when trying to test server connection.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                // With the default isSilent true, the failure is only logged; false also publishes
                // a deferred ServerOperationFailed error.
                if (!isSilent)
                {
                    DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ServerOperationFailed));
                }

                return DataServerOperationResult.UnknownError;
            }
            finally
            {
                // Runs after the using block has already disposed the connection's factory, and
                // also when the channel is null.
                CloseChannel(channel);
                (channel as IDisposable)?.Dispose();
            }
        }

        public GeneralOperationResult TestServerConnectionAsync(TestServerAccessCallback callback, ulong context, bool isSilent = true)
        {
            // Gate that keeps the callback from running until this method has reached its finally,
            // which sets it on every path.
            ManualResetEventSlim invocationComplete = new ManualResetEventSlim(false);

            try
            {
                // Disposed only by CeaseActivity or CancelAsyncCallback; the task's finally just
                // removes the entry from the list.
                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken token = cts.Token;

                // The task later removes this exact pair. KeyValuePair equality compares both key
                // and value, so another pending operation with the same context but a different
                // source stays in the list.
                var tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, cts);
                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                // Passing the token to Task.Run means a cancellation before the task starts
                // prevents the delegate from running at all.
                _ = Task.Run(() =>
                {
                    try
                    {
                        DataServerOperationResult op = TestServerConnection(token, isSilent);

                        // Blocks this pool thread until the outer method's finally sets the event.
                        invocationComplete.Wait();
                        Thread.Sleep(100); // ensure that invocation is completed. Here we leave time for bookkeeping tasks

                        callback(SdkOperationResultConverter.ToSdkOperationResult(op), context);
                    }
                    catch (OperationCanceledException)
                    {
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        LogWriter.Error(LogWriter.GetExceptionString(ex));
                        // Any other exception, including one thrown by the callback itself, leads
                        // here, and the callback is then invoked again with UnknownError.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.UnknownError), context);
                    }
                    finally
                    {
                        // remove token from list
                        lock (_CancellationLock)
                        {
                            // If CeaseActivity or CancelAsyncCallback already removed the entry,
                            // Remove finds nothing and returns false.
                            _CancellationTokens.Remove(tsItem);
                        }
                    }
                }, token);
                
                // Success only means the task was queued; the connection result arrives through
                // the callback.
                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                return GeneralOperationResult.AsyncInvocationFailed;
            }
            finally
            {
                invocationComplete.Set();
            }
        }

        /// <summary>
        /// Takes no token, so the request cannot be cancelled, and every exception becomes
        /// UnknownError.
        /// </summary>
        public DataServerOperationResult GetOperatingSystems(out OS[] operatingSystems, bool isSilent = true)
        {
            LogWriter.Trace("GetOperatingSystems entered.");
            // Left null on every failure path.
            operatingSystems = null;
            ELLEVIODeviceDbServiceReference.IDeviceStorage channel = null;

            try
            {
                // A new factory is built, opened and disposed for every request.
                using (var dataServerConnection = new DataServerConnection<ELLEVIODeviceDbServiceReference.IDeviceStorage>(serverType))
                {
                    LogWriter.Trace("Requesting operating systems data from server.");
                    channel = dataServerConnection.GetChannel();
                    operatingSystems = channel.GetOperatingSystems();
                }

                return DataServerOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when trying to get operating systems list from server.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                if (!isSilent)
                {
                    DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ServerOperationFailed));
                }

                return DataServerOperationResult.UnknownError;
            }
            finally
            {
                CloseChannel(channel);
                (channel as IDisposable)?.Dispose();
            }
        }

        public DataServerOperationResult GetDeviceModels(out DeviceModel[] deviceModels, bool isSilent = true)
        {
            LogWriter.Trace("GetDeviceModels entered.");
            deviceModels = null;
            ELLEVIODeviceDbServiceReference.IDeviceStorage channel = null;

            try
            {
                using (var dataServerConnection = new DataServerConnection<ELLEVIODeviceDbServiceReference.IDeviceStorage>(serverType))
                {
                    LogWriter.Trace("Requesting device models data from server.");
                    channel = dataServerConnection.GetChannel();
                    // The server chooses the list by the client name "ObsaRio" and the SDK version
                    // string.
                    deviceModels = channel.GetFullListByClientVersionV2("ObsaRio", ELLEVIOUpdaterApi.SDKVersion.ToString());
                }

                return DataServerOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when trying to get device models list from server.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                if (!isSilent)
                {
                    DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ServerOperationFailed));
                }

                return DataServerOperationResult.UnknownError;
            }
            finally
            {
                CloseChannel(channel);
                (channel as IDisposable)?.Dispose();
            }
        }

        public DataServerOperationResult GetFirmwareContent(int firmwareId, out FirmwareContent firmwareContent, CancellationToken? token = null, bool isSilent = true)
        {
            // Left null on failure and on cancellation.
            firmwareContent = null;
            ELLEVIODeviceDbServiceReference.IDeviceStorage channel = null;

            try
            {
                // Checked before the connection is built, so a request cancelled in advance skips
                // the factory setup.
                token?.ThrowIfCancellationRequested();

                using (var dataServerConnection = new DataServerConnection<ELLEVIODeviceDbServiceReference.IDeviceStorage>(serverType))
                {
                    channel = dataServerConnection.GetChannel();

                    token?.ThrowIfCancellationRequested();

                    // firmwareId is sent as given; any server-side failure arrives as an exception
                    // and becomes UnknownError.
                    firmwareContent = channel.GetFirmwareDfuContent(firmwareId);
                }

                return DataServerOperationResult.Success;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when trying to get device firmware content from server.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                if (!isSilent)
                {
                    DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ServerOperationFailed));
                }

                return DataServerOperationResult.UnknownError;
            }
            finally
            {
                CloseChannel(channel);
                (channel as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Follows the TestServerConnectionAsync pattern but without the gate, so the callback may
        /// run before this method has returned.
        /// </summary>
        public GeneralOperationResult GetFirmwareContentAsync(int firmwareId, GetFirmwareContentCallback callback, ulong context, bool isSilent = true)
        {
            try
            {
                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken token = cts.Token;

                var tsItem = new KeyValuePair<ulong,CancellationTokenSource>(context, cts);
                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                _ = Task.Run(() =>
                {
                    try
                    {
                        DataServerOperationResult op = GetFirmwareContent(firmwareId, out var content, token, isSilent);

                        // content is null unless op is Success.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(op), content, context);
                    }
                    catch (OperationCanceledException)
                    {
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        LogWriter.Error(LogWriter.GetExceptionString(ex));
                        // The failure is reported through the DataServerOperationResult
                        // conversion, with null content.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DataServerOperationResult.UnknownError), null, context);
                    }
                    finally
                    {
                        // remove token from list
                        lock (_CancellationLock)
                        {
                            _CancellationTokens.Remove(tsItem);
                        }
                    }
                }, token);

                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                return GeneralOperationResult.AsyncInvocationFailed;
            }
        }

        /// <summary>
        /// Returns the driver as raw bytes; otherwise follows the same steps and result mapping as
        /// GetFirmwareContent.
        /// </summary>
        public DataServerOperationResult GetDriverContent(int driverID, out byte[] driverContent, CancellationToken? token = null, bool isSilent = true)
        {
            driverContent = null;
            ELLEVIODeviceDbServiceReference.IDeviceStorage channel = null;

            try
            {
                token?.ThrowIfCancellationRequested();

                using (var dataServerConnection = new DataServerConnection<ELLEVIODeviceDbServiceReference.IDeviceStorage>(serverType))
                {
                    channel = dataServerConnection.GetChannel();

                    token?.ThrowIfCancellationRequested();

                    // driverID is sent as given; a failed call leaves driverContent null.
                    driverContent = channel.GetDriverContentById(driverID);
                }

                return DataServerOperationResult.Success;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when trying to get driver content from server.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                if (!isSilent)
                {
                    DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ServerOperationFailed));
                }

                return DataServerOperationResult.UnknownError;
            }
            finally
            {
                CloseChannel(channel);
                (channel as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Same flow as GetFirmwareContentAsync, with byte content in the callback.
        /// </summary>
        public GeneralOperationResult GetDriverContentAsync(int driverID, GetDriverContentCallback callback, ulong context, bool isSilent = true)
        {
            try
            {
                CancellationTokenSource cts = new CancellationTokenSource();
                CancellationToken token = cts.Token;

                var tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, cts);
                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                _ = Task.Run(() =>
                {
                    try
                    {
                        DataServerOperationResult op = GetDriverContent(driverID, out var content, token, isSilent);

                        // content is null unless op is Success.
                        callback(SdkOperationResultConverter.ToSdkOperationResult(op), content, context);
                    }
                    catch (OperationCanceledException)
                    {
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.Error("Exception caught while trying to run async Task.");
                        LogWriter.Error(LogWriter.GetExceptionString(ex));
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(DataServerOperationResult.UnknownError), null, context);
                    }
                    finally
                    {
                        // remove token from list
                        lock (_CancellationLock)
                        {
                            _CancellationTokens.Remove(tsItem);
                        }
                    }
                }, token);

                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                return GeneralOperationResult.AsyncInvocationFailed;
            }
        }

        /// <summary>
        /// Has no isSilent flag: failures are only logged, never published as deferred errors.
        /// </summary>
        public DataServerOperationResult GetNotificationsJson(string input, out string result, CancellationToken? token = null)
        {
            result = null;
            ELLEVIODeviceDbServiceReference.INotificationService channel = null;

            try
            {
                token?.ThrowIfCancellationRequested();

                // Uses the notification contract, but at the same endpoint address as the storage
                // calls.
                using (var dataServerConnection = new DataServerConnection<ELLEVIODeviceDbServiceReference.INotificationService>(serverType))
                {
                    channel = dataServerConnection.GetChannel();

                    token?.ThrowIfCancellationRequested();

                    result = channel.GetNotificationsJson(input);
                }

                return DataServerOperationResult.Success;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when trying to get notifications from server.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                return DataServerOperationResult.UnknownError;
            }
            finally
            {
                CloseChannel(channel);
                (channel as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Unlike the other wrappers, the task has no general catch; GetNotificationsJson already
        /// turns non-cancellation failures into result codes.
        /// </summary>
        public GeneralOperationResult GetNotificationsJsonAsync(string inputData, GetNotificationsJsonCallback callback, ulong context)
        {
            try
            {
                CancellationTokenSource cts = new CancellationTokenSource();
                var tsItem = new KeyValuePair<ulong, CancellationTokenSource>(context, cts);
                lock (_CancellationLock)
                {
                    _CancellationTokens.Add(tsItem);
                }

                _ = Task.Run(() =>
                {
                    try
                    {
                        DataServerOperationResult op = GetNotificationsJson(inputData, out var json, cts.Token);
                        // json is null unless op is Success.
                        callback?.Invoke(SdkOperationResultConverter.ToSdkOperationResult(op), json, context);
                    }
                    catch (OperationCanceledException)
                    {
                        LogWriter.Info("Async operation was cancelled by user. No callback will be received.");
                    }
                    finally
                    {
                        lock (_CancellationLock)
                        {
                            _CancellationTokens.Remove(tsItem);
                        }
                    }
                }, cts.Token);

                // Success only means the task was queued.
                return GeneralOperationResult.Success;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Error caught while trying to run async Task.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                return GeneralOperationResult.AsyncInvocationFailed;
            }
        }

        /// <summary>
        /// Cancels every pending async operation from every caller. Running work stops at its next
        /// cancellation check and skips its callback; a remote call already in progress is not
        /// interrupted.
        /// </summary>
        public GeneralOperationResult CeaseActivity()
        {
            try
            {
                if (_CancellationTokens != null)
                {
                    lock (_CancellationLock)
                    {
                        if (_CancellationTokens != null)    // check again after lock
                        {
                            foreach (var t in _CancellationTokens)
                            {
                                // Cancel runs before Dispose, so the token is signalled before its
                                // source is released.
                                t.Value.Cancel();
                                t.Value.Dispose();
                            }

                            // After clearing, the tasks' own finally blocks find nothing to
                            // remove.
                            _CancellationTokens.Clear();
                        }
                    }
                }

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
        /// Cancels every entry with a matching context. If two pending calls both use context 7,
        /// both are cancelled; an unknown context changes nothing and still returns Success.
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

                    // Removal happens after ForEach because the list cannot change while it is
                    // being enumerated.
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

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only marks the instance disposed; the singleton reference and the static token list are
        /// left unchanged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                _Disposed = true;
            }
        }
        #endregion Methods
    }
}
