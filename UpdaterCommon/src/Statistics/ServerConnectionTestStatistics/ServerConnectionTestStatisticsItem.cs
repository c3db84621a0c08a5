/*
 * Immutable record of one server connection test result, submitted through the statistics service.
 * Private setters mean only the constructor assigns values, and Copy builds a fresh instance from
 * them. Newtonsoft.Json writes each property under the snake_case name in its JsonProperty
 * attribute, such as product_version and is_64_bit_operating_system.
 */
using FenteTro;
using Newtonsoft.Json;

namespace Updater.Common.Statistics.ServerConnectionTestStatistics
{
    public class ServerConnectionTestStatisticsItem : IStatisticsItem
    {
        /// <summary>
        /// Parameters map positionally onto properties. Several strings sit side by side, so
        /// swapping two arguments, such as status and availability, would still compile but store
        /// them under the wrong fields.
        /// </summary>
        public ServerConnectionTestStatisticsItem(string productVersion,
                                                    string productVersionType,
                                                    int osMajor,
                                                    int osMinor,
                                                    bool is64bit,
                                                    string status,
                                                    string availability,
                                                    int latency,
                                                    string macAddress,
                                                    string clientIpAddress)
        {
            ProductVersion = productVersion;
            ProductVersionType = productVersionType;
            OsMajorVersion = osMajor;
            OsMinorVersion = osMinor;
            Is64Bit = is64bit;
            Status = status;
            Availability = availability;
            Latency = latency;
            MacAddress = macAddress;
            ClientIpAddress = clientIpAddress;
        }

        /// <summary>
        /// Returns a new instance carrying the same values; the strings are shared references,
        /// which are immutable.
        /// </summary>
        public IStatisticsItem Copy()
        {
            return new ServerConnectionTestStatisticsItem(ProductVersion,
                                                        ProductVersionType,
                                                        OsMajorVersion,
                                                        OsMinorVersion,
                                                        Is64Bit,
                                                        Status,
                                                        Availability,
                                                        Latency,
                                                        MacAddress,
                                                        ClientIpAddress);
        }

        /// <summary>
        /// The JSON name comes from this attribute, not the property name, so renaming the property
        /// leaves the serialized output unchanged.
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

        /// <summary>
        /// Holds milliseconds, as computed by ServerConnectionChecker before the value is narrowed
        /// to int.
        /// </summary>
        [JsonProperty("latency")]
        public int Latency { get; private set; }

        [JsonProperty("mac_address")]
        public string MacAddress { get; private set; }

        /// <summary>
        /// Set to an empty string by ServerConnectionChecker when it builds the item.
        /// </summary>
        [JsonProperty("client_ip_address")]
        public string ClientIpAddress { get; private set; }
    }
}
