/*
 * Shared update checker that asks the update server for the latest release, remembers the newest
 * pending update, announces it through the Mediator, and can download and run its installer. Run
 * must be called first: it starts a 20-minute timer and creates the UpdateClient that
 * CheckForUpdates and CheckUpdateServerConnection use. On each tick, a check runs only when the
 * mode is automatic and SoftwareUpdateNextCheckDate has passed. After every non-null server reply,
 * CheckForUpdates moves that date forward. Settings are read through the WPF application
 * dispatcher, with the call blocking until the dispatcher runs it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Timers;
using System.Threading;
using System.Threading.Tasks;
using RenriVel;
using Messages.Properties;
using Updater.Common.DirectClientConnectionServiceReference;
using Updater.Common.Enums;
using Updater.Common.Mediator;
using Updater.Common.Mediator.Messages;
using ELLEVIOUtils;

namespace Updater.Common.ServerInteraction
{
    /// <summary>
    /// Check for software updates.
    /// </summary>
    public class VersionChecker : INotifyPropertyChanged, IDisposable
    {
        #region Vars

        /// <summary>
        /// Shared version checker instance
        /// </summary>
        private static VersionChecker _Instance;

        /// <summary>
        /// Set by Dispose(bool) so that repeated Dispose calls do nothing.
        /// </summary>
        bool _Disposed;

        /// <summary>
        /// Version check timer.
        /// </summary>
        private System.Timers.Timer _CheckTimer;

        /// <summary>
        /// Update client to interface with the update server.
        /// </summary>
        private UpdateClient _UpdateClient;

        #endregion

        #region Props

        public string ProductName { get; set; }

        /// <summary>
        /// The next date to check for updates.
        /// </summary>
        public DateTime? SoftwareUpdateNextCheckDate { get; set; }

        public SoftwareUpdateCheckMode SoftwareUpdateCheckMode { get; set; }

        /// <summary>
        /// The last available update.
        /// </summary>
        public ApplicationUpdateInfoV2 AvailableUpdate { get; private set; }

        /// <summary>
        /// Created on first access. Every caller then shares one instance, together with its timer
        /// and pending update.
        /// </summary>
        public static VersionChecker Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new VersionChecker();
                }
                return _Instance;
            }
        }

        #endregion

        /// <summary>
        /// Object synchronization
        /// </summary>
        private readonly object _ApplicationUpdateLock;

        /// <summary>
        /// Constructor.
        /// </summary>
        private VersionChecker()
        {
            LogWriter.Trace("Entering..");

            AvailableUpdate = null;
            _ApplicationUpdateLock = new object();

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Prepare version checker to check for updates at specified user intervals.
        /// </summary>
        public void Run()
        {
            LogWriter.Trace("Entering..");

            // Prepare timer
            _CheckTimer = new System.Timers.Timer();
            // AutoReset makes the timer fire repeatedly, not just once.
            _CheckTimer.AutoReset = true;
            // 1000 × 60 × 20 = 1,200,000 ms, which is 20 minutes. This is the polling granularity,
            // so a check that is due can start up to 20 minutes late.
            _CheckTimer.Interval = 1000 * 60 * 20;
            _CheckTimer.Elapsed += CheckTimer_Elapsed;
            _CheckTimer.Start();

            // The mode is stored as a string. Enum.Parse throws if the string names no member, and
            // nothing in Run catches that.
            string settings = System.Windows.Application.Current.Dispatcher.Invoke<string>(() => GlobalApplicationSettingsManager.Instance.Settings.SoftwareUpdateCheckMode);
            SoftwareUpdateCheckMode mode = ((SoftwareUpdateCheckMode)Enum.Parse(typeof(SoftwareUpdateCheckMode), settings));

            if (mode != SoftwareUpdateCheckMode.Disabled
                && mode != SoftwareUpdateCheckMode.Manual)
            {   // Do an initial check
                Task.Run(() =>
                {
                    // The initial check runs on a thread-pool task after a 5-second delay and is
                    // non-silent. It reads _UpdateClient, which is assigned further down in Run.
                    Thread.Sleep(5000);
                    CheckForUpdates(false);
                });
            }

            // CheckForUpdates and CheckUpdateServerConnection dereference this field, so they
            // depend on Run having reached this line.
            _UpdateClient = new UpdateClient();

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Add available update.
        /// </summary>
        /// <param name="update">Available update version number</param>
        /// <param name="isSilent">Is a silent update notification?</param>
        private bool AddAvailableUpdate(ApplicationUpdateInfoV2 update, bool isSilent)
        {
            LogWriter.Trace("Entering..");

            bool foundUpdate = false;

            if (update != null)
            {
                // The lock serialises calls from the timer thread, the initial-check task and any
                // manual check, so the compare-and-replace of AvailableUpdate is atomic.
                lock (this._ApplicationUpdateLock)
                {
                    ELLEVIOUtils.Version newVersion = new ELLEVIOUtils.Version(update?.VersionString ?? string.Empty);
                    LogWriter.Debug($"Trying to add available application update Version = [{newVersion.StringVersion}] IsCritical = [{update?.IsCritical}]");

                    // Only a strictly higher pending version causes a skip. Example: with 2.1
                    // pending, an incoming 2.0 is ignored. With 2.0 pending, an incoming 2.0
                    // replaces it and the message is sent again.
                    if (AvailableUpdate != null && new ELLEVIOUtils.Version(AvailableUpdate.VersionString) > newVersion)
                    {   // If a later version is already pending, ignore.
                        LogWriter.Debug("Same or newer version already pending, skipping update Version [" + newVersion.StringVersion + "]");
                    }
                    else
                    {
                        bool isAnyCriticalPending = AvailableUpdate == null ? false : AvailableUpdate.IsCritical;
                        LogWriter.Trace($"isAnyCriticalPending = [{isAnyCriticalPending}]");

                        // Criticality carries over. Example: 2.0 is pending as critical with
                        // message "M", and 2.1 arrives as non-critical. The 2.1 object is changed
                        // in place to critical with message "M" before it is stored.
                        if (!update.IsCritical && isAnyCriticalPending)
                        {
                            // elevate mixed criticality to critical
                            update.IsCritical = true;
                            update.CriticalMessage = AvailableUpdate.CriticalMessage;
                        }

                        string message = update.IsCritical
                            ? update.CriticalMessage
                            : string.Format(Resources.SoftwareUpdateNewVersionDetected, update.VersionString);

                        AvailableUpdate = update;

                        // The message is sent while the lock is still held. The last argument is
                        // true unless the check was silent.
                        Mediator<ApplicationUpdateMessage>.Instance.Send(
                        this,
                        new ApplicationUpdateMessage(newVersion, message, update.IsCritical, !isSilent));

                        foundUpdate = true;
                    }
                }
            }
            else
            {
                LogWriter.Error("Application update is null");
            }

            LogWriter.Trace("Exiting.");
            // True only when AvailableUpdate was replaced. CheckForUpdates ignores this value.
            return foundUpdate;
        }
        /// <summary>
        /// Check for software updates on the application update server.
        /// </summary>
        /// <param name="isSilent">Is a silent update notification?</param>
        /// <returns>Is a software update available?</returns>
        public bool CheckForUpdates(bool isSilent = false)
        {
            // This becomes true whenever the server version is higher than the installed one, even
            // if AddAvailableUpdate skips the update.
            bool updateAvailable = false;

            try
            {
                ApplicationUpdateInfoV2 update = _UpdateClient.GetLatestUpdateInfo();

                if (update != null)
                {
                    LogWriter.Info($"GetLatestUpdateInfo: {update.GradualRolloutVerdict}");
                    // An empty reply skips the version comparison, but the next check date below
                    // is still rescheduled.
                    if (!update.IsEmpty)
                    {
                        ELLEVIOUtils.Version currentVersion = System.Windows.Application.Current.Dispatcher.Invoke<ELLEVIOUtils.Version>(() => GlobalApplicationSettingsManager.Instance.Settings.GetApplicationVersion());
                        ELLEVIOUtils.Version serverVersion = new ELLEVIOUtils.Version(update?.VersionString ?? string.Empty);
                        // An equal or lower server version is logged as an error and does not set
                        // AvailableUpdate.
                        if (serverVersion > currentVersion)
                        {
                            updateAvailable = true;
                            AddAvailableUpdate(update, isSilent);
                        }
                        else
                        {
                            LogWriter.Error($"GetLatestUpdateInfo: Cannot upgrade current version {currentVersion} to {serverVersion}");
                        }
                    }

                    //
                    // Next update check date
                    //
                    string settings = System.Windows.Application.Current.Dispatcher.Invoke<string>(() => GlobalApplicationSettingsManager.Instance.Settings.SoftwareUpdateCheckMode);
                    SoftwareUpdateCheckMode mode = ((SoftwareUpdateCheckMode)Enum.Parse(typeof(SoftwareUpdateCheckMode), settings));
                    // Runs after any non-null reply. On a null reply or an exception the date is
                    // left as it was, so if it has already passed, the timer retries on every
                    // 20-minute tick.
                    SoftwareUpdateNextCheckDate = GetNextScheduledDate(mode);
                    // Saved to settings as ticks without waiting for the dispatcher. The value
                    // falls back to 0 only if the date is null.
                    System.Windows.Application.Current.Dispatcher.InvokeAsync(() => GlobalApplicationSettingsManager.Instance.Settings.SoftwareUpdateNextCheckDate = SoftwareUpdateNextCheckDate?.Ticks ?? 0);
                }
                else
                {
                    LogWriter.Error("GetLatestUpdateInfo returned null - server error.");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a settings value that does not parse or an _UpdateClient
                // that has not been created, is logged and reported as no update.
                LogWriter.Error($"Caught exception during CheckForUpdates(): {ex}");
                updateAvailable = false;
            }

            return updateAvailable;
        }

        public bool CheckUpdateServerConnection()
        {
            // Passes the call straight to the client created in Run.
            return _UpdateClient.TestServerConnection();
        }

        /// <summary>
        /// Return the next date to check for updates.
        /// </summary>
        /// <param name="option">Weekly or monthly</param>
        /// <returns>The next check date</returns>
        public DateTime? GetNextScheduledDate(SoftwareUpdateCheckMode option)
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("option = " + option.ToString());

            // Both modes count from local time now. Weekly adds 7 days. Monthly adds exactly 30
            // days, not a calendar month.
            DateTime date = DateTime.Now;

            switch (option)
            {
                case SoftwareUpdateCheckMode.Weekly:
                    {
                        date = date.Add(TimeSpan.FromDays(7));
                        break;
                    }
                case SoftwareUpdateCheckMode.Monthly:
                    {
                        date = date.Add(TimeSpan.FromDays(30));
                        break;
                    }
                default:
                    {
                        // Any other mode returns the current time unchanged. That time has already
                        // passed by the next tick, so checks then repeat about every 20 minutes.
                        break;
                    }
            }

            LogWriter.Debug("return = " + date.ToString());
            LogWriter.Trace("Exiting.");
            // The return type is nullable, but this method always returns a value.
            return date;
        }

        public async Task<UpdateResult> DownloadAndInstallLatestUpdate(CancellationToken cancellationToken = default)
        {
            try
            {
                if (AvailableUpdate != null)
                {
                    // Only an absolute HTTPS URL is accepted. Anything else is logged and ends in
                    // Failure.
                    if (!string.IsNullOrEmpty(AvailableUpdate.URLApplicationUpdate) && Uri.TryCreate(AvailableUpdate.URLApplicationUpdate, UriKind.Absolute, out Uri updateUri) && updateUri.Scheme == Uri.UriSchemeHttps)
                    {
                        LogWriter.Trace("Entering..");

                        try
                        {
                            var uri = AvailableUpdate.URLApplicationUpdate;
                            var tempDir = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Temp");
                            // The file name includes the version string, so each version downloads
                            // to its own file under LocalApplicationData\Temp.
                            var downloadPath = Path.Combine(tempDir, $"BP_Updater_v{AvailableUpdate.VersionString}_Installer.exe");

                            Directory.CreateDirectory(tempDir);

                            using (var wc = new WebClient())
                            using (cancellationToken.Register(wc.CancelAsync))
                            {
                                await wc.DownloadFileTaskAsync(uri, downloadPath);
                            }

                            var installCheckerProcessStartInfo = new ProcessStartInfo
                            {
                                FileName = downloadPath,
                                WorkingDirectory = tempDir,
                                UseShellExecute = true,
                                WindowStyle = ProcessWindowStyle.Normal,
                            };

                            using (Process installCheckerProcess = Process.Start(installCheckerProcessStartInfo))
                            {
                                try
                                {
                                    // WaitForInputIdle blocks, so it runs on the thread pool.
                                    // Refresh makes MainWindowHandle be read again from the live
                                    // process.
                                    await Task.Run(() => installCheckerProcess.WaitForInputIdle());
                                    installCheckerProcess.Refresh();
                                }
                                catch (InvalidOperationException)
                                {
                                    // Process has no message loop or has already exited
                                }

                                // Only when the installer has a main window is that window shown
                                // and brought to the foreground.
                                if (installCheckerProcess.MainWindowHandle != IntPtr.Zero)
                                {
                                    NativeWindowMethods.ShowWindow(installCheckerProcess.MainWindowHandle, 9);
                                    NativeWindowMethods.SetForegroundWindow(installCheckerProcess.MainWindowHandle);
                                }

                                // Waits for the installer to exit, on a pool thread so the caller
                                // is not blocked.
                                await Task.Run(() => installCheckerProcess.WaitForExit());

                                switch (installCheckerProcess.ExitCode)
                                {
                                    case 0:
                                    // Exit codes 0 and 3010 both count as Success.
                                    case 3010: // Restart required
                                        return UpdateResult.Success;

                                    // Exit code 1602 is mapped to Cancelled. Every other code maps
                                    // to Failure.
                                    case 1602:
                                        return UpdateResult.Cancelled;

                                    default:
                                        return UpdateResult.Failure;
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            return UpdateResult.Cancelled;
                        }
                        catch (Exception ex)
                        {
                            // After the error is logged, control falls through to the Failure
                            // return at the end.
                            LogWriter.Error(LogWriter.GetExceptionString(ex));
                        }
                        LogWriter.Trace("Exiting.");
                    }
                    else
                    {
                        LogWriter.Error("Invalid ApplicationUpdate URL [" + AvailableUpdate.URLApplicationUpdate + "]");
                    }
                }
                else
                {
                    LogWriter.Error("Unable to find available version for update.");
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error($"Caught exception during DownloadLatestUpdate(): {ex}");
            }
            // Every path that did not return earlier ends here as Failure.
            return UpdateResult.Failure;
        }

        /// <summary>
        /// Handle check timer tick.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            LogWriter.Trace("Entering..");

            // System.Timers raises Elapsed on a pool thread, so this Invoke blocks that thread
            // until the dispatcher has read the setting.
            string settings = System.Windows.Application.Current.Dispatcher.Invoke<string>(() => GlobalApplicationSettingsManager.Instance.Settings.SoftwareUpdateCheckMode);
            SoftwareUpdateCheckMode mode = ((SoftwareUpdateCheckMode)Enum.Parse(typeof(SoftwareUpdateCheckMode), settings));

            if (mode != SoftwareUpdateCheckMode.Disabled
                && mode != SoftwareUpdateCheckMode.Manual)
            {
                // The date is only set after a check gets a non-null reply. Until then, ticks do
                // nothing, so automatic checking depends on the initial check in Run or on a
                // manual check.
                if (SoftwareUpdateNextCheckDate.HasValue)
                {
                    LogWriter.Debug("NextSoftwareUpdateCheckDate = " + SoftwareUpdateNextCheckDate.ToString());

                    // Both sides are local times, so a check runs on the first tick after the
                    // scheduled moment.
                    if (SoftwareUpdateNextCheckDate.Value < DateTime.Now)
                    {
                        LogWriter.Debug("Call CheckForUpdates");
                        CheckForUpdates(false);
                    }
                }
            }
            else
            {
                LogWriter.Debug("SoftwareUpdateCheckOption <= 0, ignoring update check.");
            }

            LogWriter.Trace("Exiting.");
        }

        #region INotifyPropertyChanged Members

        /// <summary>
        /// PropertyChanged event to notify of changes to the instance of of this class.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Force property value change notifications.
        /// </summary>
        /// <param name="name">The name of the changed property</param>
        private void NotifyPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion INotifyPropertyChanged Members

        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize follows the standard dispose pattern.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                // The timer is stopped and then disposed, which halts the periodic ticks.
                if (_CheckTimer != null)
                    _CheckTimer.Stop();

                _CheckTimer?.Dispose();

                _Disposed = true;
            }
        }
    }
}
