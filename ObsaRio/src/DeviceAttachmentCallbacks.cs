/*
 * Declares attach and detach handler signatures, each taking the device as a string.
 */
namespace ObsaRio
{
    public delegate void AttachedDeviceCallback(string device);

    public delegate void DetachedDeviceCallback(string device);
}
