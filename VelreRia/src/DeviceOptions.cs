using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace VelreRia.DeviceOptions
{
    /// <summary>
    /// A configurable option of a device (for example the backlight), with the sub-options a user
    /// picks from: state sub-options and value sub-options.
    /// </summary>
    [DataContract]
    public class DeviceOption
    {
        [DataMember]
        public int DeviceOptionId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string Link { get; set; }
        [DataMember]
        public bool IsEnabled { get; set; }
        [DataMember]
        public virtual ICollection<DeviceSubOption> StateSubOptions { get; set; }
        [DataMember]
        public virtual ICollection<DeviceSubOption> ValueSubOptions { get; set; }

        /// <summary>
        /// The state sub-options, then the value sub-options; a missing list adds none.
        /// </summary>
        public ICollection<DeviceSubOption> GetAllSubOptions()
        {
            return (StateSubOptions ?? Enumerable.Empty<DeviceSubOption>()).Concat(ValueSubOptions ?? Enumerable.Empty<DeviceSubOption>()).ToList();
        }
    }

    [DataContract]
    public class DeviceSubOption
    {
        [DataMember]
        public int DeviceSubOptionId { get; set; }
        [DataMember]
        public string Name { get; set; }
        [DataMember]
        public string UserPrompt { get; set; }
        [DataMember]
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Per device settings override of a device option: whether it is enabled, its description
    /// and its sub-option lists.
    /// </summary>
    [DataContract]
    public class DeviceOptionCustomData
    {
        [DataMember]
        public int DeviceOptionId { get; set; }
        [DataMember]
        public bool IsEnabled { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public ICollection<DeviceSubOption> StateSubOptions { get; set; }
        [DataMember]
        public ICollection<DeviceSubOption> ValueSubOptions { get; set; }
    }
}
