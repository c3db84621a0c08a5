using System.Runtime.Serialization;

namespace VelreRia
{
    /// <summary>
    /// The Chinese DFU help document of a device model.
    /// </summary>
    [DataContract]
    public class DFUHelpDocumentChinese
    {
        [DataMember]
        public int DFUHelpDocumentChineseId { get; set; }
        [DataMember]
        public byte[] Document { get; set; }
        [DataMember]
        public string DocumentName { get; set; }
    }
}
