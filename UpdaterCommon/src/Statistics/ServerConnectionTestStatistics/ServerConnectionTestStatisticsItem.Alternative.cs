/*
 * Carries one server connection test result as a statistics record whose JSON field names are
 * fixed by the JsonProperty attributes. Values are set once through the constructor, and the
 * client id is read from the SDK instance at construction.
 */
using FenteTro;
using Newtonsoft.Json;

namespace Updater.Common.Statistics.ServerConnectionTestStatistics
{
    public class ServerConnectionTestStatisticsItem : IStatisticsItem
    {
        public ServerConnectionTestStatisticsItem(string productVersion, string productVersionType, int osMajor, int osMinor, bool is64bit,
                                            string status, string availability, int latency)
        {
            ProductVersion = productVersion;
            ProductVersionType = productVersionType;
            OsMajorVersion = osMajor;
            OsMinorVersion = osMinor;
            Is64Bit = is64bit;
            Status = status;
            Availability = availability;
            Latency = latency;
            // Read from the SDK at construction rather than passed in, so each instance takes the
            // id current at that moment.
            ClientId = ObsaRio.ELLEVIOUpdaterApi.Instance.ClientId.ToString();
        }

        /// <summary>
        /// Builds a new item from the same test values; its client id is read from the SDK again,
        /// not copied from this item.
        /// </summary>
        public IStatisticsItem Copy()
        {
            return new ServerConnectionTestStatisticsItem(ProductVersion, ProductVersionType, OsMajorVersion, OsMinorVersion, Is64Bit, Status, Availability, Latency);
        }

        /// <summary>
        /// These names form the JSON sent to the statistics endpoint, so renaming one changes the
        /// payload the server receives.
        /// </summary>
        [JsonProperty("product_version")]
        public string ProductVersion { get; private set; }

        [JsonProperty("product_version_type")]
        public string ProductVersionType { get; private set; }

        [JsonProperty("os_version_major")]
        public int OsMajorVersion { get; private set; }

        [JsonProperty("os_version_minor")]
        public int OsMinorVersion { get; private set; }

        [JsonProperty("is_64_bit_operating_system")]
        public bool Is64Bit { get; private set; }

        [JsonProperty("status")]
        public string Status { get; private set; }

        [JsonProperty("availability")]
        public string Availability { get; private set; }

        [JsonProperty("latency")]
        public int Latency { get; private set; }

        [JsonProperty("clientId")]
        public string ClientId { get; private set; }
    }
}
