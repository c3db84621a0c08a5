using System.Collections.Generic;
using System.Linq;
using DeviceSim;
using VelreRia;

namespace ObsaRio
{
    /// <summary>
    /// The USB view of the attached devices: their ids, paths, location and mode. The Windows USB
    /// layer is a device boundary; here the simulated headsets of stubs/DeviceSim answer in its
    /// place.
    /// </summary>
    public static class USBClass
    {
        public class DeviceProperties
        {
            public int VendorId { get; set; }
            public int ProductId { get; set; }
            public ModeType Mode { get; set; }
            public ModeType PreviousMode { get; set; }
            public string DeviceLocation { get; set; }
            public string DevicePath { get; set; }
            public string ContainerID { get; set; }
            public string ProductName { get; set; }
            public string DeviceVersion { get; set; }
            public string DeviceIdString { get; set; }
            public string DeviceClass { get; set; } = string.Empty;
        }

        internal static DeviceProperties FromHeadset(SimulatedHeadset headset)
        {
            return new DeviceProperties
            {
                VendorId = headset.VendorId,
                ProductId = headset.ProductId,
                Mode = headset.Mode == "HID" ? ModeType.HID_8670 : ModeType.DFU_8670,
                DeviceLocation = headset.InstanceId,
                DevicePath = headset.DevicePath,
                ContainerID = headset.ContainerId,
                ProductName = headset.Name,
                DeviceVersion = headset.FirmwareVersion,
                DeviceIdString = headset.InstanceId,
                DeviceClass = "HIDClass"
            };
        }

        /// <summary>
        /// Fills deviceList with the attached device at the given location; true when one is
        /// attached there. With the database, only a device of a catalogue model counts.
        /// </summary>
        public static bool GetUSBDevice(string deviceLocation, ref List<DeviceProperties> deviceList, bool getPath, DeviceModel deviceModel, bool databaseAvailable)
        {
            deviceList = SimulatedUsb.Devices.Where(h => h.InstanceId == deviceLocation)
                .Select(FromHeadset)
                .Where(p => !databaseAvailable || deviceModel == null || deviceModel.CoreConfigurations.Any(c => c.VendorId == p.VendorId && c.ProductId == p.ProductId))
                .ToList();
            return deviceList.Count > 0;
        }

        /// <summary>
        /// Fills deviceList with every attached device of a catalogue model (with the database) or
        /// every attached device (without it).
        /// </summary>
        public static void GetAllELLEVIODevices(ref List<DeviceProperties> deviceList, bool getPath, List<DeviceModel> deviceModelCatalog, bool databaseAvailable)
        {
            deviceList = SimulatedUsb.Devices.Select(FromHeadset)
                .Where(p => !databaseAvailable || deviceModelCatalog == null || deviceModelCatalog.Any(m => m.CoreConfigurations.Any(c => c.VendorId == p.VendorId && c.ProductId == p.ProductId)))
                .ToList();
        }
    }

    /// <summary>
    /// Looks up the USB properties of a device path, and the interfaces that share a container ID.
    /// </summary>
    public static class ELLEVIOUsbViewManager
    {
        public static USBClass.DeviceProperties GetDevice(string devicePath, List<DeviceModel> deviceModelCatalog = null, bool databaseAvailable = false)
        {
            var headset = SimulatedUsb.Find(devicePath);
            return headset == null ? null : USBClass.FromHeadset(headset);
        }

        public static List<USBClass.DeviceProperties> EnumerateDevicesByContainerID(string containerId)
        {
            return SimulatedUsb.Devices.Where(h => h.ContainerId == containerId).Select(USBClass.FromHeadset).ToList();
        }
    }
}
