/*
 * Describes configuration options for display: each option has a name, description, link and a
 * sorted set of named values, and a static class holds two fixed option names.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;

namespace VelreRia
{
    public class ConfigOptionValueDescription:IComparable
    {
        public string Name;
        public string Description;
        /// <summary>
        /// Orders values by Name with ordinal comparison, so a SortedSet treats two values with the
        /// same Name as duplicates; comparing with null or any other type throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            var other = obj as ConfigOptionValueDescription;
            if (other != null)
                return string.Compare(Name, other.Name, StringComparison.Ordinal);
            throw new ArgumentException("Object is not a ConfigOptionValueDescription");
        }
    }
    public class ConfigOptionDescription
    {
        public string Name;
        public string Description;
        public string Link;
        public SortedSet<ConfigOptionValueDescription> Options;

        public ConfigOptionDescription(string name, string description, string url, SortedSet<ConfigOptionValueDescription> options = null)
        {
            Name = name;
            Description = description;
            Link = url;
            // A null options argument gives an empty set, so Add can call Options without a null
            // check.
            Options = options??new SortedSet<ConfigOptionValueDescription>();
        }

        /// <summary>
        /// Returns false only for a null option or a caught exception; a value whose Name is
        /// already present is not added by the set, yet Add still returns true.
        /// </summary>
        public bool Add(ConfigOptionValueDescription option)
        {
            try
            {
                if (option != null)
                {
                    Options.Add(option);
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                RenriVel.LogWriter.Error("Exception caught while adding an option "+option?.Name+":"+option?.Description+" to ConfigOptionDescription");
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(e));
                return false;
            }
        }
    }
    public static class ConfigurationDefinitions
    {
        /// <summary>
        /// Option key that ConfigurationsContainer compares against to match on MisaniaButtonName
        /// rather than a device option.
        /// </summary>
        public static readonly string DefaultBPButtonConfigName = "BlueMisania Button Mode";
        public static readonly string DefaultPSKeysName = "Factory Settings";
    }
}
