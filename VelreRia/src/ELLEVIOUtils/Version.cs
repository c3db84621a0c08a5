using System;
using System.Linq;

namespace ELLEVIOUtils
{
    /// <summary>
    /// A dotted version string ("1.2.10") compared number by number; missing parts count as zero
    /// and a part that is not a number counts as zero.
    /// </summary>
    public class Version : IComparable<Version>
    {
        public Version(string stringVersion)
        {
            StringVersion = stringVersion ?? string.Empty;
        }

        public string StringVersion { get; }

        private int[] Parts => StringVersion.Split('.').Select(p => int.TryParse(p.Trim(), out int n) ? n : 0).ToArray();

        public static bool IsNullOrEmpty(Version version) => version == null || string.IsNullOrWhiteSpace(version.StringVersion);

        /// <summary>True when latestVersion is newer than currentVersion.</summary>
        public static bool IsVersionUpdated(string currentVersion, string latestVersion) => new Version(latestVersion) > new Version(currentVersion);

        public static bool IsVersionsEqual(string first, string second) => new Version(first) == new Version(second);

        public int CompareTo(Version other)
        {
            if (other is null) return 1;
            int[] a = Parts, b = other.Parts;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        public override bool Equals(object obj) => obj is Version v && CompareTo(v) == 0;
        public override int GetHashCode() => string.Join(".", Parts.Reverse().SkipWhile(p => p == 0).Reverse()).GetHashCode();
        public override string ToString() => StringVersion;

        public static bool operator ==(Version a, Version b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Version a, Version b) => !(a == b);
        public static bool operator <(Version a, Version b) => Compare(a, b) < 0;
        public static bool operator >(Version a, Version b) => Compare(a, b) > 0;
        public static bool operator <=(Version a, Version b) => Compare(a, b) <= 0;
        public static bool operator >=(Version a, Version b) => Compare(a, b) >= 0;
        private static int Compare(Version a, Version b) => a is null ? (b is null ? 0 : -1) : a.CompareTo(b);
    }
}
