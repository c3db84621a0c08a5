/*
 * Defines plain data types for reporting: a chart description with filter selects, colors and an
 * image, a select with its options, an old/new integer record with a signed difference, and a
 * count of firmware transitions with their times. ReportChart is marked IsReference, so the data
 * contract serializer keeps shared object references instead of writing copies. Only the
 * difference and image properties compute anything; everything else is stored as set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using ELLEVIOUtils;
using Newtonsoft.Json;

namespace VelreRia.Statistics
{
    /// <summary>
    /// ReportChart
    /// </summary>
    [DataContract(IsReference = true)]
    public class ReportChart
    {
        [DataMember] public int ReportChartId { get; set; }

        [DataMember] public string ChartName { get; set; }

        [DataMember] public string FriendlyName { get; set; }

        [DataMember] public ChartTypes Type { get; set; }
        [DataMember] public ChartGroups Group { get; set; }
        [DataMember] public bool IsEnabled { get; set; }
        [DataMember] public List<ChartSelect> Selects { get; set; }

        [DataMember] public List<string> ColorSet { get; set; }
        [DataMember] public string ImagePath { get; set; }

        [DataMember] public string ImageString { get; set; }

        /// <summary>
        /// As a data member, the decoded bytes are serialized alongside ImageString; on
        /// deserialization the incoming bytes reach the empty setter and are dropped, so only
        /// ImageString carries the image across.
        /// </summary>
        [DataMember]
        public byte[] Image
        {
            // Decoded from ImageString on every read. Its setter is private and ignores the value,
            // so an image can only be set through the string.
            get { return Util.ConvertBase64StringToArray(ImageString); }
            private set { }
        }

        public ReportChart()
        {
        }     
    }

    public class ChartSelect
    {
        public string Name { get; set; }
        public ChartSelectTypes Type { get; set; }
        public List<string> Options { get; set; }
        /// <summary>
        /// Not checked against Options; any text can be set.
        /// </summary>
        public string SelectedOption { get; set; }
        public bool IsDisplayFilter { get; set; }

        public ChartSelect()
        {
        }
    }

    public class ReportingStatisticsRecord
    {
        public string Name { get; set; }

        public int OldValue { get; set; }

        public int NewValue { get; set; }

        public string Difference
        {
            get
            {
                // Old 10 and new 7 give -3, returned as '-3'; old 7 and new 10 give '+3'.
                int difference = NewValue - OldValue;
                if (difference < 0)
                {
                    return "-" + (difference*-1).ToString();
                }
                else if (difference > 0)
                {
                    return "+" + difference.ToString();
                }

                // Equal values give '-', whereas ELLEVIOGeneralStatisticsRecord gives an empty
                // string in that case.
                return "-";
            }
        }

        /// <summary>
        /// All values start at zero, so Difference reads '-' until they are set.
        /// </summary>
        public ReportingStatisticsRecord()
        {
            Name = string.Empty;
            OldValue = 0;
            NewValue = 0;
        }

        public ReportingStatisticsRecord(string name, int oldValue, int newValue)
        {
            this.Name = name;
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }
    }

    public class ELLEVIOFirmwareUpdateStatistics
    {
        public string OldFirmware { get; set; }

        public string NewFirmware { get; set; }

        public int Count { get; set; }

        public List<DateTime> UpdatesDateTime { get; set; }

        public ELLEVIOFirmwareUpdateStatistics()
        {
        }

        /// <summary>
        /// Count is stored as passed and is not derived from or checked against the number of times
        /// in the list.
        /// </summary>
        public ELLEVIOFirmwareUpdateStatistics(string oldFirmware,
            string newFirmware,
            int count,
            List<DateTime> updatesDateTime)
        {
            this.OldFirmware = oldFirmware;
            this.NewFirmware = newFirmware;
            this.Count = count;
            this.UpdatesDateTime = updatesDateTime;
        }
    }
}
