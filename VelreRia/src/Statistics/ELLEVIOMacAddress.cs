using System.Runtime.Serialization;

namespace VelreRia.Statistics
{
    /// <summary>
    /// Keyed by the address string; the count records how many updates used it.
    /// </summary>
    public class ELLEVIOMacAddress
    {
        /// <summary>
        /// ELLEVIOMacAddress Id
        /// </summary>
        [DataMember]
        public string ELLEVIOMacAddressId { get; set; }

        /// <summary>
        /// Mac Address Used Count
        /// </summary>
        [DataMember]
        public int MacAddressUpdatesCount { get; set; }

        /// <summary>
        /// User Id
        /// </summary>
        [DataMember]
        public int UserID { get; set; }

        /// <summary>
        /// Device Product Name
        /// </summary>
        [DataMember]
        public string DeviceProductName { get; set; }


        public ELLEVIOMacAddress()
        {
        }
    }
}
