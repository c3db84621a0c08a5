/*
 * Builds and owns a WCF channel factory for one service contract T, aimed at the production or
 * beta storage endpoint chosen at construction. The constructor resolves the address first, then
 * Initialize configures a WSHttpBinding, attaches a client certificate from the current user's
 * personal store, and opens the factory. GetChannel hands out proxies from that factory. Failures
 * in either step are logged and published as a deferred ServerConnectionFailed error rather than
 * thrown, so callers see them only as a default(T) channel or a failing call. Dispose closes or
 * aborts the factory.
 */
using RenriVel;
using ObsaRio.ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace ObsaRio.ELLEVIOServerInteraction
{
    /// <summary>
    /// T is the service contract interface; DataServerService creates one instance per server
    /// request and disposes it when that request ends.
    /// </summary>
    public class DataServerConnection<T> : IDisposable
    {
        #region Members

        /// <summary>
        /// Set by the first Dispose so that later calls do nothing.
        /// </summary>
        private bool _Disposed;

        /// <summary>
        /// Stays null if Initialize throws before assigning it, which GetChannel then reports as a
        /// connection failure.
        /// </summary>
        private ChannelFactory<T> _DataServerChannelFactory;

        private static readonly string DATA_SERVER_URI = "https://device-services.example:10443/DeviceStorageService.svc";
        private static readonly string DATA_SERVER_BETA_URI = "https://203.0.113.56:10443/DeviceStorageService.svc";

        private IConfigManager configManager;

        #endregion Members

        #region Properties

        public string ServerConnectionString { get; private set; }

        #endregion Properties

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serverType">server type</param>
        public DataServerConnection(ServerType serverType = ServerType.Production)
        {
            // The address must be resolved before Initialize, because the endpoint is built from
            // it. An unknown serverType throws here, outside Initialize's catch, so the
            // constructor itself fails.
            ServerConnectionString = getServerUri(serverType);
            Initialize();
        }

        #endregion Constructors

        #region Methods

        public T GetChannel()
        {
            try
            {
                // A null factory throws here and lands in the catch, like any CreateChannel
                // failure.
                return _DataServerChannelFactory.CreateChannel();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while creating server connection channel.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                ObsaRio.DeferredErrors.DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ServerConnectionFailed));

                // For an interface contract this is null; DataServerService's next call on it
                // throws and is reported as UnknownError.
                return default(T);
            }
        }

        private void Initialize()
        {
            try
            {
                WSHttpBinding wsBinding = new WSHttpBinding();
                wsBinding.Name = "ELLEVIOCustomBinding";
                wsBinding.CloseTimeout = TimeSpan.FromMinutes(1);
                wsBinding.OpenTimeout = TimeSpan.FromMinutes(1);
                wsBinding.ReceiveTimeout = TimeSpan.FromMinutes(10);
                wsBinding.SendTimeout = TimeSpan.FromMinutes(1);
                // 31457280 bytes = 30 × 1024 × 1024; any larger reply, such as big firmware or
                // driver content, is rejected.
                wsBinding.MaxReceivedMessageSize = 31457280;
                // HTTPS secures the transport, and the client certificate is carried as a message
                // credential.
                wsBinding.Security.Mode = SecurityMode.TransportWithMessageCredential;
                wsBinding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                // No security session is negotiated, so each message carries its own credentials.
                wsBinding.Security.Message.EstablishSecurityContext = false;

                EndpointAddress endpointAddress = new EndpointAddress(ServerConnectionString);
                _DataServerChannelFactory = new ChannelFactory<T>(wsBinding, endpointAddress);
                // Looked up by subject name in CurrentUser\My; if no matching certificate exists,
                // this throws and the catch reports a connection failure. DataServerService checks
                // and installs this certificate when it is created.
                _DataServerChannelFactory.Credentials.ClientCertificate.SetCertificate(StoreLocation.CurrentUser, StoreName.My, X509FindType.FindBySubjectName, ELLEVIOUtils.CertificateUtil.CERT_NAME);
                _DataServerChannelFactory.Credentials.ServiceCertificate.SslCertificateAuthentication = new System.ServiceModel.Security.X509ServiceCertificateAuthentication()
                {
                    CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.Custom,
                    CustomCertificateValidator = new DummyCertValidator()
                };

                // Opening here makes binding and credential errors surface inside this catch
                // rather than at the first channel.
                _DataServerChannelFactory.Open();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while initializing server connection");
                LogWriter.Error(LogWriter.GetExceptionString(ex));

                ObsaRio.DeferredErrors.DeferredErrorNotifier.PublishErrorMessage(SdkOperationResultConverter.ToSdkOperationResult(GeneralOperationResult.ServerConnectionFailed));
            }
        }

        /// <summary>
        /// Maps each supported ServerType to its fixed endpoint address; any other value throws
        /// NotImplementedException.
        /// </summary>
        private string getServerUri(ServerType serverType)
        {
            switch (serverType)
            {
                case ServerType.Production:
                    return DATA_SERVER_URI;
                case ServerType.Beta:
                    return DATA_SERVER_BETA_URI;
                default:
                    throw new NotImplementedException($"Unknown serverType {serverType}");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                // A faulted factory can only be aborted, because Close would throw. With a null
                // factory, ?. makes this test false and the else-if skips it too.
                if (_DataServerChannelFactory?.State == CommunicationState.Faulted)
                {
                    _DataServerChannelFactory.Abort();
                }
                else if (_DataServerChannelFactory != null)
                {
                    _DataServerChannelFactory.Close();
                    (_DataServerChannelFactory as IDisposable)?.Dispose();
                }
                // Set even when there was no factory, so repeated Dispose calls are no-ops.
                _Disposed = true;
            }
        }

        #endregion Methods
    }
}
