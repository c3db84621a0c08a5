/*
 * STAND-IN for the remote statistics API that FenteTro.StatisticsService posts to (a server; not
 * in the repository). It listens on a loopback HTTP address, takes each POSTed JSON batch, keeps
 * it in Received and answers 200; anything else gets 405. Point the statistics service at it with
 * the ELLEVIO_STATISTICS_URL setting (see README).
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace StatisticsServer
{
    public sealed class StatisticsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        /// <summary>The address to post to, e.g. http://127.0.0.1:50123/SpeedTest/SpeedTestReport/.</summary>
        public string Url { get; }

        /// <summary>The bodies of the batches received, in order.</summary>
        public BlockingCollection<string> Received { get; } = new BlockingCollection<string>();

        public StatisticsServer(string path)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/{path.Trim('/')}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                if (context.Request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(context.Request.InputStream))
                        Received.Add(reader.ReadToEnd());
                    context.Response.StatusCode = 200;
                }
                else
                {
                    context.Response.StatusCode = 405;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
