/*
 * Holds the command-line options for a firmware update, which the parser fills from the Parameter,
 * Switch and ParameterGroup attributes. One object carries every setting and serves as each of the
 * configuration interfaces it implements. FwuManager reads the firmware file, protocol, transfer
 * and subtarget flags, the language and region values and the logging settings from it. Device
 * identification values are passed through from the grouped settings object.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using GNAudio.CommandLineParser.ParameterAttributes;
using GNAudio.DeviceApis.FirmwareUpdate.Facade;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.Constraints;
using GNAudio.DeviceApis.FirmwareUpdate.Facade.FirmwareUpdateInfo;
using CydaZo.Commands;
using CydaZo.Configuration;

namespace CydaZo
{
    public class FwuConfiguration : 
        ILogConfiguration, 
        IDeviceInfoConfiguration,
        IDeviceMatchConfiguration,
        IDeviceDiscoveryConfiguration,
        IFirmwareConstraintsConfiguration,
        IFirmwareConfiguration
    {
        [Parameter(new[] { "f", "firmware" }, Description = "Firmware filename")]
        [Required]
        public string FirmwareFile { get; set; }

        /// <summary>
        /// Parsed only so older command lines that still pass -d are accepted.
        /// </summary>
        [Switch(new[] { "d" }, Description = "[Deprecated] This switch has been deprected, downgrades are now allowed per default.")]
        public bool AllowDowngrade { get; set; }

        [Switch(new[] { "nosnupdate" }, Description = "Skip update of CSR serial number")]
        public bool SkipSerialNumberUpdate { get; set; }

        [Switch(new[] { "alltargets" }, Description = "Update all targets. Default is to skip subtargets that are already up to date")]
        public bool AllTargets { get; set; }
        
        /// <summary>
        /// Inverse of the alltargets switch: with no switch given, subtargets that are already up
        /// to date are skipped.
        /// </summary>
        public bool SkipSubtargets => !AllTargets;

        [Switch(new[] { "transferonly" }, Description = "Transfer data to device without triggering update")]
        public bool TransferOnly { get; set; }

        [Parameter(new[] { "protocol" }, Description = "Request specified firmware update protocol")]
        public string Protocol { get; set; }

        [Parameter(new[] { "c" }, Description = "Include the specified FwVersionConstraints.xml file")]
        public string FwVersionConstraintsXmlFilename { get; set; }

        [ParameterGroup(Description = "Device Identification")]
        public DeviceIdentificationSettings DeviceIdentificationSettings { get; set; }

        /// <summary>
        /// These three read through DeviceIdentificationSettings, so that group must be set before
        /// any of them is read.
        /// </summary>
        public string DeviceInstanceId => DeviceIdentificationSettings.DeviceInstanceId;
        
        public List<int> ProductIds => DeviceIdentificationSettings.ProductIds;
       
        public int[] DfuProductIds => DeviceIdentificationSettings.DfuProductIds;

        [ParameterGroup(Description = "Firmware Configuration")]
        public FirmwareConfiguration FirmwareConfiguration { get; set; }

        [ParameterGroup(Description = "Logging")]
        public LogSettings LogSettings { get; set; }

        [ParameterGroup(Description = "Device Discovery")]
        public DeviceDiscoveryConfiguration DeviceDiscovery { get; set; }

        [Parameter(new[] { "x" }, Description = "Include the specified DeviceInfo.xml file")]
        public string DeviceInfoXmlFilename { get; set; } = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty, "DeviceInfo.xml");
    }
}
