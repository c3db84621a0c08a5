/*
 * Posts connection test statistics to a fixed reporting URL through the shared web proxy service.
 * A single instance is created lazily and reached through Instance.
 */
using FenteTro;
using System.Collections.Generic;
using Updater.Common.ServerInteraction;
using Updater.Common.ServerInteraction.WebProxy;
using ELLEVIOUtils;

namespace Updater.Common.Statistics.ServerConnectionTestStatistics
{
    public class ServerConnectionTestStatisticsService
    {
        private static ServerConnectionTestStatisticsService _Instance;
        private static readonly string API_URL = "https://speedtest.updates.example/SpeedTest/SpeedTestReport";
        private static readonly object _SyncLock = new object();

        private ServerConnectionTestStatisticsService()
        {

        }

        public static ServerConnectionTestStatisticsService Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner one stops two threads that both saw null from creating two
                // instances.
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

        public void SendStatistics(ServerConnectionTestStatisticsItem stats)
        {
            // The payload is a JSON array even for one record, so the single item is wrapped in a
            // list.
            var serialized = JsonHelper.SerializeObject(new List<ServerConnectionTestStatisticsItem>() { stats });
            WebProxyService.Instance.ProxyRequest(API_URL, "POST", serialized);
        }

    }
}
