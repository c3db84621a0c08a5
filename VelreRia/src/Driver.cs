using RenriVel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Mvc;
using ELLEVIOUtils;

namespace VelreRia
{
    /// <summary>
    /// Driver.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Driver
    {
        #region Properties

        /// <summary>
        /// Driver id.
        /// </summary>
        [DataMember]
        public int DriverId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Is64BitDriver { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Driver archive.
        /// </summary>
        public byte[] DriverArchive { get; set; }

        /// <summary>
        /// DriverArchive above has no [DataMember], so under the opt-in contract only this name is
        /// serialized. ReleaseNoteDocument bytes, by contrast, are serialized.
        /// </summary>
        [DataMember]
        public string DriverArchiveName { get; set; }

        [DataMember]
        public byte[] ReleaseNoteDocument { get; set; }

        [DataMember]
        public string ReleaseNoteDocumentName { get; set; }

        [DataMember]
        public string VersionString { get; set; }

        /// <summary>
        /// Parsed from VersionString on each read. Assign a changed Version back, and never assign
        /// null, which throws.
        /// </summary>
        [NotMapped]
        public ELLEVIOUtils.Version Version
        {
            get => new ELLEVIOUtils.Version(VersionString);
            set => VersionString = value.StringVersion;
        }

        /// <summary>
        /// virtual lets Entity Framework load the configurations lazily.
        /// </summary>
        [DataMember]
        public virtual ICollection<CoreConfiguration> CoreConfigurations { get; set; }

        /// <summary>
        /// Paired with OS.Drivers. With a collection on both sides, Entity Framework maps the link
        /// as many-to-many by convention.
        /// </summary>
        [DataMember]
        public virtual ICollection<OS> OperatingSystems { get; set; }

        [NotMapped]
        public List<ErrorMessage> Error { get; set; }

        [NotMapped]
        public IList<SelectListItem> DeviceNamesForDriverItems { set; get; }

        [NotMapped]
        public IList<SelectListItem> CoreConfigurationsForDriverItems { set; get; }

        [NotMapped]
        public IList<SelectListItem> OperatingSystemsForDriverItems { set; get; }

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        public Driver()
        {

        }

        /// <summary>
        /// Creates instance of Driver.
        /// </summary>
        /// <param name="name">Name</param>
        /// <param name="is64BitDriver">Is 64-bit driver</param>
        /// <param name="driverArchive">Driver archive</param>
        /// <param name="version">Version</param>
        /// <param name="coreConfigurations">List of core configurations.</param>
        /// <param name="operatingSystems">List of operating systems.</param>
        /// <param name="isEnabled">IsEnabled.</param>
        public Driver(string name, bool is64BitDriver, byte[] driverArchive,
            ELLEVIOUtils.Version version, List<CoreConfiguration> coreConfigurations,
            ICollection<OS> operatingSystems, bool isEnabled)
        {
            // DriverArchiveName and the release note are not set here; only the Save methods fill
            // them. version must not be null.
            Name = name;                             
            Is64BitDriver = is64BitDriver;
            DriverArchive = driverArchive;
            Version = version;
            CoreConfigurations = coreConfigurations;
            OperatingSystems = operatingSystems;
            IsEnabled = isEnabled;            
        }

        #endregion

        #region Methods

        /// <summary>
        /// Saves driver archive file in the model.
        /// </summary>
        /// <param name="driverArchive">Driver archive for saving.</param>
        public void SaveDriverArchive(HttpPostedFileBase driverArchive)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // A null upload keeps the stored archive and its name.
                if (driverArchive != null)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // The whole stream is copied with the default buffer size. The new name
                        // is set only after the archive is stored.
                        driverArchive.InputStream.CopyTo(memoryStream);
                        DriverArchive = memoryStream.ToArray();
                    }

                    DriverArchiveName = driverArchive.FileName;
                    LogWriter.Warn("DriverArchiveName = " + DriverArchiveName);
                }
                else { LogWriter.Warn("driverArchive is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); throw; }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves release note document file in the model.
        /// </summary>
        /// <param name="releaseNote">Release note document for saving.</param>
        public void SaveReleaseNote(HttpPostedFileBase releaseNote)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // Same rules as SaveDriverArchive: null keeps the stored note, and failures are
                // logged and rethrown.
                if (releaseNote != null)
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        releaseNote.InputStream.CopyTo(memoryStream);
                        ReleaseNoteDocument = memoryStream.ToArray();
                    }

                    ReleaseNoteDocumentName = releaseNote.FileName;
                    LogWriter.Warn("ReleaseNoteDocumentName = " + ReleaseNoteDocumentName);
                }
                else { LogWriter.Warn("releaseNote is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); throw; }

            LogWriter.Trace("Exiting.");
        }
        #endregion
    }
}
