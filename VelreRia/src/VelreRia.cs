/*
 * Holds small shared helpers and data types: a string extension listing every non-overlapping
 * position of a substring, which FirmwareVersionFormat uses to find its before marker, and an
 * extension turning a product version type into a platform label. It also holds an entity keyed by
 * an integer id for a MAC address vendor id value and a data contract describing a custom button.
 * The helpers catch their own exceptions and fall back to an empty result.
 */
using RenriVel;
using ELLEVIOUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Runtime.Serialization;

namespace VelreRia
{
    // MyExtensions ...
    // MyExtensions ...
    // MyExtensions ...
    public static class MyExtensions
    {
        /// <summary>
        /// Get all indexes of the given substring
        /// </summary>
        /// <param name="str">String</param>
        /// <param name="value">Substring</param>
        public static List<int> AllIndexesOf(this string str, string value)
        {
            List<int> indexes = new List<int>();
            try
            {
                // An empty value would match at every index without the search ever advancing, so
                // null or empty values give an empty list instead.
                if (!String.IsNullOrEmpty(value))
                {
                    var index = 0;
                    for (;;)
                    {
                        // A null str throws here on the first pass; the catch then returns the
                        // still empty list.
                        index = str.IndexOf(value, index);
                        if (index == -1)
                            break;

                        indexes.Add(index);
                        // Skipping past the whole match keeps results non-overlapping: 'aaaa'
                        // searched for 'aa' gives 0 and 2, not 0, 1 and 2.
                        index += value.Length;
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return indexes;
        }

        public static string GetProductType(this ProductVersionTypes type)
        {
            try
            {
                // Only the four updater types have labels; any other value falls through to an
                // empty string.
                switch (type)
                {
                    case ProductVersionTypes.ELLEVIO_Updater_Mac:
                    {
                        return "(OS X)";
                    }

                    case ProductVersionTypes.ELLEVIO_Updater_Mac_Offline:
                    {
                        return "(OS X Offline)";
                    }

                    case ProductVersionTypes.ELLEVIO_Updater_Online:
                    {
                        return "(Windows)";
                    }

                    case ProductVersionTypes.ELLEVIO_Updater_Offline:
                    {
                        return "(Windows Offline)";
                    }
                }
            }
            catch (Exception ex)
            {
            }

            return string.Empty;
        }
    }

    // MacAddressVendorIdRange ...
    // MacAddressVendorIdRange ...
    // MacAddressVendorIdRange ...
    public class MacAddressVendorIdRange
    {
        /// <summary>
        /// MacAddressVendorId stays 0 with this constructor.
        /// </summary>
        public MacAddressVendorIdRange(string MacAddressVendorIdValueString)
        {
            this.MacAddressVendorIdValueString = MacAddressVendorIdValueString;
        }

        public MacAddressVendorIdRange(int MacAddressVendorId, string MacAddressVendorIdValueString)
        {
            this.MacAddressVendorId = MacAddressVendorId;
            this.MacAddressVendorIdValueString = MacAddressVendorIdValueString;
        }

        public MacAddressVendorIdRange()
        {
        }

        /// <summary>
        /// MacAddressVendorId
        /// </summary>
        [DataMember]
        [Key]
        public int MacAddressVendorId { get; set; }

        /// <summary>
        /// MacAddressVendorIdValueString
        /// </summary>
        [DataMember]
        public string MacAddressVendorIdValueString { get; set; }
    }

    // MisaniaButtonCustomData ...
    // MisaniaButtonCustomData ...
    // MisaniaButtonCustomData ...
    [DataContract]
    public class MisaniaButtonCustomData
    {
        /// <summary>
        /// MisaniaButtonId.
        /// </summary>
        [DataMember]
        public int MisaniaButtonId { get; set; }

        /// <summary>
        /// IsEnabled.
        /// </summary>
        [DataMember]
        public bool IsEnabled { get; set; }

        /// <summary>
        /// IsOnlyNumbersTextField
        /// </summary>
        [DataMember]
        public bool IsOnlyNumbersTextField { get; set; }

        /// <summary>
        /// Description.
        /// </summary>
        [DataMember]
        public string Description { get; set; }


        /// <summary>
        /// MisaniaButtonCustomData Constructor.
        /// </summary>
        /// <param name="misaniaButtonId">MisaniaButtonId</param>
        /// <param name="isEnabled">IsEnabled</param>
        /// <param name="description">Description</param>
        /// <param name="isOnlyNumbersTextField">IsOnlyNumbersTextField</param>
        public MisaniaButtonCustomData(int misaniaButtonId, bool isEnabled, string description, bool isOnlyNumbersTextField)
        {
            // This constructor takes every member; the data contract serializer creates instances
            // without calling it.
            this.MisaniaButtonId = misaniaButtonId;
            this.IsEnabled = isEnabled;
            this.Description = description;
            this.IsOnlyNumbersTextField = isOnlyNumbersTextField;
        }
    }
}
