/*
 * A record of one audio test run: who ran it, on which model and computer, its labels, verdict and
 * settings, and its data, results and files. The labels are stored as one comma-joined string and
 * split again on read. GetTypesDictionary turns AudioDataTypes into key and display-name pairs.
 */
using VelreRia.Users;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace VelreRia.AudioTesting
{
    [DataContract(IsReference = true)]
    public class AudioTest
    {
        #region Properties
        [DataMember]
        public int AudioTestId { get; set; }
        [DataMember]
        public string TestName { get ; set; }
        [DataMember]
        public User User { get; set; }
        [DataMember]
        public DeviceModel DeviceModel { get; set; }
        [DataMember]
        public string DeviceName { get; set; }
        [DataMember]
        public DateTime DateTime { get; set; }
        /// <summary>
        /// Read-only text of DateTime in the invariant culture, month first, 12-hour clock with
        /// AM/PM.
        /// </summary>
        [DataMember]
        public string DateTimeString 
        { 
            get 
            {
                return DateTime.ToString("MM/dd/yyyy hh:mm tt", CultureInfo.InvariantCulture); 
            } 
        }
        [DataMember]
        public string ComputerName { get; set; }
        [DataMember]
        public string Comment { get; set; }
        [DataMember]
        public string LabelsListString { get; set; }
        [NotMapped]
        public List<string> LabelsList
        {
            get
            {
                if (string.IsNullOrEmpty(LabelsListString))
                {
                    return null;
                }
                return LabelsListString.Split(new string[] { ", " }, StringSplitOptions.None).ToList();
            }

            set
            {
                LabelsListString = string.Join(", ", value);
            }
        }
        [DataMember]
        public Verdicts OverallVerdict { get; set; }
        /// <summary>
        /// JsonIgnore keeps the collections out of Newtonsoft JSON, while DataMember still includes
        /// them in data-contract serialization.
        /// </summary>
        [DataMember]
        [JsonIgnore]
        public virtual ICollection<AudioData> AudioDataList { get; set; }
        [DataMember]
        [JsonIgnore]
        public virtual ICollection<AudioResult> AudioResultsList { get; set; }
        [DataMember]
        [JsonIgnore]
        public virtual ICollection<AudioFile> AudioFilesList { get; set; }
        [DataMember]
        public AudioTestSettings AudioTestSettings { get; set; }
        [DataMember]
        public bool IsHidden { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Starts with empty collections, a default name and the current local time.
        /// </summary>
        public AudioTest()
        {
            AudioDataList = new List<AudioData>();
            AudioResultsList = new List<AudioResult>();
            AudioFilesList = new List<AudioFile>();
            TestName = "Audio Test";
            DateTime = System.DateTime.Now;
        }

        public AudioTest(string testName, 
            User user,
            DeviceModel deviceModel,
            string deviceName,
            DateTime dateTime, 
            string computerName, 
            string comment, 
            List<string> labelsList, 
            Verdicts overallVerdict,
            ICollection<AudioData> audioDataList,
            ICollection<AudioResult> audioResultsList,
            ICollection<AudioFile> audioFilesList)
        {
            TestName = testName;
            User = user;
            DeviceModel = deviceModel;
            DeviceName = deviceName;
            DateTime = dateTime;
            ComputerName = computerName;
            Comment = comment;
            LabelsList = labelsList;
            OverallVerdict = overallVerdict;
            AudioDataList = audioDataList;
            AudioResultsList = audioResultsList;
            AudioFilesList = audioFilesList;
        }
        #endregion

        #region Dictionaries
        /// <summary>
        /// Pairs each AudioDataTypes value as an int Key with its Description text or, without one,
        /// its member name. An exception is swallowed and the pairs made so far are returned.
        /// </summary>
        public static List<object> GetTypesDictionary()
        {
            var result = new List<object>();
            try
            {
                foreach (AudioDataTypes type in Enum.GetValues(typeof(AudioDataTypes)))
                {
                    var me = typeof(AudioDataTypes).GetField(type.ToString()).GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
                    var name = me.Length > 0 ? ((System.ComponentModel.DescriptionAttribute[])me)[0].Description : type.ToString();
                    result.Add(new { Key = (int)type, Value = name });
                }
            }
            catch (Exception)
            {
                //ignore
            }
            return result;
        }
        #endregion
    }
}
