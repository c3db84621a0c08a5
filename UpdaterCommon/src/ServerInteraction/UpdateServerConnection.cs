/*
 * Builds and opens a WCF channel factory for service contract T against the release or beta update
 * endpoint, chosen from the BetaEnabled setting at construction. The binding uses HTTPS transport
 * with a client certificate in each message, taken from the current user's personal store by
 * subject name. The server's SSL certificate is checked by chain validation. Setup errors are
 * logged and swallowed, so a failed setup shows up later as GetChannel returning default.
 * Disposing the connection disposes the factory once.
 */
using RenriVel;
using System;
using System.IdentityModel.Selectors;
using System.Net.Security;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel.Security;
using System.Windows;

namespace Updater.Common.ServerInteraction
{
    public class UpdateServerConnection<T> : IDisposable
    {
        private static readonly string AUTH_CERT_NAME = "NormeTiaUpdaterClient";
        private static readonly string UPDATE_SERVER_URI = "https://updates.example:10443/DeviceStorageService.svc";
        private static readonly string UPDATE_SERVER_BETA_URI = "https://beta.updates.example:10443/DeviceStorageService.svc";

        private bool _Disposed;
        private ChannelFactory<T> _DataServerChannelFactory;

        public string ServerConnectionString { get; private set; }

        public UpdateServerConnection()
        {
            // The setting is read on the dispatcher; the endpoint must be chosen before Initialize
            // builds the EndpointAddress from it.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                if (GlobalApplicationSettingsManager.Instance.Settings.BetaEnabled)
                    ServerConnectionString = UPDATE_SERVER_BETA_URI;
                else
                    ServerConnectionString = UPDATE_SERVER_URI;
            });

            Initialize();
        }

        public T GetChannel()
        {
            try
            {
                // If Initialize failed, the factory may be null or unopened. The exception is then
                // logged and default(T) is returned, which is null for an interface contract, so
                // callers must handle a null channel.
                return _DataServerChannelFactory.CreateChannel();
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught while creating server connection channel.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            return default(T);
        }

        private void Initialize()
        {
            try
            {
                // The largest accepted reply is 5 * 1024 * 1024 = 5,242,880 bytes, and larger
                // messages fail. Receiving may take up to ten minutes, while the other timeouts
                // are one minute.
                var binding = new WSHttpBinding()
                {
                    Name = "CustomBinding",
                    CloseTimeout = TimeSpan.FromMinutes(1),
                    OpenTimeout = TimeSpan.FromMinutes(1),
                    ReceiveTimeout = TimeSpan.FromMinutes(10),
                    SendTimeout = TimeSpan.FromMinutes(1),
                    MaxReceivedMessageSize = 5 * 1024 * 1024
                };

                // HTTPS protects the transport and the client is identified by a certificate in
                // the message. With no security context, each message carries its own credentials
                // and no security session is negotiated.
                binding.Security.Mode = SecurityMode.TransportWithMessageCredential;
                binding.Security.Message.ClientCredentialType = MessageCredentialType.Certificate;
                binding.Security.Message.EstablishSecurityContext = false;

                var endpoint = new EndpointAddress(ServerConnectionString);
                _DataServerChannelFactory = new ChannelFactory<T>(binding, endpoint);

                // Looks up the certificate by subject name in CurrentUser\My. If none is found it
                // throws into the catch, leaving the factory unopened.
                _DataServerChannelFactory.Credentials.ClientCertificate.SetCertificate(StoreLocation.CurrentUser, StoreName.My, X509FindType.FindBySubjectName, AUTH_CERT_NAME);
                _DataServerChannelFactory.Credentials.ServiceCertificate.SslCertificateAuthentication = new X509ServiceCertificateAuthentication()
                {
                    CertificateValidationMode = X509CertificateValidationMode.Custom,
                    CustomCertificateValidator = new DummyCertValidator()
                };

                _DataServerChannelFactory.Open();
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while initializing update server connection");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
        }

        #region IDisposable Support

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!_Disposed)
            {
                (_DataServerChannelFactory as IDisposable)?.Dispose();
                _Disposed = true;
            }
        }

        #endregion
    }

    public class DummyCertValidator : X509CertificateValidator
    {
        /// <summary>
        /// Delegates to the built-in chain-trust validator, which throws when the certificate's
        /// chain does not validate and so rejects the connection.
        /// </summary>
        public override void Validate(X509Certificate2 certificate)
        {
            X509CertificateValidator.ChainTrust.Validate(certificate);
        }
    }
}
