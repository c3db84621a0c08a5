/*
 * Makes this updater's two calls over the certificate-secured WCF service: fetching the latest
 * update info for this install, and a simple echo test. Each call opens its own
 * UpdateServerConnection, takes a channel, makes one request and then disposes both. Failures are
 * logged and turned into null or false rather than thrown.
 */
using RenriVel;
using System;
using System.ServiceModel;
using System.Windows;
using Updater.Common.DirectClientConnectionServiceReference;
using ELLEVIOUtils;

namespace Updater.Common.ServerInteraction
{
    public class UpdateClient
    {
        public UpdateClient()
        {

        }

        /// <summary>
        /// Returns null on any exception. This includes a null channel from GetChannel, which fails
        /// on the service call and lands in the catch.
        /// </summary>
        public ApplicationUpdateInfoV2 GetLatestUpdateInfo()
        {
            IApplicationUpdate client = null;
            try
            {
                using (var connection = new UpdateServerConnection<IApplicationUpdate>())
                {
                    client = connection.GetChannel();
                    // The version comes from the settings via the dispatcher; Invoke runs inline
                    // when already on the UI thread.
                    var currentVersion = Application.Current.Dispatcher.Invoke<String>(() => {
                        return GlobalApplicationSettingsManager.Instance.Settings.GetApplicationVersion().StringVersion;
                    });


                    // The server receives the current version, product type, OS major and minor
                    // version, bitness and this device's MAC address.
                    return client.GetLastUpdateV2(currentVersion, VelreRia.ProductVersionTypes.Elbetec,
                        Environment.OSVersion.Version.Major,Environment.OSVersion.Version.Minor, Environment.Is64BitOperatingSystem,
                        MacAddressHelper.GetCurrentDeviceMacAddress());
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when trying to get latest update info.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return null;
            }
            finally
            {
                (client as IDisposable)?.Dispose();
            }
        }

        public bool TestServerConnection()
        {
            IDeviceStorage client = null;
            try
            {
                using (var connection = new UpdateServerConnection<IDeviceStorage>())
                {
                    client = connection.GetChannel();
                    // Any response containing "test" counts as success; a null response throws
                    // into the catch and gives false.
                    var response = client.TestService("test");
                    if (response.Contains("test"))
                    {
                        LogWriter.Debug("Server connection test succeeded.");
                        return true;
                    }
                    else
                    {
                        LogWriter.Warn("Server connection test failed.");
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught when trying to test server connection.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
                return false;
            }
            finally
            {
                (client as IDisposable)?.Dispose();
            }
        }
    }
}
