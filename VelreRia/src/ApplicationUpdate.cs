/*
 * Update record serialized as a data contract. It pairs a product type, critical flag and message,
 * an update URL, and a version string exposed as a Version object. An uploaded release-note file
 * is kept as bytes with its name. Unmapped properties supply enum-based select lists and view
 * data, and the rollout fields are kept out of serialization.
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
    [DataContract(IsReference = true)]
    public class ApplicationUpdate
    {

        [DataMember]
        public int ApplicationUpdateId { get; set; }

        [DataMember]
        public ProductVersionTypes ProductVersionType { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public bool IsCritical { get; set; }

        [DataMember]
        public string CriticalMessage { get; set; }

        [DataMember]
        public string URLApplicationUpdate { get; set; }

        [DataMember]
        public string VersionString { get; set; }

        /// <summary>
        /// A new Version is parsed from VersionString on each read. Assigning stores only
        /// value.StringVersion, so the string is the single stored form.
        /// </summary>
        [NotMapped]
        public ELLEVIOUtils.Version Version
        {
            get { return new ELLEVIOUtils.Version(this.VersionString); }
            set { this.VersionString = value.StringVersion; }
        }

        [DataMember]
        public byte[] ReleaseNoteDocument { get; set; }

        [DataMember]
        public string ReleaseNoteDocumentName { get; set; }

        /// <summary>
        /// Held separately from ProductVersionType and typed with the enum that has an Android
        /// variant; it has its own select list below.
        /// </summary>
        [DataMember]
        public ProductVersionTypesWithAndroid ProductVersionTypeWithAndroid { get; set; }

        [DataMember]
        public virtual ICollection<OS> OperatingSystems { get; set; }

        /// <summary>
        /// IgnoreDataMember keeps both rollout fields out of the data contract, so an instance
        /// deserialized from it has false and 0 here.
        /// </summary>
        [IgnoreDataMember]
        public bool GradualRolloutEnabled { get; set; }

        [IgnoreDataMember]
        public int GradualRolloutValue { get; set; }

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
        /// Built like ProductVersionTypesOptions from ProductVersionTypesWithAndroid: each item's
        /// Text and Value are the member name, and none is selected.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> ProductVersionTypesOptionsWithAndroid
        {
            get
            {
                return ((ProductVersionTypesWithAndroid[])Enum.GetValues(typeof(ProductVersionTypesWithAndroid))).Cast<Enum>()
                    .Select(v => new SelectListItem()
                    {
                        Selected = false,
                        Text = v.ToString(),
                        Value = v.ToString()
                    }).ToList();
            }
        }

        /// <summary>
        /// Filled by the caller and never serialized, since it has no DataMember.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> OperatingSystemsItems { get; set; }

        [NotMapped]
        public List<ErrorMessage> Error { get; set; }

        public ApplicationUpdate() { }

        /// <summary>
        /// Stores an uploaded release note. A null upload keeps the existing note, and exceptions
        /// are logged and rethrown.
        /// </summary>
        public void SaveReleaseNoteDocument(HttpPostedFileBase releaseNoteDocument)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (releaseNoteDocument != null)
                {
                    // The name is assigned after the bytes, so a failed copy keeps the previous
                    // name with the previous content.
                    using (var target = new MemoryStream())
                    {
                        releaseNoteDocument.InputStream.CopyTo(target);
                        // Replaces any earlier note with an array sized exactly to the uploaded
                        // content.
                        this.ReleaseNoteDocument = target.ToArray();
                    }
                    ReleaseNoteDocumentName = releaseNoteDocument.FileName;
                    LogWriter.Debug("ReleaseNoteDocumentName = " + releaseNoteDocument.FileName);
                }
                else
                {
                    LogWriter.Warn("releaseNoteDocument is null");
                }
            }
            catch (Exception e)
            {
                LogWriter.Error(LogWriter.GetExceptionString(e));
                // Rethrown unchanged after logging, so the Exiting trace is skipped.
                throw;
            }
            LogWriter.Trace("Exiting.");
        }

    }
}
