/*
 * Wraps an HttpClientHandler so each request is attempted up to retryCount + 1 times, waiting one
 * minute between attempts. A success status returns at once. An exception is logged and turned
 * into a 503 response, so the loop treats it like any failed status.
 */
using RenriVel;
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace FenteTro
{
    public class RetryHandler : DelegatingHandler
    {
        private int retryCount;
        private readonly TimeSpan retryDelay = TimeSpan.FromMilliseconds(1000 * 60);

        /// <summary>
        /// A negative count skips the loop entirely and returns null.
        /// </summary>
        public RetryHandler(int retryCount = 0) : base(new HttpClientHandler())
        {
            this.retryCount = retryCount;
        }

        protected override async Task<HttpResponseMessage> SendAsync (HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = null;

            // With retryCount 1, i runs over 0 and 1: two attempts, logged as try 1 of 2 and try 2
            // of 2.
            for (int i = 0; i <= retryCount; i++)
            {
                try
                {
                    response = await base.SendAsync(request, cancellationToken);
                    if (response.IsSuccessStatusCode)
                    {
                        return response;
                    }
                }
                catch (Exception exc)                
                {
                    LogWriter.Error(LogWriter.GetExceptionString(exc));
                    response = new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                }

                LogWriter.Error($"SendAsync: Failed to send statistics data to external API - try {i+1} of {retryCount+1} - [{(int)response.StatusCode} - {response.ReasonPhrase}]");

                // Only non-final failures are disposed and delayed; the last response is kept for
                // the caller.
                if (i < retryCount)
                {
                    response.Dispose();
                    await Task.Delay(retryDelay, cancellationToken);
                }
            }

            return response;
        }
    }
}
