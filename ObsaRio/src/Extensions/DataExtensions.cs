using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using VelreRia;

namespace ObsaRio.Extensions
{
    /// <summary>The database records that match the running system.</summary>
    public static class DataExtensions
    {
        public static OSType GetOSType(this OperatingSystem operatingSystem)
        {
            switch (operatingSystem.Platform)
            {
                case PlatformID.Win32NT:
                case PlatformID.Win32Windows:
                case PlatformID.Win32S:
                case PlatformID.WinCE:
                    return OSType.Windows;
                case PlatformID.MacOSX:
                    return OSType.OSX;
                case PlatformID.Unix:
                    return OSType.Linux;
                default:
                    return OSType.Unknown;
            }
        }

        /// <summary>The updater product that runs on this operating system, online or offline.</summary>
        public static ProductVersionTypes GetProductVersionType(this OS os, bool offlineModeEnabled)
        {
            if (os.OSType == OSType.OSX)
                return offlineModeEnabled ? ProductVersionTypes.ELLEVIO_Updater_Mac_Offline : ProductVersionTypes.ELLEVIO_Updater_Mac;
            return offlineModeEnabled ? ProductVersionTypes.ELLEVIO_Updater_Offline : ProductVersionTypes.ELLEVIO_Updater_Online;
        }
    }

    /// <summary>Two records are equal when all their data members, with the records they hold, are.</summary>
    public class DataContractComparer<T> : IEqualityComparer<T>
    {
        public bool Equals(T x, T y) => Serialize(x) == Serialize(y);

        public int GetHashCode(T obj) => Serialize(obj).GetHashCode();

        private static string Serialize(T value)
        {
            if (value == null)
                return string.Empty;
            using (var stream = new MemoryStream())
            {
                new DataContractSerializer(typeof(T)).WriteObject(stream, value);
                return Convert.ToBase64String(stream.ToArray());
            }
        }
    }

    public class OSComparer : DataContractComparer<OS> { }

    public class DeviceModelComparer : DataContractComparer<DeviceModel> { }
}
