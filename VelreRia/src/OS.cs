/*
 * Describes an operating system entry by name, major and minor version and OSType, linked to
 * drivers, application settings and application updates through virtual navigation collections.
 * OSTypes turns every OSType member into a select-list item for views and is not stored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;
using System.Runtime.Serialization;
using System.Web.Mvc;
using System.Xml.Serialization;

namespace VelreRia
{
    /// <summary>
    /// Operating systems.
    /// </summary>
    [DataContract(IsReference = true)]
    public class OS
    {
        #region Properties
        [DataMember]
        public int OSId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public int MajorVersion { get; set; }

        [DataMember]
        public int MinorVersion { get; set; }

        [DataMember]
        public OSType OSType { get; set; }

        /// <summary>
        /// Drivers is the other side of Driver.OperatingSystems, and both collections are virtual
        /// so Entity Framework can override them.
        /// </summary>
        [DataMember]
        public virtual ICollection<Driver> Drivers { get; set; }

        [DataMember]
        public virtual ICollection<ApplicationSettings> ApplicationsSettings { get; set; }

        [DataMember]
        public virtual ICollection<ApplicationUpdate> ApplicationUpdates { get; set; }

        [NotMapped]
        public IList<SelectListItem> OSTypes
        {
            get
            {
                // Each enum member becomes one item whose text and value are its name, with none
                // preselected, and a new list is built on every read.
                return Enum.GetValues(typeof(OSType))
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


        #endregion

        #region Constructors

        public OS()
        {
          
        }

        /// <summary>
        /// OSId is not set here and keeps its default of 0; the drivers argument is a List, stored
        /// as an ICollection.
        /// </summary>
        public OS(string name, int majorVersion, int minorVersion, 
            OSType osType, 
            List<Driver> drivers, 
            ICollection<ApplicationSettings> applicationsSettings, 
            ICollection<ApplicationUpdate> applicationUpdates)
        {
            Name = name;                                    
            MajorVersion = majorVersion;
            MinorVersion = minorVersion;
            OSType = osType;            
            Drivers = drivers;
            ApplicationsSettings = applicationsSettings;
            ApplicationUpdates = applicationUpdates;
        }

        #endregion
    }
}
