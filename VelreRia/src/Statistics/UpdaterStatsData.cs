/*
 * Carries one report's updater statistics as sections, each with a header and a list of records,
 * for display or download. It derives from the empty FenteTroData base, which it shares with the
 * audio data.
 */
namespace VelreRia.Statistics
{
    public class UpdaterStatsData : FenteTroData
    {
        /// <summary>
        /// TableName is the only member that the constructor leaves unset, so it stays null until
        /// it is assigned.
        /// </summary>
        public string TableName { get; set; }

        /// <summary>
        /// The device and user totals keep their headers as records, while the other sections use
        /// plain text headers.
        /// </summary>
        public ReportingStatisticsRecord DevicesTotalHeader { get; set; }
        /// <summary>
        /// The users total has a header record but no list of its own.
        /// </summary>
        public ReportingStatisticsRecord UsersTotalHeader { get; set; }
        public string UsersOfEachAppHeader { get; set; }
        public string AppInstallsHeader { get; set; }
        public string TopCountriesHeader { get; set; }
        public string FirmwareUpdatesHeader { get; set; }

        public System.Collections.Generic.List<ReportingStatisticsRecord> DevicesTotalList { get; set; }
        public System.Collections.Generic.List<ReportingStatisticsRecord> UsersOfEachAppList { get; set; }
        public System.Collections.Generic.List<ReportingStatisticsRecord> AppInstallsList { get; set; }
        public System.Collections.Generic.List<ReportingStatisticsRecord> TopCountriesList { get; set; }
        public System.Collections.Generic.List<ReportingStatisticsRecord> FirmwareUpdatesList { get; set; }

        /// <summary>
        /// Every header and list starts non-null, with text headers as empty strings, so code can
        /// walk all sections of a fresh object without null checks.
        /// </summary>
        public UpdaterStatsData()
        {
            DevicesTotalHeader = new ReportingStatisticsRecord();
            UsersTotalHeader = new ReportingStatisticsRecord();
            UsersOfEachAppHeader = string.Empty;
            AppInstallsHeader = string.Empty;
            TopCountriesHeader = string.Empty;
            FirmwareUpdatesHeader = string.Empty;
            DevicesTotalList = new System.Collections.Generic.List<ReportingStatisticsRecord>();
            UsersOfEachAppList = new System.Collections.Generic.List<ReportingStatisticsRecord>();
            AppInstallsList = new System.Collections.Generic.List<ReportingStatisticsRecord>();
            TopCountriesList = new System.Collections.Generic.List<ReportingStatisticsRecord>();
            FirmwareUpdatesList = new System.Collections.Generic.List<ReportingStatisticsRecord>();
        }
    }
}
