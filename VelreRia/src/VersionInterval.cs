using System;
using System.Collections.Generic;
using ELLEVIOUtils;
using RenriVel;
using System.Runtime.Serialization;
using Version = ELLEVIOUtils.Version;

namespace VelreRia
{
    /// <summary>
    /// Version Number Interval
    /// </summary>
    [DataContract]
    public class VersionInterval
    {
        /// <summary>
        /// The version this interval belongs to; it is set only by the three-argument constructors
        /// and is not used by the range checks.
        /// </summary>
        [DataMember] public Version Version;

        /// <summary>
        /// Both bounds are inclusive, and a version equal to either bound counts as inside.
        /// </summary>
        [DataMember] public Version MinInterval;

        [DataMember] public Version MaxInterval;

        /// <summary>
        /// Web service serialization
        /// </summary>
        public VersionInterval()
        {
        }

        /// <summary>
        /// Version Number Interval string Constructor
        /// </summary>
        /// <param name="minInterval">Minimum Interval String.</param>
        /// <param name="maxInterval">Maximum Interval String.</param>
        public VersionInterval(string minInterval, string maxInterval)
        {
            // Each bound is parsed by Version's string constructor, with no check that the minimum
            // is below the maximum.
            MinInterval = new Version(minInterval);
            MaxInterval = new Version(maxInterval);
        }

        /// <summary>
        /// Version Number Interval Version Number Constructor
        /// </summary>
        /// <param name="minInterval">Minimum Interval Version Number.</param>
        /// <param name="maxInterval">Maximum Interval Version Number.</param>
        public VersionInterval(Version minInterval, Version maxInterval)
        {
            MinInterval = minInterval;
            MaxInterval = maxInterval;
        }

        /// <summary>
        /// Version Number Interval string Constructor
        /// </summary>
        /// <param name="minInterval">Minimum Interval String.</param>
        /// <param name="maxInterval">Maximum Interval String.</param>
        public VersionInterval(String version, string minInterval, string maxInterval)
        {
            Version = new Version(version);
            MinInterval = new Version(minInterval);
            MaxInterval = new Version(maxInterval);
        }

        /// <summary>
        /// Version Number Interval Version Number Constructor
        /// </summary>
        /// <param name="minInterval">Minimum Interval Version Number.</param>
        /// <param name="maxInterval">Maximum Interval Version Number.</param>
        public VersionInterval(Version version, Version minInterval, Version maxInterval)
        {
            Version = version;
            MinInterval = minInterval;
            MaxInterval = maxInterval;
        }

        /// <summary>
        /// Method for checking if version number is contained by one of the intervals in collection of Intervals.
        /// </summary>
        /// <param name="version">Version Number to check.</param>
        /// <param name="intervals">Collection of Version Number Intervals.</param>
        public static bool IsVersionInIntervals(Version version, ICollection<VersionInterval> intervals)
        {
            // Returns true on the first interval containing the version. An empty collection, or
            // an exception such as a null collection, gives false.
            LogWriter.Trace("Entering..");
            try
            {
                foreach (var i in intervals)
                {
                    // Whatever a null bound does depends on the comparison operators of Version;
                    // any exception they throw is logged and the result is false.
                    if (version >= i.MinInterval && version <= i.MaxInterval)
                    {
                        LogWriter.Debug("return true");
                        LogWriter.Trace("Exiting.");
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// Method for checking if version number is contained by the given interval.
        /// </summary>
        /// <param name="version">Version Number to check.</param>
        /// <param name="interval">Version Number Interval.</param>
        public static bool IsVersionInInterval(Version version, VersionInterval interval)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // A null interval throws here, and that is caught, so the result is false.
                if (version >= interval.MinInterval && version <= interval.MaxInterval)
                {
                    LogWriter.Debug("return true");
                    LogWriter.Trace("Exiting.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// Method for checking if version number is contained by the Interval.
        /// </summary>
        /// <param name="version">Version Number to check.</param>
        public bool IsVersionInInterval(Version version)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (version >= MinInterval && version <= MaxInterval)
                {
                    LogWriter.Debug("return true");
                    LogWriter.Trace("Exiting.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// Method for converting Version Number to String
        /// </summary>
        public override string ToString()
        {
            // A missing bound is shown as "x", so an interval from 1.0 with no upper bound prints
            // as "1.0 - x".
            if (MinInterval != null && MaxInterval != null)
            {
                return String.Format("{0} - {1}", MinInterval.StringVersion, MaxInterval.StringVersion);
            }
            else if (MinInterval == null && MaxInterval != null)
            {
                return String.Format("x - {0}", MaxInterval.StringVersion);
            }
            else if (MinInterval != null && MaxInterval == null)
            {
                return String.Format("{0} - x", MinInterval.StringVersion);
            }
            else
            {
                return "x - x";
            }
        }
    }
}
