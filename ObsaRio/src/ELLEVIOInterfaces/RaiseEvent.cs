/*
 * Connect is 0 here but 1 in ReturnCode, so an int cast between the two enums shifts the meaning.
 */
namespace ObsaRio.ELLEVIOInterfaces
{
    public enum RaiseEvent : int
    {
        Connect = 0,

        Disconnect = 1,

        ForceDisconnect = 2
    }
}
