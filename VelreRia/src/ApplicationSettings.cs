/*
 * Settings record that is serialized as a data contract. The interval and firmware-format
 * collections are stored as JSON strings and exposed through unmapped properties that convert on
 * every access. Other unmapped properties build MVC select lists from enums or hold view data. Two
 * upload methods copy posted files into byte arrays and store the file names beside them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Mvc;
using ELLEVIOUtils;
using RenriVel;

namespace VelreRia
{
    /// <summary>
    /// IsReference = true makes the data contract serializer write an object reached twice in the
    /// graph once and refer back to it, instead of duplicating it.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ApplicationSettings
    {

        [DataMember]
        public int ApplicationSettingsId { get; set; }
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ProductVersionTypes ProductVersionType { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public int Priority { get; set; }

        [DataMember]
        public int DatabaseCheckOption { get; set; }

        [DataMember]
        public int SoftwareUpdateCheckCriticalOption { get; set; }

        [DataMember]
        public int SoftwareUpdateNextCheckCriticalOption { get; set; }

        [DataMember]
        public int DriverUpdateCheckOption { get; set; }

        [DataMember]
        public int DeleteFirmwaresTimeout { get; set; }

        [DataMember]
        public bool IsShowFirmwareDownloadError { get; set; }

        [DataMember]
        public bool IsShowDriverDownloadError { get; set; }

        [DataMember]
        public DisplayUpdatesNotificationsOption DisplayUpdatesNotificationsOption { get; set; }

        [DataMember]
        public string VersionIntervalsString { get; set; }

        /// <summary>
        /// The getter deserializes VersionIntervalsString on every read, so each call returns a new
        /// collection and editing that collection leaves the string unchanged. Assign the whole
        /// collection back through the setter to persist a change. NotMapped leaves only the string
        /// as stored data.
        /// </summary>
        [NotMapped]
        public ICollection<VersionInterval> VersionIntervals
        {
            get { return JsonHelper.DeserializeObject<ICollection<VersionInterval>>(this.VersionIntervalsString); }
            set { this.VersionIntervalsString = JsonHelper.SerializeObject(value); }
        }

        [DataMember]
        public LogLevels LogLevel { get; set; }

        [DataMember]
        public string FirmwareVersionFormatsString { get; set; }

        /// <summary>
        /// Same JSON round-trip as VersionIntervals: each read parses FirmwareVersionFormatsString
        /// again, and only assigning through the setter updates the stored string.
        /// </summary>
        [NotMapped]
        public ICollection<FirmwareVersionFormat> FirmwareVersionFormats
        {
            get { return JsonHelper.DeserializeObject<ICollection<FirmwareVersionFormat>>(this.FirmwareVersionFormatsString); }
            set { this.FirmwareVersionFormatsString = JsonHelper.SerializeObject(value); }
        }

        /// <summary>
        /// Filled from an upload by SaveReadMeDocument, which sets ReadMeDocumentName alongside it.
        /// </summary>
        [DataMember]
        public byte[] ReadMeDocument { get; set; }

        [DataMember]
        public string ReadMeDocumentName { get; set; }

        [DataMember]
        public byte[] TroubleshootingDocument { get; set; }

        [DataMember]
        public string TroubleshootingDocumentName { get; set; }

        [DataMember]
        public bool IsLogEncrypted { get; set; }

        [DataMember]
        public virtual ICollection<OS> OperatingSystems { get; set; }

        /// <summary>
        /// Builds a new list on each get, with one item per ProductVersionTypes value. Text and
        /// Value are both the enum member's name and no item is selected, so a posted Value can be
        /// parsed back by name. Choosing the selected item is left to the caller.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> ProductVersionTypesOptions
        {
            get
            {
                return ((ProductVersionTypes[])Enum.GetValues(typeof(ProductVersionTypes))).Cast<Enum>()
                    .Select(v => new SelectListItem()
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();
            }
        }

        /// <summary>
        /// Same construction as ProductVersionTypesOptions, applied to
        /// DisplayUpdatesNotificationsOption.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> DisplayUpdatesNotificationsOptions
        {
            get
            {
                return ((DisplayUpdatesNotificationsOption[])Enum.GetValues(typeof(DisplayUpdatesNotificationsOption))).Cast<Enum>()
                    .Select(v => new SelectListItem()
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();
            }
        }

        /// <summary>
        /// Same construction as ProductVersionTypesOptions, applied to LogLevels.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> LogLevelsOptions
        {
            get
            {
                return ((LogLevels[])Enum.GetValues(typeof(LogLevels))).Cast<Enum>()
                    .Select(v => new SelectListItem()
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();
            }
        }

        /// <summary>
        /// A plain settable list that is not derived from OperatingSystems here, so the caller has
        /// to fill it. It has no DataMember, so the data contract serializer skips it.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> OperatingSystemsItems { get; set; }

        /// <summary>
        /// Has no DataMember, so errors stored here are not carried through data contract
        /// serialization.
        /// </summary>
        [NotMapped]
        public List<ErrorMessage> Error { get; set; }

        [DataMember]
        public string BPButtonOptionName { get; set; }

        [DataMember]
        public string BPButtonOptionDescription { get; set; }

        /// <summary>
        /// The full constructor sets the name and description but not this link, which stays null
        /// until it is assigned separately.
        /// </summary>
        [DataMember]
        public string BPButtonOptionLink { get; set; }

        /// <summary>
        /// Leaves every property at its default, including both JSON-backed strings and the
        /// document arrays.
        /// </summary>
        public ApplicationSettings() { }

        /// <summary>
        /// Takes every mapped value except the id and BPButtonOptionLink. The critical-check
        /// parameters map to the SoftwareUpdate…CriticalOption properties, and driversCheckOption
        /// maps to DriverUpdateCheckOption.
        /// </summary>
        public ApplicationSettings(string name,
                                   ProductVersionTypes productVersionType,
                                   int databaseCheckOption,
                                   int criticalVersionCheckOption,
                                   int criticalVersionNextCheckOption,
                                   int driversCheckOption,
                                   int deleteFirmwaresTimeout,
                                   DisplayUpdatesNotificationsOption displayUpdatesNotificationsOption,
                                   ICollection<VersionInterval> versionIntervals,
                                   ICollection<OS> operatingSystems,
                                   bool isEnabled,
                                   LogLevels logLevel,
                                   ICollection<FirmwareVersionFormat> firmwareVersionFormats,
                                   bool isShowFirmwareDownloadError,
                                   bool isShowDriverDownloadError,
                                   int priority,
                                   byte[] readMeDocument,
                                   string readMeDocumentName,
                                   byte[] troubleshootingDocument,
                                   string troubleshootingDocumentName,
                                   bool isLogEncrypted,
                                   string bpOptionName,
                                   string bpOptionDescription)
        {
            Name = name;
            ProductVersionType = productVersionType;
            DatabaseCheckOption = databaseCheckOption;
            SoftwareUpdateCheckCriticalOption = criticalVersionCheckOption;
            SoftwareUpdateNextCheckCriticalOption = criticalVersionNextCheckOption;
            DriverUpdateCheckOption = driversCheckOption;
            DeleteFirmwaresTimeout = deleteFirmwaresTimeout;
            DisplayUpdatesNotificationsOption = displayUpdatesNotificationsOption;
            // Goes through the setter, so the collection is serialized to JSON at this point;
            // later changes to the caller's collection are not reflected in
            // VersionIntervalsString.
            VersionIntervals = versionIntervals;
            OperatingSystems = operatingSystems;
            IsEnabled = isEnabled;
            LogLevel = logLevel;
            // Serialized into FirmwareVersionFormatsString immediately, like VersionIntervals
            // above.
            FirmwareVersionFormats = firmwareVersionFormats;
            IsShowFirmwareDownloadError = isShowFirmwareDownloadError;
            IsShowDriverDownloadError = isShowDriverDownloadError;
            Priority = priority;
            this.ReadMeDocument = readMeDocument;
            this.ReadMeDocumentName = readMeDocumentName;
            this.TroubleshootingDocument = troubleshootingDocument;
            this.TroubleshootingDocumentName = troubleshootingDocumentName;
            IsLogEncrypted = isLogEncrypted;
            BPButtonOptionName = bpOptionName;
            BPButtonOptionDescription = bpOptionDescription;
        }

        /// <summary>
        /// Replaces the stored readme bytes and name from an uploaded file. A null upload leaves
        /// the current document untouched, and any failure is logged and then rethrown to the
        /// caller.
        /// </summary>
        public void SaveReadMeDocument(HttpPostedFileBase readMeDocument)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (readMeDocument != null)
                {
                    using (var target = new MemoryStream())
                    {
                        // The upload is copied with the default buffer size.
                        readMeDocument.InputStream.CopyTo(target);
                        // ToArray copies only the bytes that were written, so the array is exactly
                        // the size of the upload.
                        this.ReadMeDocument = target.ToArray();
                    }
                    // The name is set only after the copy, so a failed copy leaves the old name
                    // beside the old bytes.
                    ReadMeDocumentName = readMeDocument.FileName;
                    // Logged at Warn level even when the upload succeeds.
                    LogWriter.Warn("readMeDocument Name = " + this.ReadMeDocumentName);
                }
                else
                {
                    LogWriter.Warn("readMeDocument is null");
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(LogWriter.GetExceptionString(e));
                // A bare throw keeps the original stack trace, and the Exiting trace below is
                // skipped on failure.
                throw;
            }
            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Same contract as SaveReadMeDocument, but for the troubleshooting document: null is
        /// ignored and errors are logged and rethrown.
        /// </summary>
        public void SaveTroubleDocument(HttpPostedFileBase troubleDocument)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (troubleDocument != null)
                {
                    using (var target = new MemoryStream())
                    {
                        // The upload is copied with the default buffer size.
                        troubleDocument.InputStream.CopyTo(target);
                        // ToArray gives an array sized exactly to the copied content, replacing
                        // any earlier troubleshooting bytes.
                        this.TroubleshootingDocument = target.ToArray();
                    }
                    // Set after the copy, so a failed copy leaves the old name with the old bytes.
                    TroubleshootingDocumentName = troubleDocument.FileName;
                    // Logs the newly stored troubleshooting file name at Warn level.
                    LogWriter.Warn("EraseName Name = " + this.TroubleshootingDocumentName);
                }
                else
                {
                    LogWriter.Warn("troubleDocument is null");
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(LogWriter.GetExceptionString(e));
                // Rethrown with its original stack, so the caller sees the failure and the Exiting
                // trace is not written.
                throw;
            }
            LogWriter.Trace("Exiting.");
        }

    }
}
