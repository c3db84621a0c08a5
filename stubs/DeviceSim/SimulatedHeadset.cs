/*
 * STAND-IN for one USB/HID headset (a device; not in the repository). Plain state that the
 * callers read and set, plus a firmware write.
 *
 * API: VendorId, ProductId, Usage (default 1), UsagePage (default 0xFF00), InstanceId, DevicePath,
 *   ContainerId, Name, FirmwareVersion, Mode ("HID", "DFU", or "BOOT" = external flash loader),
 *   BatteryLevel, MacAddress, Registers (HID configuration registers), PsKeys, FirmwareImage (last image written), ExternalFlash (last external flash image), Configuration
 *   (name/value store; GetConfiguration(name) gives null for an unknown name, SetConfiguration(name,
 *   value) stores), LastError, WriteFirmware(byte[] or file path, progress callback).
 *
 * WriteFirmware rule: an image that is null, empty, or a file that cannot be read fails (returns
 *   false, LastError says why, no progress, version unchanged). Otherwise progress 0..100 is
 *   reported in steps of 10 and the new FirmwareVersion is the run of digits and dots that follows
 *   the first ASCII marker "VERSION=" in the image; an image without the marker leaves the version
 *   unchanged. The headset then is in Mode "HID".
 *
 * FirmwareVersion, FirmwareImage, ExternalFlash, Configuration, PsKeys and Registers are what the
 * headset keeps: WriteFirmware and SetConfiguration store them in the state file (SimulatedUsb.Save),
 * other writers call SimulatedUsb.Save themselves. Setting a property alone stores nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DeviceSim
{
    public class SimulatedHeadset
    {
        public const string VersionMarker = "VERSION=";

        public int VendorId { get; set; }
        public int ProductId { get; set; }
        public int Usage { get; set; } = 1;
        public int UsagePage { get; set; } = 0xFF00;
        public string InstanceId { get; set; }
        public string DevicePath { get; set; }
        public string ContainerId { get; set; }
        public string Name { get; set; }
        public string FirmwareVersion { get; set; }
        public string Mode { get; set; } = "HID";
        public int BatteryLevel { get; set; }
        /// <summary>A busy headset (in a call, streaming) refuses a firmware update.</summary>
        public bool Busy { get; set; }
        public byte[] FirmwareImage { get; set; }
        public byte[] ExternalFlash { get; set; }
        public string LastError { get; private set; }
        public Dictionary<string, string> Configuration { get; } = new Dictionary<string, string>();
        public string MacAddress { get; set; }
        /// <summary>HID configuration registers, read and written by register number.</summary>
        public byte[] Registers { get; } = new byte[256];
        /// <summary>PS keys of the chip, by key number.</summary>
        public Dictionary<int, ushort[]> PsKeys { get; } = new Dictionary<int, ushort[]>();

        public string GetConfiguration(string name)
        {
            lock (Configuration)
            {
                string value;
                return Configuration.TryGetValue(name, out value) ? value : null;
            }
        }

        public void SetConfiguration(string name, string value)
        {
            lock (Configuration)
            {
                Configuration[name] = value;
            }
            SimulatedUsb.Save(this);
        }

        public bool WriteFirmware(string imagePath, Action<int> progress)
        {
            byte[] image;
            try
            {
                image = File.ReadAllBytes(imagePath);
            }
            catch (Exception ex)
            {
                LastError = "Cannot read firmware image '" + imagePath + "': " + ex.Message;
                return false;
            }
            return WriteFirmware(image, progress);
        }

        public bool WriteFirmware(byte[] image, Action<int> progress)
        {
            if (image == null || image.Length == 0)
            {
                LastError = "Firmware image is empty.";
                return false;
            }
            for (int percent = 0; percent <= 100; percent += 10)
            {
                progress?.Invoke(percent);
            }
            string version = VersionOf(image);
            if (version != null)
            {
                FirmwareVersion = version;
            }
            FirmwareImage = image;
            Mode = "HID";
            LastError = null;
            SimulatedUsb.Save(this);
            return true;
        }

        /// <summary>The digits and dots after the first "VERSION=" marker, or null.</summary>
        public static string VersionOf(byte[] image)
        {
            string text = Encoding.ASCII.GetString(image);
            int at = text.IndexOf(VersionMarker, StringComparison.Ordinal);
            if (at < 0) return null;
            int start = at + VersionMarker.Length, end = start;
            while (end < text.Length && (char.IsDigit(text[end]) || text[end] == '.')) end++;
            return end > start ? text.Substring(start, end - start) : null;
        }
    }
}
