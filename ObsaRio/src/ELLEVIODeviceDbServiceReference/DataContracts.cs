/*
 * Data contracts for replies of the device database service. The data contract serializer matches
 * them by the contract names and namespace in their attributes.
 */
using System.Runtime.Serialization;

namespace ObsaRio.ELLEVIODeviceDbServiceReference
{
    /// <summary>Reply of the server's web proxy call.</summary>
    [DataContract(Name = "WebProxyResponseDto", Namespace = "http://schemas.datacontract.org/2004/07/ELLEVIOWcfService.DTO")]
    public class WebProxyResponseDto
    {
        [DataMember]
        public string Response { get; set; }
        [DataMember]
        public int ResponseCode { get; set; }
    }

    /// <summary>Latest firmware version of a product.</summary>
    [DataContract(Name = "LatestVersionDto", Namespace = "http://schemas.datacontract.org/2004/07/ELLEVIOWcfService.DTO")]
    public class LatestVersionDto
    {
        /// <summary>
        /// DataMember has no Name here, so the lowercase property name is the element name;
        /// renaming the property changes what is read.
        /// </summary>
        [DataMember]
        public string latestVersion { get; set; }
    }
}
