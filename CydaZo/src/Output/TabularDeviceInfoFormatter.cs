/*
 * Renders device information as a plain-text table with a header row and one row per device, each
 * column padded to its widest cell. Widths are computed over the header label and every device
 * value before any row is written, and columns are separated by three spaces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CydaZo.Output
{
    public class TabularDeviceInfoFormatter : IDeviceInfoFormatter
    {
        private const string Spacing = "   ";
        private static readonly string[] DeviceInfoHeader = new[]
        {
            "Name",
            "Serial Number",
            "Firmware Version",
            "Protocol ID"
        };

        public string Format(IEnumerable<DeviceInfo> devices)
        {
            // Materialize the enumerable before finding the maximum lengths - otherwise we'll iterate twice
            devices = devices.ToArray();

            // Example: the header "Name" is 4 wide, so devices named "Evolve" and "Go" make the
            // column 6 wide, and "Go" is padded to "Go" plus four spaces.
            int maxNameLength = MaxLength(devices, d => d.Name, DeviceInfoHeader[0]);
            int maxSerialNumberLength = MaxLength(devices, d => d.SerialNumber, DeviceInfoHeader[1]);
            int maxFirmwareVersionLength = MaxLength(devices, d => d.FirmwareVersion, DeviceInfoHeader[2]);
            // Protocol ids are measured in their rendered form, the same form the rows print.
            int maxProtocolIdLength = MaxLength(devices, d => FormatProtocolIds(d.FirmwareUpdateProtocolIds), DeviceInfoHeader[3]);

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(
                $"{DeviceInfoHeader[0].PadRight(maxNameLength)}{Spacing}" +
                $"{DeviceInfoHeader[1].PadRight(maxSerialNumberLength)}{Spacing}" +
                $"{DeviceInfoHeader[2].PadRight(maxFirmwareVersionLength)}{Spacing}" +
                $"{DeviceInfoHeader[3].PadRight(maxProtocolIdLength)}");

            foreach (var device in devices)
            {
                sb.AppendLine(
                    $"{device.Name.PadRight(maxNameLength)}{Spacing}" +
                    $"{device.SerialNumber.PadRight(maxSerialNumberLength)}{Spacing}" +
                    $"{device.FirmwareVersion.PadRight(maxFirmwareVersionLength)}{Spacing}" +
                    $"{FormatProtocolIds(device.FirmwareUpdateProtocolIds).PadRight(maxProtocolIdLength)}");
            }

            return sb.ToString();
        }

        private string FormatProtocolIds(IEnumerable<GNAudio.DeviceApis.FirmwareUpdate.FirmwareUpdateProtocolId> protocolIds)
        {
            // Ids are written as their numeric enum values joined by commas, for example "1,3"; an
            // empty list gives an empty cell.
            return string.Join(",", protocolIds.Select(p => (int)p));
        }

        private int MaxLength(IEnumerable<DeviceInfo> devices, Func<DeviceInfo, string> selector, string headerLabel)
        {
            // Starting from the header length keeps the column at least as wide as its label, even
            // when there are no devices.
            int maxLength = headerLabel.Length;

            foreach (var device in devices)
            {
                string property = selector.Invoke(device);
                maxLength = Math.Max(maxLength, property.Length);
                maxLength = Math.Max(maxLength, headerLabel.Length);
            }

            return maxLength;
        }
    }
}
