using System.Runtime.Serialization;

namespace VelreRia.Statistics
{
    /// <summary>
    /// A weekly statistics report listed for a user.
    /// </summary>
    [DataContract]
    public class ELLEVIOWeeklyReport
    {
        [DataMember]
        public int ELLEVIOWeeklyReportId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public byte[] Content { get; set; }
    }
}
