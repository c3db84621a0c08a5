using RenriVel;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Mvc;


namespace VelreRia
{
    /// <summary>
    /// ExternalFlashFirmware.
    /// </summary>
    [DataContract(IsReference = true)]
    public class ExternalFlashFirmware
    {
        /// <summary>
        /// External flash firmware id.
        /// </summary>
        [DataMember]
        public int ExternalFlashFirmwareId { get; set; }

        /// <summary>
        /// Firmware id.
        /// </summary>
        [ForeignKey("Firmware")]
        [DataMember]
        [Key]
        public int FirmwareId { get; set; }

        /// <summary>
        /// Name.
        /// </summary>
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Name of the OTA file.
        /// </summary>
        [DataMember]
        public string NameOTAExternalFlashFile { get; set; }

        /// <summary>
        /// Is enabled.
        /// </summary>
        [DataMember]
        public bool IsEnabled { get; set; }


        /// <summary>
        /// Url release note.
        /// </summary>
        [DataMember]
        public string URLReleaseNote { get; set; }

        /// <summary>
        /// External flash file.
        /// </summary>
        [IgnoreDataMember]
        public byte[] ExternalFlashFile { get; set; }

        /// <summary>
        /// OTA external flash file.
        /// </summary>
        [IgnoreDataMember]
        public byte[] OTAExternalFlashFile { get; set; }


        /// <summary>
        /// External flash file type.
        /// </summary>
        [DataMember]
        public string ExternalFlashFileType { get; set; }

        /// <summary>
        /// Is PSKeyEF configured.
        /// </summary>
        [DataMember]
        public bool IsPSKeyEFConfigured { get; set; }

        /// <summary>
        /// PSKey EF.
        /// </summary>
        [DataMember]
        public int PSKeyEF { get; set; }

        /// <summary>
        /// EF chip version.
        /// </summary>
        [DataMember]
        public string EFChipVersion { get; set; }

        /// <summary>
        /// Is PSKey EF version configured.
        /// </summary>
        [DataMember]
        public bool IsPSKeyEFVersionConfigured { get; set; }

        /// <summary>
        /// PSKey EF version.
        /// </summary>
        [DataMember]
        public int PSKeyEFVersion { get; set; }

        /// <summary>
        /// PSKey EF version word shift.
        /// </summary>
        [DataMember]
        public int PSKeyEFVersionWordShift { get; set; }

        /// <summary>
        /// EFVersion.
        /// </summary>
        [DataMember]
        public int EFVersion { get; set; }

        /// <summary>
        /// Dependencies for entity framework.
        /// </summary>
        public virtual Firmware Firmware { get; set; }


        /// <summary>
        /// Gets options from configuration methods of external flash.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> ConfigurationMethodsOptions
        {
            // Builds one option per ConfigurationMethod member, with Text and Value both set to
            // the member name. A posted value therefore binds back by name rather than by number,
            // and no option is preselected.
            get
            {
                // A new list is built on every read, so marking an item selected in it changes
                // nothing stored. Enum.GetValues orders members by their numeric value, not by
                // declaration order.
                return Enum.GetValues(typeof(ConfigurationMethod))
                .Cast<Enum>()
                .Select(v => new SelectListItem
                {
                    Selected = false,
                    Text = v.ToString(),
                    Value = v.ToString()
                })
                .ToList();
            }
        }


        /// <summary>
        /// Gets options from configuration methods of external flash for EF.
        /// </summary>
        [NotMapped]
        public IList<SelectListItem> ConfigurationTypesOptionsEF
        {
            // Built the same way from ConfigurationTypeEF. The view has to mark the current value
            // as selected itself.
            get
            {
                return Enum.GetValues(typeof(ConfigurationTypeEF))
                .Cast<Enum>()
                .Select(v => new SelectListItem
                {
                    Selected = false,
                    Text = v.ToString(),
                    Value = v.ToString()
                })
                .ToList();
            }
        }
    }
}
