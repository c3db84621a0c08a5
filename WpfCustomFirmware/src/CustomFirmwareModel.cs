/*
 * Holds the custom firmware settings in one shared object, reached through Instance, which creates
 * it on the first read. The members marked DataMember are the ones filled when the view model
 * deserializes a decrypted JSON description into a separate object of this type. KeyPath,
 * CustomFirmwareFilePath and IsEnabledEncryption carry no DataMember, so the JSON never fills
 * them. The computed properties derive sizes and enablement from the stored path and byte arrays,
 * and Reset returns every settable member to its default.
 */
using System;
using System.Runtime.Serialization;

namespace WpfCustomFirmware
{
    [DataContract]
    public class CustomFirmwareModel
    {
        [DataMember]
        static CustomFirmwareModel _Instance = null;

        /// <summary>
        /// Creates the object on first access and returns that same object on every later access,
        /// so all readers share one set of settings.
        /// </summary>
        [DataMember]
        public static CustomFirmwareModel Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new CustomFirmwareModel();
                }
                return _Instance;
            }
        }

        [DataMember]
        public string DeviceName { get; set; }

        [DataMember]
        public string FirmarePath { get; set; }

        [DataMember]
        public string ErasePath { get; set; }

        [DataMember]
        public string EFPath { get; set; }

        [DataMember]
        public byte[] DFUFile { get; set; }

        [DataMember]
        public byte[] EFFile { get; set; }

        [DataMember]
        public byte[] EraseFile { get; set; }

        /// <summary>
        /// Byte count of the firmware image, or null when no image is loaded; for example, a
        /// 4096-byte DFUFile gives 4096.
        /// </summary>
        public int? DFUFileSize
        {
            get
            {
                if (DFUFile == null)
                {
                    return null;
                }
                else
                {
                    return DFUFile.Length;
                }
            }
        }

        /// <summary>
        /// Same rule as DFUFileSize, applied to EraseFile.
        /// </summary>
        public int? EraseFileSize
        {
            get
            {
                if (EraseFile == null)
                {
                    return null;
                }
                else
                {
                    return EraseFile.Length;
                }
            }
        }

        [DataMember]
        public string VersionString { get; set; }

        public bool IsEnabledEncryption { get; set; }

        /// <summary>
        /// Depends only on FirmarePath, so it reports true even while DFUFile is still null.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                //Custom firmware is enabled only if firmware file had been set. 
                //EF and Erase are optional.
                if (string.IsNullOrEmpty(FirmarePath))
                {
                    return false;
                }

                return true;
            }

        }

        /// <summary>
        /// Checks the loaded EFFile bytes, not EFPath, so a path with no loaded bytes still counts
        /// as disabled.
        /// </summary>
        public bool IsEnabledEF
        {
            get
            {
                if (EFFile == null)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Paths of the key file and package file that were last saved, kept so the dialog can show
        /// them again.
        /// </summary>
        public string KeyPath { get; set; }

        public string CustomFirmwareFilePath { get; set; }

        [DataMember]
        public Int32 PSKeyEF { get; set; }

        [DataMember]
        public Boolean IsPSKeyEFConfigured { get; set; }

        [DataMember]
        public String efChipVersion { get; set; }

        [DataMember]
        public int PSKeyVersion { get; set; }

        [DataMember]
        public Boolean IsPSKeyEFVersionConfigured { get; set; }

        [DataMember]
        public int wordShift { get; set; }

        [DataMember]
        public int version { get; set; }

        /// <summary>
        /// Clears the fields of the shared object itself and keeps Instance pointing at the same
        /// object.
        /// </summary>
        public void Reset()
        {
            DeviceName = null;
            FirmarePath = null;
            ErasePath = null;
            EFPath = null;
            DFUFile = null;
            EFFile = null;
            EraseFile = null;
            VersionString = null; ;
            IsEnabledEncryption = false;
            KeyPath = null;
            CustomFirmwareFilePath = null;
            PSKeyEF = 0;
            IsPSKeyEFConfigured = false;
            efChipVersion = null;
            PSKeyVersion = 0;
            IsPSKeyEFVersionConfigured = false;
            wordShift = 0;
            version = 0;
        }
    }
}
