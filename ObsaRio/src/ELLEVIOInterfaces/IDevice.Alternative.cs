/*
 * Device identity contract; every property, including DeviceProperties from USBClass, has a public
 * setter.
 */
namespace ObsaRio.ELLEVIOInterfaces
{
    public interface IDevice
    {
        int DeviceID { get; set; }

        string Name { get; set; }

        string FriendlyName { get; set; }

        string FWVersion { get; set; }

        USBClass.DeviceProperties DeviceProperties { get; set; }
    }
}
