using static ObsaRio.USBClass;

namespace ObsaRio.ELLEVIOInterfaces
{
    /// <summary>
    /// Settable description of a connected device; DeviceID is the key used by the device service
    /// methods.
    /// </summary>
    public interface IDevice
    {
        int DeviceID { get; set; }
        string Name { get; set; }
        string FriendlyName { get; set; }
        string FWVersion { get; set; }
        DeviceProperties DeviceProperties { get; set; }
    }
}
