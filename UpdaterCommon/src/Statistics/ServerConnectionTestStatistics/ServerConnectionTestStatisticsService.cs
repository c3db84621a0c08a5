using FenteTro;

namespace Updater.Common.Statistics.ServerConnectionTestStatistics
{
    /// <summary>
    /// Lazily created singleton posting to API_URL.
    /// </summary>
    public class ServerConnectionTestStatisticsService : StatisticsService<ServerConnectionTestStatisticsItem>
    {
        /// <summary>
        /// The ELLEVIO_STATISTICS_URL setting, when present, points the reports at another server.
        /// </summary>
        private static readonly string API_URL = System.Environment.GetEnvironmentVariable("ELLEVIO_STATISTICS_URL") ?? "https://updates.example/SpeedTest/SpeedTestReport";

        #region[Private-properties]

        private static ServerConnectionTestStatisticsService _Instance;
        private static readonly object _SyncLock = new object();

        #endregion

        /// <summary>
        /// The second base argument, 1, is passed on unchanged to StatisticsService.
        /// </summary>
        private ServerConnectionTestStatisticsService():base(API_URL, 1)
        {
        }

        public static ServerConnectionTestStatisticsService Instance
        {
            get
            {
                // Double-checked locking makes only one instance get built when several threads
                // ask at once.
                if (_Instance == null)
                {
                    lock (_SyncLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new ServerConnectionTestStatisticsService();
                        }
                    }
                }
                return _Instance;
            }
        }
    }
}
