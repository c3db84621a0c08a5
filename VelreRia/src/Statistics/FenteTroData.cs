// These classes provide the data which can be converted to HTML for display or to Excel for download.

namespace VelreRia.Statistics
{
    /// <summary>
    /// Common base for report data, so display and export code can accept any report; the protected
    /// constructor allows creation only through a subclass.
    /// </summary>
    public abstract class FenteTroData
    {
        protected FenteTroData()
        {
        }
    }

    public class AudioStatsData : FenteTroData
    {
        public System.Collections.Generic.List<AudioStatsTable> Tables { get; set; }

        /// <summary>
        /// Tables starts as an empty list, so callers can add tables without a null check.
        /// </summary>
        public AudioStatsData()
        {
            Tables = new System.Collections.Generic.List<AudioStatsTable>();
        }
    }
}
