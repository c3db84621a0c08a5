/*
 * Tests whether the update server can be reached and exposes the outcome as a WPF Status
 * dependency property that bindings can observe. RunServerConnectionTest sets Status to Checking
 * and starts the SDK's asynchronous TestServerAccess, whose callback completes a
 * TaskCompletionSource. It then blocks until that completes, measures the elapsed milliseconds,
 * and sets Status to Connected or NoConnection. Each Status write goes through
 * Application.Current.Dispatcher, because a DependencyObject may only be set on its owning thread.
 * When sendStats is true, SendTestStatistics assembles a statistics item on a background task and
 * submits it.
 */
using ObsaRio;
using RenriVel;
using Updater.Common.Enums;
using Messages.Properties;
using System;
using System.Threading.Tasks;
using System.Windows;
using Updater.Common.Statistics.ServerConnectionTestStatistics;
using ELLEVIOUtils;
using VelreRia;

namespace Updater.Common
{
    /// <summary>
    /// A class that encapsulates logic and information for checking network connection to ELLEVIO update servers.
    /// </summary>
    public class ServerConnectionChecker : DependencyObject
    {
        #region Public properties
        public static readonly DependencyProperty StatusProperty =
            DependencyProperty.Register("Status", typeof(ServerConnectionStatus), typeof(ServerConnectionChecker));

        public ServerConnectionStatus Status
        {
            get { return (ServerConnectionStatus)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }
        #endregion
        #region Members
        /// <summary>
        /// Recreated for each run. The SDK callback reads this field when it fires, not when the
        /// test starts.
        /// </summary>
        private TaskCompletionSource<int> serverConnectionTestTCS;
        #endregion

        #region Constructor
        public ServerConnectionChecker()
        {
            Status = ServerConnectionStatus.Unknown;
        }
        #endregion Constructor

        #region Public methods

        /// <summary>
        /// Run server connection test and optionally submit results to stats server
        /// </summary>
        /// <param name="sendStats">Whether to submit results to stats server</param>
        /// <returns>Test result - whether connecto to ELLEVIO updates server has been successfully established or not</returns>
        public bool RunServerConnectionTest(out long latency, bool sendStats = false)
        {
            // An out parameter must be assigned before any return, including the exception path
            // that falls through to return false.
            latency = 0;

            try
            {
                LogWriter.Info("Running server connection test...");

                // Invoke is synchronous, so Status already reads Checking before the blocking wait
                // below begins.
                Application.Current.Dispatcher.Invoke(() => { Status = ServerConnectionStatus.Checking; });
                serverConnectionTestTCS = new TaskCompletionSource<int>();

                // Ticks are 100-nanosecond units, converted to milliseconds after the wait.
                var startTime = DateTime.Now.Ticks;
                // With no API instance the null-conditional yields null, which never equals
                // NO_ERROR, so that case takes the failure branch. The callback's second argument
                // is ignored.
                int? testApiResult = ELLEVIOUpdaterApi.Instance?.TestServerAccess((result, _) => serverConnectionTestTCS?.SetResult(result), ulong.MaxValue);
                if (testApiResult != (int)ObsaRio.Enums.ErrorCode.NO_ERROR)
                {
                    LogWriter.Error($"Failed to initiate server connection check, SDK error code {testApiResult}");
                    Application.Current.Dispatcher.Invoke(() => { Status = ServerConnectionStatus.NoConnection; });
                    // Completing the task here with the SDK code, or -1 when there was no API
                    // instance, lets the wait below return at once instead of depending on a
                    // callback.
                    serverConnectionTestTCS.SetResult(testApiResult ?? -1);
                }

                // Blocks the calling thread until the callback or the failure branch completes the
                // task.
                int connectionTestResult = serverConnectionTestTCS.Task.Result;

                var endTime = DateTime.Now.Ticks;
                // 10,000 ticks make one millisecond, so 15,000,000 elapsed ticks give a latency of
                // 1,500.
                latency = (endTime - startTime) / 10000;

                // On the failure branch this writes NoConnection again, because the stored result
                // is a non-NO_ERROR code or -1.
                Application.Current.Dispatcher.Invoke(() => { Status = connectionTestResult == (int)ObsaRio.Enums.ErrorCode.NO_ERROR ? ServerConnectionStatus.Connected : ServerConnectionStatus.NoConnection; });

                if (sendStats)
                {
                    // Runs on a background task, so submitting statistics does not delay the
                    // return below. Latency is narrowed to int here.
                    SendTestStatistics(connectionTestResult, (int)latency);
                }

                return connectionTestResult == (int)ObsaRio.Enums.ErrorCode.NO_ERROR;
            }
            catch (Exception ex)
            {
                LogWriter.Error("Exception caught while trying to test server connection.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
            finally
            {
                LogWriter.Info("Finished server connection test...");
            }

            // Reached only after an exception. Latency keeps whatever value it had when the
            // exception was thrown: 0, unless the exception came after the latency was computed.
            return false;
        }

        #endregion
        /// <summary>
        /// Fire-and-forget: nothing awaits the task, so the caller never sees its failures. Status
        /// reads OK and availability reads Available only for NO_ERROR; otherwise both use the NA
        /// resource. The client IP address is sent as an empty string, and the product version type
        /// is always the SystemTray value.
        /// </summary>
        private void SendTestStatistics(int result, int latency)
        {
            Task.Run(() =>
            {
                // Must get that on the appliation's correct thread
                string version = Application.Current.Dispatcher.Invoke(() =>
                {
                    return GlobalApplicationSettingsManager.Instance.Settings.GetApplicationVersion().StringVersion;
                });

                string status = (result == (int)ObsaRio.Enums.ErrorCode.NO_ERROR ? Resources.OK : Resources.NA);
                string availability = (result == (int)ObsaRio.Enums.ErrorCode.NO_ERROR ? Resources.Available : Resources.NA);

                // OS major and minor come from Environment.OSVersion and the MAC address from
                // MacAddressHelper, all gathered on the background thread.
                ServerConnectionTestStatisticsService
                    .Instance
                    .SendStatistics(
                            new ServerConnectionTestStatisticsItem(version,
                                                                    ProductVersionTypeHelper.ResolveString(ProductVersionTypes.SystemTray),
                                                                    Environment.OSVersion.Version.Major,
                                                                    Environment.OSVersion.Version.Minor,
                                                                    Environment.Is64BitOperatingSystem,
                                                                    status,
                                                                    availability,
                                                                    latency,
                                                                    MacAddressHelper.GetCurrentDeviceMacAddress(),
                                                                    String.Empty));
            });
        }
    }
}
