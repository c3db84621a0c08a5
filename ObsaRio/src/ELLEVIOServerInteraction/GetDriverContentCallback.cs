/*
 * Delivers the driver bytes with an int result; context has the UInt64 type that the Async
 * requests take.
 */
namespace ObsaRio.ELLEVIOServerInteraction
{
    public delegate void GetDriverContentCallback(int resultCode, byte[] driverContent, ulong context);
}
