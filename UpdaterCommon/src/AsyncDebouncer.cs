using System;
using System.Threading;
using System.Threading.Tasks;
namespace Updater.Common
{
    /// <summary>
    /// A utility class to debounce an asynchronous action.
    /// Ensures the action is triggered only after a specified delay without new calls.
    /// </summary>
    public class AsyncDebouncer
    {
        private CancellationTokenSource _cts;

        /// <summary>
        /// Debounces the asynchronous action by delaying execution by the specified time.
        /// If invoked again within the delay, resets the timer and cancels the previous execution.
        /// </summary>
        /// <param name="delay">The debounce delay.</param>
        /// <param name="action">The asynchronous action to debounce.</param>
        public void Debounce(TimeSpan delay, Func<Task> action)
        {
            // Cancel the previous operation if it exists
            _cts?.Cancel();
            // Every call gets a new source, so only the newest call can still run its action. The
            // old source is replaced without being disposed.
            _cts = new CancellationTokenSource();

            var token = _cts.Token;

            // Fire and forget. Exceptions thrown by the action itself are not observed, and the
            // action runs on a thread-pool thread rather than the UI thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    // Wait for the debounce delay
                    await Task.Delay(delay, token);

                    // Check if the task was canceled during the wait
                    if (!token.IsCancellationRequested)
                        await action();
                }
                catch (TaskCanceledException)
                {
                    // Task was canceled, no action needed
                }
            }, token);
        }
    }

}
