/*
 * Groups the statistics records for one audio-testing table type into a header record and a list
 * of records for each of all, passed and failed tests. It also turns a table type into display
 * text through its Description attribute.
 */
using ELLEVIOUtils;

namespace VelreRia.Statistics
{
    public class AudioStatsTable
    {
        public AudioTestingStatisticsTableType TableType { get; set; }

        public ReportingStatisticsRecord AllTestsHeader { get; set; }

        public ReportingStatisticsRecord PassedTestsHeader { get; set; }

        public ReportingStatisticsRecord FailedTestsHeader { get; set; }

        public System.Collections.Generic.List<ReportingStatisticsRecord> AllTests { get; set; }

        public System.Collections.Generic.List<ReportingStatisticsRecord> PassedTests { get; set; }

        public System.Collections.Generic.List<ReportingStatisticsRecord> FailedTests { get; set; }

        /// <summary>
        /// Creates each header and list up front, so a new table can be filled by adding rows
        /// without null checks.
        /// </summary>
        public AudioStatsTable()
        {
            AllTestsHeader = new ReportingStatisticsRecord();
            PassedTestsHeader = new ReportingStatisticsRecord();
            FailedTestsHeader = new ReportingStatisticsRecord();
            AllTests = new System.Collections.Generic.List<ReportingStatisticsRecord>();
            PassedTests = new System.Collections.Generic.List<ReportingStatisticsRecord>();
            FailedTests = new System.Collections.Generic.List<ReportingStatisticsRecord>();
        }

        public static string GetValueAsString(AudioTestingStatisticsTableType type)
        {
            // Finds the enum member whose name matches the value's ToString, so attributes on that
            // member can be read.
            System.Reflection.FieldInfo field = type.GetType().GetField(type.ToString());

            // Only the first Description attribute is used; a member without one falls back to its
            // identifier.
            if (field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false) is System.ComponentModel.DescriptionAttribute[] descriptions && descriptions.Length > 0)
            {
                return descriptions[0].Description;
            }
            else
            {
                return type.ToString();
            }
        }
    }
}
