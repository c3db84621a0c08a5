/*
 * Holds an ADK id, a version stored as a string and exposed through a Version object that is
 * rebuilt from that string on each read, and an interval as both a string and an object.
 */
using ELLEVIOUtils;

namespace VelreRia
{
    public class AndroidAlwaysDiscoverable
    {

        public int AdkID { get; set; }
        public string VersionString { get; set; }
        public string VersionIntervalsString { get; set; }

        public Version Version
        {
            get { return new Version(this.VersionString); }
            set { this.VersionString = value.StringVersion; }
        }

        public VersionInterval VersionInterval { get; set; }

        public AndroidAlwaysDiscoverable() { }

    }
}
