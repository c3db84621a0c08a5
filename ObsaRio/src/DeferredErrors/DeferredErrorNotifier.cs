namespace ObsaRio.DeferredErrors
{
    /// <summary>
    /// Hands error codes that come up after the failing call has returned to every subscribed
    /// client handler.
    /// </summary>
    public static class DeferredErrorNotifier
    {
        public static event DeferredErrorHandler DeferredError;

        public static void SubscribeErrorHandler(DeferredErrorHandler handler) => DeferredError += handler;

        public static void ClearSubscriptions() => DeferredError = null;

        public static void PublishErrorMessage(int errorCode)
        {
            RenriVel.LogWriter.Debug($"Deferred error {errorCode}");
            DeferredError?.Invoke(errorCode);
        }
    }
}
