/*
 * Device identity record: vendor, product, usage, usage page and mode, plus related collections.
 * Lookups pick the device settings or ADK that apply to a firmware version, and the instance
 * methods wrap the static ones with extra logging. The hex properties and ToString/FromString
 * convert the identity to and from text. ClearCollections detaches every related collection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Runtime.Serialization;
using ELLEVIOUtils;
using RenriVel;
using System;
using System.Globalization;

namespace VelreRia
{
    /// <summary>
    /// Object references are preserved in serialization, so an object shared across these
    /// collections is written once.
    /// </summary>
    [DataContract(IsReference = true)]
    public class CoreConfiguration
    {

        #region DataMembers

        [DataMember]
        public int CoreConfigurationId { get; set; }

        [DataMember]
        public int VendorId { get; set; }

        [DataMember]
        public int ProductId { get; set; }

        [DataMember]
        public int Usage { get; set; }

        [DataMember]
        public int UsagePage { get; set; }

        [DataMember]
        public ModeType Mode { get; set; }

        [DataMember]
        public string BL_Version { get; set; }

        [DataMember]
        public string SplitedDeviceVersion { get; set; }

        /// <summary>
        /// Related collections that GetDeviceSettings, GetAdk and ClearCollections read or reset.
        /// </summary>
        [DataMember]
        public virtual ICollection<DeviceModel> DeviceModels { get; set; }

        [DataMember]
        public virtual ICollection<DeviceSettings> DeviceSettings { get; set; }

        [DataMember]
        public virtual ICollection<Firmware> Firmwares { get; set; }

        [DataMember]
        public virtual ICollection<Driver> Drivers { get; set; }

        [DataMember]
        public virtual ICollection<VelreRia.Statistics.StatisticsRecord> StatisticsRecords { get; set; }

        [DataMember]
        public virtual ICollection<AdkVersionInterval> AdkVersionIntervals { get; set; }

        #endregion

        #region NotMapped

        /// <summary>
        /// Not mapped and not a DataMember, so it travels neither to storage nor through the data
        /// contract.
        /// </summary>
        [NotMapped]
        public string DeviceName { get; set; }

        /// <summary>
        /// Formats as uppercase hex with no prefix or padding: ProductId 4660 gives "1234". The
        /// setter parses hex digits only, so "0x1234" or an empty string throws FormatException.
        /// "FFFFFFFF" parses to -1.
        /// </summary>
        [NotMapped]
        public string ProductIdHex 
        { 
            get { return ProductId.ToString("X"); } 
            set { ProductId = int.Parse(value, NumberStyles.HexNumber); }
        }

        /// <summary>
        /// Same hex conversion for VendorId: 1133 reads as "46D", and "46D" sets it back to 1133.
        /// </summary>
        [NotMapped]
        public string VendorIdHex
        {
            get { return VendorId.ToString("X"); }
            set { VendorId = int.Parse(value, NumberStyles.HexNumber); }
        }

        /// <summary>
        /// Hex view of Usage that follows the same parse and format rules as ProductIdHex.
        /// </summary>
        [NotMapped]
        public string UsageHex
        {
            get { return Usage.ToString("X"); }
            set { Usage = int.Parse(value, NumberStyles.HexNumber); }
        }

        /// <summary>
        /// Hex view of UsagePage, with the same unpadded uppercase format and strict hex parsing.
        /// </summary>
        [NotMapped]
        public string UsagePageHex
        {
            get { return UsagePage.ToString("X"); }
            set { UsagePage = int.Parse(value, NumberStyles.HexNumber); }
        }

        #endregion

        public CoreConfiguration() { }

        public CoreConfiguration(int vendorId,
                                int productId,
                                int usage,
                                int usagePage,
                                ModeType mode,
                                ICollection<DeviceModel> deviceModels,
                                ICollection<DeviceSettings> deviceSettings,
                                ICollection<Firmware> firmwares,
                                ICollection<Driver> drivers)
        {
            this.VendorId = vendorId;
            this.ProductId = productId;
            this.Usage = usage;
            this.UsagePage = usagePage;
            this.Mode = mode;
            this.DeviceModels = deviceModels;
            this.DeviceSettings = deviceSettings;
            this.Firmwares = firmwares;
            this.Drivers = drivers;
        }

        /// <summary>
        /// Delegates to the static overload, which already catches its own errors. This wrapper's
        /// catch covers its own logging and still returns null on failure.
        /// </summary>
        public DeviceSettings GetDeviceSettings(ELLEVIOUtils.Version fwVersion)
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("fwVersion = " + fwVersion?.StringVersion);
            try
            {
                var ds = CoreConfiguration.GetDeviceSettings(this, fwVersion);
                if (ds == null)
                {
                    LogWriter.Debug("not found, return null");
                }
                else
                {
                    LogWriter.Debug("return DeviceSettings");
                }
                LogWriter.Trace("Exiting.");
                return ds;
            }
            catch (Exception e)
            {
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }

        /// <summary>
        /// Makes two passes in collection order. The first enabled, non-default entry whose
        /// intervals contain fwVersion wins. Only if none matches is the first enabled default
        /// returned. For example, with a default A listed before an enabled B whose interval covers
        /// the version, B is returned. A null argument or null DeviceSettings throws inside the
        /// try, is logged, and gives null.
        /// </summary>
        public static DeviceSettings GetDeviceSettings (CoreConfiguration coreConfiguration, ELLEVIOUtils.Version fwVersion)
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("fwVersion = " + fwVersion?.StringVersion);
            try
            {
                foreach (var ds in coreConfiguration.DeviceSettings)
                {
                    if (ds.IsEnabled && !ds.IsDefaultSettings && VersionInterval.IsVersionInIntervals(fwVersion, ds.VersionIntervals))
                    {
                        LogWriter.Debug("DeviceSettings found, return");
                        LogWriter.Trace("Exiting.");
                        return ds;
                    }
                }
                // The default is only a fallback: it is reached after every version-specific entry
                // has failed to match.
                foreach (var ds in coreConfiguration.DeviceSettings)
                {
                    if (ds.IsEnabled && ds.IsDefaultSettings)
                    {
                        LogWriter.Debug("default DeviceSettings found, return");
                        LogWriter.Trace("Exiting.");
                        return ds;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }

        /// <summary>
        /// Returns null when no ADK matches or a lookup throws. The success log reads adk.Version,
        /// so that value must parse.
        /// </summary>
        public Adk GetAdk(ELLEVIOUtils.Version fwVersion)
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("fwVersion = " + fwVersion?.StringVersion);
            try
            {
                var adk = CoreConfiguration.GetAdk(this, fwVersion);
                if (adk == null)
                {
                    LogWriter.Debug("not found, return null");
                }
                else
                {
                    LogWriter.Debug("return Adk " + adk.Version.StringVersion);
                }
                LogWriter.Trace("Exiting.");
                return adk;
            }
            catch (Exception e)
            {
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }

        /// <summary>
        /// Returns the ADK of the first entry in AdkVersionIntervals order whose ADK is enabled and
        /// whose single interval contains fwVersion. With overlapping intervals, order decides. An
        /// exception on any entry stops the loop, is logged, and yields null.
        /// </summary>
        public static Adk GetAdk(CoreConfiguration coreConfiguration, ELLEVIOUtils.Version fwVersion)
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("fwVersion = " + fwVersion?.StringVersion);
            try
            {
                foreach (var adkVersionInterval in coreConfiguration.AdkVersionIntervals)
                {
                    if (adkVersionInterval.Adk.IsEnabled
                        && VersionInterval.IsVersionInInterval(fwVersion, adkVersionInterval.Interval))
                    {
                        LogWriter.Debug("return Adk " + adkVersionInterval.Adk.Version.StringVersion);
                        LogWriter.Trace("Exiting.");
                        return adkVersionInterval.Adk;
                    }
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(LogWriter.GetExceptionString(e));
            }
            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }

        /// <summary>
        /// Copies only the five identity fields. The id, version strings, DeviceName and all
        /// collections on this instance stay as they were.
        /// </summary>
        public void CopyFields(CoreConfiguration source)
        {
            LogWriter.Trace("Entering..");
            ProductId = source.ProductId;
            VendorId = source.VendorId;
            Usage = source.Usage;
            UsagePage = source.UsagePage;
            Mode = source.Mode;
            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Produces the dash form that FromString reads back, e.g. "46D - 1234 - 1 - C - " followed
        /// by the mode name.
        /// </summary>
        public override string ToString()
        {
            return $"{VendorIdHex} - {ProductIdHex} - {UsageHex} - {UsagePageHex} - {Mode}";
        }

        /// <summary>
        /// Reads the dash form from ToString or a single-space form. Fewer than five parts throws
        /// IndexOutOfRangeException, and a null string throws; neither is caught here. Extra parts
        /// are ignored.
        /// </summary>
        public static CoreConfiguration FromString(string s)
        {
            LogWriter.Trace("Entering..");
            LogWriter.Debug("coreConfiguration = " + s);
            if (s.Contains("-"))
            {
                // Spaces are removed before the split, so "46D - 1234 - 1 - C - M" becomes the
                // parts "46D", "1234", "1", "C" and "M".
                var parts = s.Replace(" ", "").Split('-');
                LogWriter.Trace("Exiting.");
                return new CoreConfiguration
                {
                    VendorIdHex = parts[0],
                    ProductIdHex = parts[1],
                    UsageHex = parts[2],
                    UsagePageHex = parts[3],
                    Mode = (ModeType)Enum.Parse(typeof(ModeType), parts[4])
                };
            }
            // Split on single spaces, so a double space produces an empty field, and the hex parse
            // of that field throws FormatException.
            var fields = s.Split(' ');
            LogWriter.Trace("Exiting.");
            return new CoreConfiguration
            {
                VendorIdHex = fields[0],
                ProductIdHex = fields[1],
                UsageHex = fields[2],
                UsagePageHex = fields[3],
                Mode = (ModeType)Enum.Parse(typeof(ModeType), fields[4])
            };
        }

        /// <summary>
        /// Leaves the identity fields intact. After this call, GetDeviceSettings and GetAdk hit a
        /// null collection inside their try blocks and return null.
        /// </summary>
        public void ClearCollections()
        {
            LogWriter.Trace("Entering..");

            Firmwares = null;
            Drivers = null;
            DeviceModels = null;
            AdkVersionIntervals = null;
            DeviceSettings = null;
            StatisticsRecords = null;
            LogWriter.Trace("Exiting.");
        }

    }
}
