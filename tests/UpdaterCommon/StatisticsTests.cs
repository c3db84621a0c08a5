/*
 * Starts a local statistics server, points the service at it through an environment variable,
 * posts one connection-test item, and checks the JSON body the server receives.
 */
using System;
using System.Collections.Generic;
using Updater.Common.Statistics.ServerConnectionTestStatistics;
using Xunit;

namespace Tests
{
    public class StatisticsTests
    {
        [Fact]
        public void AReportIsPostedAsJsonToTheStatisticsServer()
        {
            using (var server = new StatisticsServer.StatisticsServer("SpeedTest/SpeedTestReport"))
            {
                Environment.SetEnvironmentVariable("ELLEVIO_STATISTICS_URL", server.Url);
                var item = new ServerConnectionTestStatisticsItem("1.2.3", "Elbetec", 10, 0, true, "ok", "available", 42, "00-11-22-33-44-55", "");

                ServerConnectionTestStatisticsService.Instance.SendStatistics(new List<ServerConnectionTestStatisticsItem> { item }).Wait();

                // Waits up to 5000 ms for the posted body, whose field names are expected in snake
                // case, such as product_version.
                Assert.True(server.Received.TryTake(out string body, 5000));
                Assert.Contains("\"product_version\":\"1.2.3\"", body);
                Assert.Contains("\"latency\":42", body);
            }
        }
    }
}
