/*
 * Holds one product installation record: the version kind, version, name and install time. The
 * constructor copies the arguments unchecked, so nulls pass through as given, and every property
 * stays publicly writable afterwards.
 */
using ELLEVIOUtils;

// This class reflects the Product Install Statistics stored in each product installation.

namespace VelreRia.Statistics
{
    public class ELLEVIOProductInstall
    {
        public ProductVersionTypes ProductVersionType { get; set; }

        public Version ProductVersion { get; set; }

        public string ProductName { get; set; }

        public System.DateTime ProductInstallDateTime { get; set; }

        public ELLEVIOProductInstall(ProductVersionTypes productVersionType, Version productVersion, string productName, System.DateTime productInstallDateTime)
        {
            ProductVersionType = productVersionType;
            ProductVersion = productVersion;
            ProductName = productName;
            ProductInstallDateTime = productInstallDateTime;
        }
    }
}
