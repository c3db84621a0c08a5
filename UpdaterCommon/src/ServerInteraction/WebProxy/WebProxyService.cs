/*
 * Process-wide singleton that forwards a request, given as a target URL, a method and a payload,
 * to the update server's IWebProxy service and returns that service's response. Each call opens a
 * new server connection and disposes it afterwards. Any exception is logged and turned into a null
 * result.
 */
using System;
using RenriVel;
using Updater.Common.DirectClientConnectionServiceReference;

namespace Updater.Common.ServerInteraction.WebProxy
{
    public class WebProxyService
    {
        private static readonly object _SyncLock = new object();
        private static WebProxyService _Instance;

        private WebProxyService()
        {
        }

        public static WebProxyService Instance
        {
            get
            {
                // Double-checked locking: after the first creation, callers skip the lock
                // entirely.
                if (_Instance is null)
                    lock (_SyncLock)
                        if (_Instance is null)
                            _Instance = new WebProxyService();

                return _Instance;
            }
        }

        public WebProxyResponseDto ProxyRequest(string targetUrl, string method, string payload)
        {
            IWebProxy service = null;
            try
            {
                using (var serverConnection = new UpdateServerConnection<IWebProxy>())
                {
                    // The channel is disposed in finally if it implements IDisposable, after the
                    // using block has already disposed the connection.
                    service = serverConnection.GetChannel();

                    System.Windows.Application.Current.Dispatcher.Invoke<string>(() => GlobalApplicationSettingsManager.Instance.Settings.GetApplicationVersion().StringVersion);

                    return service.ProxyJsonRequest(targetUrl, method, payload);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught when trying to proxy web request.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                // Callers must handle null, which stands for every kind of failure.
                return null;
            }
            finally
            {
                (service as IDisposable)?.Dispose();
            }
        }
    }
}
