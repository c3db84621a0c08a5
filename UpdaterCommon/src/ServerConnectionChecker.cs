/*
 * Runs a blocking reachability check against the update server through the SDK's TestServerAccess
 * and times it. The outcome is exposed as a bindable Status dependency property. Status moves to
 * Checking, then the method waits on a TaskCompletionSource that the SDK callback completes with
 * its return code. Code 0 sets Available and any other code sets NotAvailable. Optionally, the
 * result and latency are posted as statistics from a pool thread.
 */
using RenriVel;
using System;
using System.Threading.Tasks;
using System.Windows;
using Updater.Common.Enums;
using Updater.Common.Statistics.ServerConnectionTestStatistics;

namespace Updater.Common
{
    public class ServerConnectionChecker : DependencyObject
    {
        /// <summary>
        /// Status changes are made through the application dispatcher because a DependencyObject's
        /// properties can only be set on the thread that owns it.
        /// </summary>
        public static readonly DependencyProperty StatusProperty =
                DependencyProperty.Register("Status", typeof(ServerConnectionStatus), typeof(ServerConnectionChecker));

        /// <summary>
        /// Completed by the SDK callback with its code, or by the failure path with the start-up
        /// error code; it is replaced on each run.
        /// </summary>
        private TaskCompletionSource<int> serverConnectionTestTCS;

        public ServerConnectionStatus Status
        {
            get { return (ServerConnectionStatus)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        public ServerConnectionChecker()
        {
            Status = ServerConnectionStatus.Unknown;
        }

        /// <summary>
        /// Blocks the caller until the test finishes. It returns true only for code 0, and false
        /// for failure codes or exceptions. Latency stays 0 if an exception occurs before timing
        /// ends.
        /// </summary>
        public bool RunServerConnectionTest(out long latency, bool sendStats = false)
        {
            latency = 0;
            try
            {
                LogWriter.Info($"Running server connection test...");
                Application.Current.Dispatcher.Invoke(() =>
                {
                    return Status = ServerConnectionStatus.Checking;
                });

                serverConnectionTestTCS = new TaskCompletionSource<int>();

                var past = DateTime.Now.Ticks;
                var result = ObsaRio.ELLEVIOUpdaterApi.Instance?.TestServerAccess((rc, ctx) =>
                {
                    serverConnectionTestTCS?.SetResult(rc);
                }, ulong.MaxValue);

                // A null SDK instance yields a null result, which also counts as not 0 and
                // completes the wait with -1.
                if (result != 0)
                {
                    LogWriter.Error($"Failed to initiate server connection check, SDK error code {result}");
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        return Status = ServerConnectionStatus.NotAvailable;
                    });

                    serverConnectionTestTCS.SetResult(result ?? -1);
                }

                // Waits, with no timeout of its own, for either the callback or the failure path
                // above.
                var connectionTestResult = serverConnectionTestTCS.Task.Result;
                var nau = DateTime.Now.Ticks;
                // Ticks are 100 ns, so dividing by 10,000 gives milliseconds: a difference of
                // 2,500,000 ticks reports 250 ms.
                latency = (nau - past) / 10000;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    return Status = connectionTestResult == 0 ? ServerConnectionStatus.Available : ServerConnectionStatus.NotAvailable;
                });

                if (sendStats)
                    SendTestStatistics(connectionTestResult, (int)latency);

                return connectionTestResult == 0;
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Exception caught while trying to test server connection.");
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }
            finally
            {
                LogWriter.Info($"Finished server connection test...");
            }

            return false;
        }

        private void SendTestStatistics(int result, int latency)
        {
            Task.Run(() =>
            {
                // This runs on a pool thread, so the settings read is marshalled to the
                // dispatcher.
                var version = Application.Current.Dispatcher.Invoke(() =>
                {
                    return GlobalApplicationSettingsManager.Instance.Settings.GetApplicationVersion().StringVersion;
                });

                // Code 0 maps to the OK and Available resource strings; any other code sends NA
                // for both.
                var statusStr = (result == 0) ? Messages.Properties.Resources.OK : Messages.Properties.Resources.NA;
                var availableStr = (result == 0) ? Messages.Properties.Resources.Available : Messages.Properties.Resources.NA;

                ServerConnectionTestStatisticsService.Instance.SendStatistics(new ServerConnectionTestStatisticsItem(version,
                            ELLEVIOUtils.ProductVersionTypeHelper.ResolveString(VelreRia.ProductVersionTypes.Elbetec),
                                                                                                                         Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor,
                                                                                                                                                           Environment.Is64BitOperatingSystem, statusStr, availableStr, latency));
            });
        }
    }
}
