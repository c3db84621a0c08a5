using System;
using System.Collections.Generic;
using System.IO;
using GNAudio.CommandLineParser.ParameterAttributes;
using GNAudio.DeviceApis.FwBuildVectorReader;

namespace CydaZo.Configuration
{
    /// <summary>
    /// Which attached device to update. Without any of these options every supported device
    /// matches.
    /// </summary>
    public class DeviceIdentificationSettings
    {
        [Parameter(new[] { "instanceid" }, Description = "Device instance id")]
        public string DeviceInstanceId { get; set; }

        [Parameter(new[] { "pid" }, Description = "Product ids, comma separated")]
        public List<int> ProductIds { get; set; } = new List<int>();

        [Parameter(new[] { "dfupid" }, Description = "Product ids in firmware update mode, comma separated")]
        public int[] DfuProductIds { get; set; } = new int[0];

        [Parameter(new[] { "sn" }, Description = "Device serial number")]
        public string SerialNumber { get; set; }
    }

    public class LogSettings
    {
        public static readonly string DefaultLogLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CydaZo", "logs");
        public const string DefaultLogName = "CydaZo.log";

        [Switch(new[] { "l" }, Description = "Write a log file")]
        public bool CreateLogFile { get; set; }

        [Parameter(new[] { "logname" }, Description = "Log file name")]
        public string LogFilename { get; set; }

        [Parameter(new[] { "loglocation" }, Description = "Log file folder")]
        public string LogLocation { get; set; }

        /// <summary>True when no log folder is given: logs go to the default folder and are archived.</summary>
        public bool DefaultLocation => string.IsNullOrEmpty(LogLocation);
    }

    /// <summary>
    /// Language pack and tune options; zero or less leaves the updater's own choice.
    /// </summary>
    public class FirmwareConfiguration
    {
        [Parameter(new[] { "region" }, Description = "Language pack region")]
        public int Region { get; set; }

        [Parameter(new[] { "language" }, Description = "Language code")]
        public int LanguageCode { get; set; }

        [Parameter(new[] { "tuneregion" }, Description = "Tune pack region")]
        public int TuneRegion { get; set; }

        public BuildVectorConfiguration ToBuildVectorConfiguration() => new BuildVectorConfiguration(Region, LanguageCode, TuneRegion);
    }

    /// <summary>
    /// Options of the device discovery; no option is read yet.
    /// </summary>
    public class DeviceDiscoveryConfiguration
    {
    }

    public interface ILogConfiguration
    {
        LogSettings LogSettings { get; }
    }

    public interface IDeviceMatchConfiguration
    {
        string DeviceInstanceId { get; }
        List<int> ProductIds { get; }
        int[] DfuProductIds { get; }
    }

    public interface IDeviceDiscoveryConfiguration
    {
        DeviceDiscoveryConfiguration DeviceDiscovery { get; }
    }

    public interface IFirmwareConfiguration
    {
        string FirmwareFile { get; }
        FirmwareConfiguration FirmwareConfiguration { get; }
    }
}
