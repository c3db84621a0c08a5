using RenriVel;
using ELLEVIOUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace FenteTro
{
    public abstract class StatisticsService<T> where T : IStatisticsItem
    {
        /// <summary>
        /// Default number of retries to send statistics if failed
        /// </summary>
        private const int RETRY_COUNT_DEFAULT = 1;

        /// <summary>
        /// URL to send statistics to
        /// </summary>
        private string statisticsUrl;

        /// <summary>
        /// Number of retries to send statistics if failed
        /// </summary>
        private int retryCount;

        public StatisticsService(string url, int retries = RETRY_COUNT_DEFAULT)
        {
            statisticsUrl = url;
            retryCount = retries;
        }

        /// <summary>
        /// Fire-and-forget wrapper around the list overload, which catches and logs its own
        /// exceptions.
        /// </summary>
        public async void SendStatistics(T stats)
        {
            await SendStatistics(new List<T>() { stats });
        }

        /// <summary>
        /// Posts all records in one JSON request. Failures are logged and never thrown to the
        /// caller.
        /// </summary>
        public async Task SendStatistics(IList<T> stats)
        {
            try
            {
                // Convert statistics to JSON
                var jsonStats = JsonHelper.SerializeObject(stats);

                // A new handler per call means each send gets its own retry count and connection
                // pool.
                using (HttpClient httpClient = new HttpClient(new RetryHandler(retryCount)))
                {
                    var response = await httpClient.PostAsync(statisticsUrl, new StringContent(jsonStats, Encoding.UTF8, "application/json"));

                    if (response.IsSuccessStatusCode)
                    {
                        LogWriter.Debug($"ExecuteSendStatistics: Successfully sent {stats.Count} {typeof(T)?.Name} statistics records");
                    }
                    else
                    {
                        LogWriter.Error($"ExecuteSendStatistics: Failed to send {stats.Count} {typeof(T)?.Name} statistics records - [{(int)response.StatusCode} - {response.ReasonPhrase}]");
                    }
                }
            }
            catch (Exception exception)
            {
                LogWriter.Error(exception.ToString());
            }
        }
    }

    public abstract class BatchStatisticsService<T> : StatisticsService<T> where T : IStatisticsItem
    {
        /// <summary>
        /// Default time to delay statistics external service request execution for from when the external service execute command occurs
        /// </summary>
        private static readonly TimeSpan DEFAULT_BATCH_SEND_DELAY = TimeSpan.FromMilliseconds(1000 * 30);

        /// <summary>
        /// Timer to delay statistics external service request execution
        /// </summary>
        private System.Timers.Timer sendStatisticsExecutionTimer;

        /// <summary>
        /// Application Update statistics record queue for sending over HTTP to statistics API
        /// </summary>
        private List<T> applicationUpdateStatisticsQueue;

        /// <summary>
        /// Lock object for queuing and sending Application Update statistics records
        /// </summary>
        private readonly object applicationUpdateStatisticsQueue_Lock = new object();

        /// <summary>
        /// Batch services always retry once, regardless of the base default.
        /// </summary>
        public BatchStatisticsService(string url, TimeSpan batchSendDelay)
            : base(url, 1)
        {
            applicationUpdateStatisticsQueue = new List<T>();

            // Create and configure execute timer
            sendStatisticsExecutionTimer = new System.Timers.Timer();
            // One-shot timer: each elapse sends a single batch and waits until the next queued
            // item starts it again.
            sendStatisticsExecutionTimer.AutoReset = false;
            sendStatisticsExecutionTimer.Enabled = false;
            sendStatisticsExecutionTimer.Interval = batchSendDelay.TotalMilliseconds;
            sendStatisticsExecutionTimer.Elapsed += ExecuteSendStatistics;
        }

        /// <summary>
        /// Uses a 30 second delay between the first queued item and the send.
        /// </summary>
        public BatchStatisticsService(string url) : this(url, DEFAULT_BATCH_SEND_DELAY)
        {
        }

        /// <summary>
        /// Execution of sending application update statistics action to external service
        /// </summary>
        private async void ExecuteSendStatistics(object sender, System.Timers.ElapsedEventArgs args)
        {
            LogWriter.Trace("ExecuteSendStatistics");

            // Get all statistics and clear the queue
            IList<T> stats;
            // Copying and clearing under one lock means an item queued during a send lands in the
            // next batch and is neither lost nor sent twice.
            lock (applicationUpdateStatisticsQueue_Lock)
            {
                stats = applicationUpdateStatisticsQueue.Copy();
                applicationUpdateStatisticsQueue.Clear();
            }

            LogWriter.Debug($"ExecuteSendStatistics: Found {stats.Count} pending Application Update statistics record items");

            // An empty batch is still posted, for example when the timer fires after another
            // elapse has already drained the queue.
            await SendStatistics(stats);
        }

        /// <summary>
        /// Queue statistics record object to be sent to external statistics API and start execution timer to launch the send.
        /// </summary>
        /// <param name="statsItem">Statistics record object</param>
        public void QueueStatistics(T statsItem)
        {
            // Add statistics record the pending send queue
            lock (applicationUpdateStatisticsQueue_Lock)
            {
                // Queue add is locked because the timer thread drains the list at the same time.
                applicationUpdateStatisticsQueue.Add(statsItem);
            }

            // Starting a timer that is already running does not delay the send, so the first
            // queued item fixes when the batch goes out.
            LogWriter.Trace($"SendApplicationUpdateStatistics: Application Update statistics record queued.");

            // Start execution timer, if not already running
            sendStatisticsExecutionTimer.Start();
        }
    }
}
