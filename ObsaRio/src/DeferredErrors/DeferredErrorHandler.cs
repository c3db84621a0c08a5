/*
 * Declares a handler signature that receives one integer error code.
 */
namespace ObsaRio.DeferredErrors
{
    public delegate void DeferredErrorHandler(int errorCode);
}
