/*
 * Declares enums for statistics: chart selection, chart style, result grouping, report kind and
 * audio testing table kind.
 */
using System.ComponentModel;

namespace VelreRia.Statistics
{
    public enum ChartSelectTypes
    {
        DateTimeIntervals,
        TestOverallVerdicts,
        UserName,
        TestName,
        DeviceName
    };

    public enum ChartTypes
    {
        Bar,
        Line,
        Pie,
        Geo,
        Column,
        Area,
        Donut,
        Combo
    };
    public enum ChartGroups
    {
        User,
        Test,
        Device
    };

    public enum ReportTypes
    {
        UpdaterWeeklyReport,
        AudioTestingWeeklyReport,
        AudioTestingResultReport
    };

    /// <summary>
    /// Only this enum in the file has Description attributes; their text is the member name split
    /// into words.
    /// </summary>
    public enum AudioTestingStatisticsTableType
    {
        [Description("Test statistics")]
        TestStatistics,
        [Description("Device statistics")]
        DeviceStatistics
    };
}
