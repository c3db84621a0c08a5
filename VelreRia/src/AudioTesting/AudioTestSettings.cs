/*
 * Settings of an audio test by name, with the friendly names to include and to exclude stored as
 * comma-joined strings. Each list property splits its string on ", " when read and joins it when
 * set, so an empty string reads as null, a name containing ", " splits in two, and setting null
 * throws from string.Join.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;

namespace VelreRia.AudioTesting
{
    [DataContract(IsReference = true)]
    public class AudioTestSettings
    {
        #region Properties
        [DataMember]
        public int AudioTestSettingsId { get; set; }
        [DataMember]
        public string TestName { get; set; }
        [DataMember]
        public string FriendlyNamesString { get; set; }
        /// <summary>
        /// NotMapped keeps the list out of the database; only FriendlyNamesString is stored.
        /// </summary>
        [NotMapped]
        public List<string> FriendlyNames
        {
            get
            {
                if (string.IsNullOrEmpty(FriendlyNamesString))
                {
                    return null;
                }
                return FriendlyNamesString.Split(new string[] { ", " }, System.StringSplitOptions.None).ToList();
            }

            set
            {
                FriendlyNamesString = string.Join(", ", value);
            }
        }
        [DataMember]
        public string FriendlyNamesNotContainsString { get; set; }
        /// <summary>
        /// Same storage rules as FriendlyNames, over FriendlyNamesNotContainsString.
        /// </summary>
        [NotMapped]
        public List<string> FriendlyNamesNotContains
        {
            get
            {
                if (string.IsNullOrEmpty(FriendlyNamesNotContainsString))
                {
                    return null;
                }
                return FriendlyNamesNotContainsString.Split(new string[] { ", " }, System.StringSplitOptions.None).ToList();
            }

            set
            {
                FriendlyNamesNotContainsString = string.Join(", ", value);
            }
        }
        #endregion

        #region Constructors
        public AudioTestSettings()
        {
        }
        #endregion
    }
}
