/*
 * Runs one firmware update or firmware transfer and turns the updater's progress events into a
 * single awaited result. RunAsync subscribes to the updater's ProgressChanged event and arms a
 * timeout sized by the updater. It then starts the work and waits on a shared completion source.
 * The event handler forwards intermediate progress to the monitor and, once the updater reports
 * that the update ended, resolves that source with an Ok or an error result. The timeout cancels
 * the same source, which RunAsync turns into FirmwareUpdateFailedException. RunAsync never removes
 * its handler, so Dispose is what detaches it from the updater.
 */
using GNAudio.DeviceApis.FirmwareUpdate;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;


namespace CydaZo.FirmwareUpdate
{
    internal sealed class FirmwareUpdateProcess : IDisposable
    {
        private readonly ILogger logger;
        private readonly IFirmwareUpdater firmwareUpdater;
        private readonly IProgressMonitor progressMonitor;

        /// <summary>
        /// Resolved by whichever comes first: the end-of-update event through TrySetResult, or the
        /// timeout through TrySetCanceled. The Try forms make the later one a no-op. The source is
        /// never reset, so the outcome of the first run stays on it.
        /// </summary>
        private readonly TaskCompletionSource<FirmwareUpdateResult> completionSource = new();

        public FirmwareUpdateProcess(ILogger logger,
                                     IFirmwareUpdater firmwareUpdater,
                                     IProgressMonitor progressMonitor)
        {
            this.logger = logger;
            this.firmwareUpdater = firmwareUpdater;
            this.progressMonitor = progressMonitor;
        }

        public async Task<FirmwareUpdateResult> RunAsync(bool transferOnly)
        {
            // Subscribing before the update starts means no end-of-update event can be missed; the
            // handler stays attached until Dispose.
            firmwareUpdater.ProgressChanged += this.ProgressChanged;

            var timeout = firmwareUpdater.GetMaxUpdateTimeout();
            // The timer starts here, so the timeout window also covers the time spent starting the
            // update, not only the wait for completion.
            var timeoutSource = new CancellationTokenSource(timeout);
            
            try
            {
                // Cancelling the source makes the await below throw TaskCanceledException, which
                // is then mapped to a timeout failure.
                timeoutSource.Token.Register(() => completionSource.TrySetCanceled());

                // Reports 0% in the Copying state before any updater event arrives.
                progressMonitor.ProgressChanged(0, ProgressState.Copying);

                logger.LogDebug("Firmware update started");
                logger.LogDebug($"Maximum update timeout: {timeout}");

                if (transferOnly)
                {
                    if (firmwareUpdater is IFirmwareTransferer transferer)
                    {
                        // Start the actual FW update process
                        // A event will trigger once the transfer is complete - this will
                        // then mark the completion source as successful.
                        await transferer.TransferFirmwareAsync();
                    }
                    else
                    {
                        // A transfer-only request on an updater without transfer support counts as
                        // success without touching the device. The monitor jumps straight to 100%
                        // Complete, and the completion source is left unresolved.
                        return TransferNotSupportedButReturnOk();
                    }
                }
                else
                {
                    // Start the FW update process
                    await firmwareUpdater.StartUpdateAsync();
                }

                try
                {
                    // Run until some event occurs that triggers the completion source
                    // Either: The update succeeds or an error with the FW update occurs.
                    logger.LogDebug("Waiting for firmware update to complete");
                    // Completes with the result built in ProgressChanged; an error result is
                    // returned here, not thrown.
                    return await completionSource.Task;
                }
                catch (TaskCanceledException)
                {
                    // Timeout will cause a cancelation
                    throw new FirmwareUpdateFailedException("FW update timeout");
                }
            }
            finally
            {
                // Disposing the source stops the timer, so a late timeout can no longer cancel the
                // completion source.
                timeoutSource.Dispose();
            }
        }

        private FirmwareUpdateResult TransferNotSupportedButReturnOk()
        {
            logger.LogDebug("Return success immediately, as this firmware updater does not support transfer only");

            progressMonitor.ProgressChanged(100, ProgressState.Complete);

            return FirmwareUpdateResult.Ok();
        }

        /// <summary>
        /// Handles every updater progress event. While updateEnded is false it only forwards
        /// progress. The first ended event resolves the completion source: a Completed status gives
        /// Ok, and any other status gives a Failed result carrying that status and message.
        /// Example: (40, _, false, "x") shows 40% Updating, and (100, Completed, true, null)
        /// finishes with Ok.
        /// </summary>
        private void ProgressChanged(int percentCompleted,
                                     FirmwareUpdateProgressStatus status,
                                     bool updateEnded,
                                     string? message)
        {
            if (updateEnded is false)
            {
                UpdateProgress(percentCompleted, message);
                return;
            }

            var result = status == FirmwareUpdateProgressStatus.Completed
                ? OnFirmwareUpdateCompleted(percentCompleted)
                : OnFirmwareUpdateError(status, message);

            completionSource.TrySetResult(result);
        }

        private FirmwareUpdateResult OnFirmwareUpdateCompleted(int percentCompleted)
        {
            // Uses the percentage the updater reported, whereas the error path always forces 100.
            progressMonitor.ProgressChanged(percentCompleted, ProgressState.Complete);
            logger.LogDebug("Firmware update successfully completed");
            return FirmwareUpdateResult.Ok();
        }

        private FirmwareUpdateResult OnFirmwareUpdateError(FirmwareUpdateProgressStatus status, string? message)
        {
            // A failure always shows as 100% in the Failed state, whatever percentage the updater
            // reported.
            progressMonitor.ProgressChanged(100, ProgressState.Failed);

            string errorMessage = $"Firmware update failed with error: {message}";
            logger.LogDebug(errorMessage);

            // Log the error message to the stderr console stream to indicate failure
            Console.Error.WriteLine(errorMessage);

            return FirmwareUpdateResult.Failed(status, message);
        }

        private void UpdateProgress(int percentCompleted, string? message)
        {
            progressMonitor.ProgressChanged(percentCompleted, ProgressState.Updating);

            logger.LogDebug($"{percentCompleted}% completed ({message})");
        }

        public void Dispose()
        {
            // Detaches the handler attached in RunAsync; after this, updater events no longer
            // reach the monitor or the completion source.
            firmwareUpdater.ProgressChanged -= this.ProgressChanged;
        }
    }
}
