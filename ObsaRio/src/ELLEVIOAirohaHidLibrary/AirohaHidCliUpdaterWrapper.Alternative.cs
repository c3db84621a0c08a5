/*
 * Runs an external command-line updater as a child process to flash one firmware file onto a
 * device, and turns its console output into progress events. Update stores the device, builds the
 * command line, checks for cancellation, then starts the process with redirected output and waits
 * for it to end. HandleAirohaCliProgressOutput runs for each output line, raises StatusUpdate with
 * any percentage it finds, and kills the process once cancellation is requested. Both methods
 * share CurrentDevice and proc, and the handler ignores output once Update has cleared
 * CurrentDevice.
 */
#region using

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ELLEVIOEnums;
using ObsaRio.ELLEVIOInterfaces;
using RenriVel;
using System.Text.RegularExpressions;
using ObsaRio.ELLEVIOEnums;

#endregion

namespace ObsaRio.ELLEVIOAirohaHidLibrary
{
    internal class AirohaHidCliUpdaterWrapper
    {
        private static readonly string AirohaCliUpdaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AirohaLibraries", "CydaZo.exe");
        /// <summary>
        /// Passed to the updater as -loglocation; the file name within it is built for each run in
        /// Update.
        /// </summary>
        private static readonly string AirohaCliLoggingPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs");
        private readonly CancellationToken AbortUpdateCt;
        private readonly string FirmwareFilePath;
        private readonly AirohaHidUpdatingDevice UpdatingDevice;

        private Device CurrentDevice;

        private Process proc;

        public AirohaHidCliUpdaterWrapper(AirohaHidUpdatingDevice device, string firmwareFilePath, CancellationToken cancellationToken)
        {
            AbortUpdateCt = cancellationToken;
            FirmwareFilePath = firmwareFilePath;
            UpdatingDevice = device;
        }

        /// <summary>
        /// Arguments are the device, the state, the event type and a percentage; abort events pass
        /// a null device and 0.
        /// </summary>
        public event Action<Device, CommonUpdateState.State, EventUpdateType, int> StatusUpdate;

        public int Update(Device device)
        {
            CurrentDevice = device;
            try
            {
                // The timestamp has minute precision, so two runs for the same device name and
                // target version within one minute get the same log name.
                var firmwareCreationTimestamp = DateTime.Now.ToString("yyyyMMdd_HHmm");
                var deviceName = CurrentDevice.Name;
                var airohaUpdateLog = firmwareCreationTimestamp + "_" + deviceName + "_" + UpdatingDevice.TargetVersion + "_upgrade.log";

                // EscapeArgument removes double quotes so a value cannot close its quoted argument
                // early; the instance id is not wrapped in quotes.
                var arguments = "-instanceid " + EscapeArgument(CurrentDevice.DeviceProperties.DeviceIdString) + " -f \"" + EscapeArgument(FirmwareFilePath)
                                + "\" -alltargets -l -logname \"" + EscapeArgument(airohaUpdateLog)
                                + "\" -loglocation \"" + AirohaCliLoggingPath + "\"";
                    proc = new Process
                    {
                        StartInfo = new ProcessStartInfo(AirohaCliUpdaterPath, arguments)
                        {
                            CreateNoWindow = true,
                            RedirectStandardOutput = true,
                            UseShellExecute = false
                        }
                    };

                    proc.OutputDataReceived += HandleAirohaCliProgressOutput;

                    // Checked before Start, so an abort returns without launching the updater,
                    // while finally still detaches the handler and disposes the process.
                    if (AbortUpdateCt.IsCancellationRequested)
                    {
                        StatusUpdate?.Invoke(null, CommonUpdateState.State.Aborting, EventUpdateType.ErrorType, 0);
                        LogWriter.Debug("Abort requested -> Start Abort Update");
                        return SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.UpgradeAborted);
                    }

                    // 5 min timeout
                    const int AirohaCliMaxOperationTimeMs = 300000;
                    proc.Start();
                    proc.BeginOutputReadLine();
                    // After a timed wait succeeds, the call without a timeout also waits for the
                    // redirected output to be read to its end, so the last progress lines are
                    // handled before returning.
                    if (proc.WaitForExit(AirohaCliMaxOperationTimeMs)) proc.WaitForExit();
                    if (proc.HasExited)
                    {
                        // The updater's exit code is returned as is, without conversion.
                        return proc.ExitCode;
                    }

                    LogWriter.Error("AirohaHidUpdate task has timed out - kill Airoha CLI executable.");
                    proc?.Kill();
                    StatusUpdate?.Invoke(CurrentDevice, CommonUpdateState.State.Downloading, EventUpdateType.ErrorType, 0);
                    return SdkOperationResultConverter.ToSdkOperationResult(DeviceServiceOperationResult.OperationTimeOut);
           }
           finally
            {
                // Clearing CurrentDevice makes any late output callback return at its null check
                // instead of raising events.
                proc.OutputDataReceived -= HandleAirohaCliProgressOutput;
                CurrentDevice = null;
                proc?.Dispose();
            }
        }

        private static string EscapeArgument(string value)
        {
            // A null value stays null.
            return value?.Replace("\"", string.Empty);
        }

        private void HandleAirohaCliProgressOutput(object sender, DataReceivedEventArgs e)
        {
            if (CurrentDevice == null)
            {
                return;
            }

            // After the kill, the current line is still parsed, so one more progress event can
            // follow the abort event.
            if (AbortUpdateCt.IsCancellationRequested)
            {
                proc.OutputDataReceived -= HandleAirohaCliProgressOutput;
                StatusUpdate?.Invoke(null, CommonUpdateState.State.Aborting, EventUpdateType.ErrorType, 0);
                LogWriter.Debug("Abort requested -> Start Abort Update");
                if (!proc.HasExited)
                {
                    proc?.Kill();
                }
            }

            var output = e.Data ?? string.Empty;
            const string ProgressPattern = @"(\d+)%";
            // Only the first match counts: a line such as "Writing 42%" gives 42, and lines
            // without digits before a percent sign raise no event.
            var progressMatch = Regex.Match(output, ProgressPattern);

            if (progressMatch.Success && int.TryParse(progressMatch.Groups[1].Value, out var progressValue))
            {
                StatusUpdate?.Invoke(CurrentDevice, CommonUpdateState.State.Downloading, EventUpdateType.ProgressType, progressValue);
            }
        }
    }
}
