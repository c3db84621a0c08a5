/*
 * Counts how often a move from one version to another was seen, linked to a configuration and to
 * the old and new firmware.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;

namespace VelreRia.Statistics
{
    /// <summary>
    /// StatisticsRecord
    /// </summary>
    [DataContract(IsReference = true)]
    public class StatisticsRecord
    {
        public StatisticsRecord()
        {
            // Starts at 1, so a new record already counts one occurrence and Increment adds each
            // later one.
            Count = 1;
        }

        [DataMember] public int StatisticsRecordId { get; set; }
        [DataMember] public string OldVersion { get; set; }
        [DataMember] public string NewVersion { get; set; }
        [DataMember] public int Count { get; set; }
        [DataMember] public virtual CoreConfiguration CoreConfiguration { get; set; }

        [DataMember] public Firmware OldFirmware { get; set; }
        [DataMember] public Firmware NewFirmware { get; set; }

        public void Increment()
        {
            Count++;
        }

        /// <summary>
        /// Excluded from the database mapping and, having no DataMember, from data contract
        /// serialization.
        /// </summary>
        [NotMapped] public string DeviceModelName { get; set; }
    }
}
