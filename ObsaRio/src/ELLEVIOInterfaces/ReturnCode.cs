/*
 * None takes zero, which puts Connect through ForceDisconnect one above their RaiseEvent values.
 */
namespace ObsaRio.ELLEVIOInterfaces
{
    public enum ReturnCode : int
    {
        None = 0,

        Connect = 1,

        Reboot = 2,

        Disconnect = 3,

        ForceDisconnect = 4
    }
}
