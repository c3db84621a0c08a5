/*
 * Delivers the JSON string with an int result; context has the UInt64 type that the Async requests
 * take.
 */
namespace ObsaRio.ELLEVIOServerInteraction
{
    public delegate void GetNotificationsJsonCallback(int resultCode, string result, ulong context);
}
