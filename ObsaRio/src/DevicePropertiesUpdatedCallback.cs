/*
 * Declares a properties-updated handler signature that carries only an integer device ID.
 */
namespace ObsaRio
{
    public delegate void DevicePropertiesUpdatedCallback(int deviceID);
}
