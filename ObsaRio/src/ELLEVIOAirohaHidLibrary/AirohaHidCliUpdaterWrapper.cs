/*
 * Runs an external command-line firmware updater for one device and turns its output into status
 * events. Update builds quoted arguments, starts the process with redirected output and waits up
 * to five minutes. It returns the process exit code, or a converted aborted or timeout code. While
 * the process runs, HandleAirohaCliProgressOutput reacts to cancellation by killing the process
 * and turns lines containing a percentage into progress events. CurrentDevice is set only during
 * Update, and the handler ignores output when it is null.
 */
using CommonUpdateState = Updater.Common.Enums.Sdk;
using RenriVel;
using ObsaRio.ELLEVIOEnums;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using static ObsaRio.ELLEVIOInterfaces.DFUBase;

namespace ObsaRio.ELLEVIOAirohaHidLibrary
{
    class AirohaHidCliUpdaterWrapper
    {
        /// <summary>
        /// Checked once before the process starts and again on each output line; no other path
        /// watches it while waiting.
        /// </summary>
        private CancellationToken AbortUpdateCt;
        private string FirmwareFilePath;
        private AirohaHidUpdatingDevice UpdatingDevice;
        /// <summary>
        /// Set at the start of Update and cleared in its finally block.
        /// </summary>
        private Device CurrentDevice = null;
        private Process proc;
        /// <summary>
        /// The updater executable and its log folder are resolved relative to the application's
        /// base directory.
        /// </summary>
        private static readonly string AirohaCliUpdaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"AirohaLibraries", @"CydaZo.exe");
        private static readonly string AirohaCliLoggingPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        public AirohaHidCliUpdaterWrapper(AirohaHidUpdatingDevice device, string firmwareFilePath, CancellationToken cancellationToken)
        {
            AbortUpdateCt = cancellationToken;
            FirmwareFilePath = firmwareFilePath;
            UpdatingDevice = device;
        }

        public event Action < Device, CommonUpdateState.State, ELLEVIOInterfaces.EventUpdateType, Int32 > StatusUpdate;

        /// <summary>
        /// Blocks the calling thread until the process exits, the timeout passes, or an output line
        /// triggers a kill after cancellation.
        /// </summary>
        public int Update(Device device)
        {
            CurrentDevice = device;
            Int32 timeoutMs = 300 * 1000; // 5 min

            try
            {
                string Timestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
                string DeviceString = CurrentDevice.Name;
                // Log name format is timestamp_devicename_targetversion_upgrade.log, with the
                // timestamp in local time to the minute.
                string title = Timestamp + "_" + DeviceString + "_" + UpdatingDevice.TargetVersion + "_upgrade.log";

                // -instanceid <instanceid> -f <firmwarePath> -alltargets [-l -logname <logname> -loglocation <location>]
                string AirohaProgrammerArgs = "-instanceid " + CurrentDevice.DeviceProperties.DeviceIdString + " " + "-f \"" + EscapeQuotedArgument(FirmwareFilePath) + "\"" + " " + "-alltargets" + " " + "-l " + "-logname \"" + EscapeQuotedArgument(title) + "\"" + " " + "-loglocation \"" + EscapeQuotedArgument(AirohaCliLoggingPath) + "\"";

                proc = new Process();
                proc.StartInfo = new ProcessStartInfo(AirohaCliUpdaterPath, AirohaProgrammerArgs);               
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.UseShellExecute = false;
                proc.OutputDataReceived += HandleAirohaCliProgressOutput;
                // A cancellation seen here returns before the process is started, with a null
                // device in the Aborting event.
                if (AbortUpdateCt.IsCancellationRequested) // ABORTED
                {
                    StatusUpdate?.Invoke(null, CommonUpdateState.State.Aborting, ELLEVIOInterfaces.EventUpdateType.ErrorType, 0);
                    LogWriter.Debug("Abort requested -> Start Abort Update");
                    return (Int32)DeviceServiceOperationResult.UpgradeAborted.ToSdkOperationResult();
                }
                else { proc.Start(); proc.BeginOutputReadLine(); if (proc.WaitForExit(timeoutMs)) proc.WaitForExit(); }                

                // True both for a normal exit and for one caused by the handler's kill, in which
                // case the exit code of the killed process is returned.
                if (proc.HasExited)
                {
                    return proc.ExitCode;
                }

                LogWriter.Error($"AirohaHidUpdate task has timed out - kill Airoha CLI executable.");
                // Reached only when WaitForExit timed out with the process still running.
                proc?.Kill();
                StatusUpdate?.Invoke(CurrentDevice, CommonUpdateState.State.Downloading, ELLEVIOInterfaces.EventUpdateType.ErrorType, 0);
                return DeviceServiceOperationResult.OperationTimeOut.ToSdkOperationResult();

            }
            finally
            {
                // Clearing CurrentDevice makes any output line still being delivered after return
                // be ignored by the handler.
                proc.OutputDataReceived -= HandleAirohaCliProgressOutput;
                CurrentDevice = null;
                proc?.Dispose();
            }
        }

        // Escapes a value placed inside double quotes on the command line
        private static string EscapeQuotedArgument(string value)
        {
            // Null or empty input yields an empty string, giving an empty quoted argument.
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Backslashes before a quote are doubled and the quote gets its own backslash, so x\"y
            // becomes x\\\"y and reads back as x\"y.
            string escaped = Regex.Replace(value, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"");
            // Trailing backslashes are doubled so they don't escape the closing quote added by
            // Update, e.g. C:\logs\ becomes C:\logs\\.
            return Regex.Replace(escaped, @"(\\+)$", m => m.Groups[1].Value + m.Groups[1].Value);
        }

        // Parses Airoha Cli progress output line for percentage, extracts int value and sends ProgressType event
        private void HandleAirohaCliProgressOutput(object sender, DataReceivedEventArgs e)
        {
            // Skips lines that arrive when no update is running.
            if (CurrentDevice == null)
                return;

            // After the kill the current line is still parsed, so a percentage on it can still
            // raise a progress event.
            if (AbortUpdateCt.IsCancellationRequested) // ABORTED
            {
                proc.OutputDataReceived -= HandleAirohaCliProgressOutput;
                StatusUpdate?.Invoke(null, CommonUpdateState.State.Aborting, ELLEVIOInterfaces.EventUpdateType.ErrorType, 0);
                LogWriter.Debug("Abort requested -> Start Abort Update");

                // Terminate CLI process if abort requested
                if (!proc.HasExited)
                    proc?.Kill();
            }

            // Data is null when the output stream closes; it is treated as an empty line with no
            // match.
            string output = e.Data ?? string.Empty;

            // Parse the output for the percentage value
            string percentagePattern = @"(\d+)%";
            // Takes the first run of digits directly before a percent sign, e.g. "Writing 45%
            // done" gives 45.
            Match match = Regex.Match(output, percentagePattern);

            // TryParse rejects digit runs too large for Int32, so such lines raise no event.
            if (match.Success && int.TryParse(match.Groups[1].Value, out var progressValue))
            {
                StatusUpdate?.Invoke(CurrentDevice, CommonUpdateState.State.Downloading, ELLEVIOInterfaces.EventUpdateType.ProgressType, progressValue);
            }
        }

    }
}
