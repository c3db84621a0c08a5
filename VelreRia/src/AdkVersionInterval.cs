/*
 * Stores a version interval for an Adk within a core configuration as a JSON string, which is the
 * persisted member; the unmapped Interval property converts that string to and from a
 * VersionInterval object on each get and set.
 */
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using ELLEVIOUtils;

namespace VelreRia
{
    [DataContract(IsReference = true)]
    public class AdkVersionInterval
    {
        public AdkVersionInterval()
        {
        }

        [DataMember]
        public int AdkVersionIntervalId { get; set; }

        [DataMember]
        public virtual CoreConfiguration CoreConfiguration { get; set; }

        [DataMember]
        public virtual Adk Adk { get; set; }


        [DataMember]
        public string VersionIntervalString { get; set; }
        /// <summary>
        /// Only the setter writes VersionIntervalString, so changes made to an object returned by
        /// the getter are kept only once it is assigned back.
        /// </summary>
        [NotMapped]
        public VersionInterval Interval
        {
            get
            {
                return JsonHelper.DeserializeObject<VersionInterval>(VersionIntervalString);
            }
            set
            {
                VersionIntervalString = JsonHelper.SerializeObject<VersionInterval>(value);
            }
        }
    }
}
