/*
 * Holds one firmware release as a data-contract entity: its enabled, developer and custom flags,
 * download URLs, the raw DFU, erase, OTA and help-document bytes with their file names, a version
 * kept as a string, and version-interval lists kept as JSON text. The upload methods copy each
 * posted file's stream into a byte array and record its file name, logging failures instead of
 * rethrowing them. The external flash upload methods write into the linked ExternalFlashFirmware,
 * which must already be set. IsFirmwareNull checks that the files a bundle needs are present, and
 * the small content classes at the end only carry byte arrays and a hash.
 */
using RenriVel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using System.Text;
using System.IO;
using System.Web;
using ELLEVIOUtils;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace VelreRia
{
    /// <summary>
    /// IsReference makes the data-contract serializer write an instance that is reached more than
    /// once as a single object plus references to it, rather than repeating it.
    /// </summary>
    [DataContract(IsReference = true)]
    public class Firmware
    {
        #region Properties

        [DataMember]
        public int FirmwareId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string EraseName { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public bool IsDeveloperModeEnabled { get; set; }

        [DataMember]
        public bool IsCustomModeEnabled { get; set; }

        [DataMember]
        public string URLReleaseNote { get; set; }

        [DataMember]
        public string URLFirmwareFile { get; set; }

        /// <summary>
        /// The firmware file bytes are left out of data-contract output by IgnoreDataMember, while
        /// their names and the help-document bytes further down are serialized.
        /// </summary>
        [IgnoreDataMember]
        public byte[] DFUFile { get; set; }

        [IgnoreDataMember]
        public byte[] EraseFile { get; set; }

        [IgnoreDataMember]
        public byte[] OTAFile { get; set; }

        [DataMember]
        public string NameOTAFile { get; set; }

        [IgnoreDataMember]
        public byte[] OTAEraseFile { get; set; }

        [DataMember]
        public string NameOTAEraseFile { get; set; }

        /// <summary>
        /// Each size is null when the matching file is absent and otherwise its length in bytes,
        /// and NotMapped keeps it out of the database schema. Example: a 2048-byte DFUFile gives
        /// 2048, a null one gives null.
        /// </summary>
        [NotMapped]
        public int? DFUFileSize => DFUFile?.Length;

        [NotMapped]
        public int? EraseFileSize => EraseFile?.Length;

        [NotMapped]
        public int? OTAFileSize => OTAFile?.Length;

        [NotMapped]
        public int? OTAEraseFileSize => OTAEraseFile?.Length;

        /// <summary>
        /// The version is stored and serialized as this text. The Version property below converts
        /// to and from it.
        /// </summary>
        [DataMember]
        public string VersionString { get; set; }

        /// <summary>
        /// Not mapped: every read builds a new Version object from VersionString, so changing the
        /// returned object does not change the stored string.
        /// </summary>
        [NotMapped]
        public ELLEVIOUtils.Version Version
        {
            get => new ELLEVIOUtils.Version(VersionString);
            // Assigning null throws, because the setter reads StringVersion from the value.
            set => VersionString = value.StringVersion;
        }

        [DataMember]
        public string VersionIntervalsString { get; set; }

        [NotMapped]
        public ICollection<VersionInterval> VersionIntervals
        {
            // Every read deserializes VersionIntervalsString again, so items added to a returned
            // collection are kept only once the collection is assigned back through the setter,
            // which turns it into JSON.
            get => JsonHelper.DeserializeObject<ICollection<VersionInterval>>(VersionIntervalsString);
            set => VersionIntervalsString = JsonHelper.SerializeObject<ICollection<VersionInterval>>(value);
        }

        [DataMember]
        public string TwoStepIntervalsString { get; set; }

        [NotMapped]
        public ICollection<VersionInterval> TwoStepIntervals
        {
            // Uses the same JSON round trip as VersionIntervals, backed by TwoStepIntervalsString.
            get => JsonHelper.DeserializeObject<ICollection<VersionInterval>>(TwoStepIntervalsString);
            set => TwoStepIntervalsString = JsonHelper.SerializeObject<ICollection<VersionInterval>>(value);
        }

        /// <summary>
        /// The paths are not mapped, so they hold values only on this instance and are never
        /// stored.
        /// </summary>
        [NotMapped]
        public string FirmwareFilePath { get; set; }

        [NotMapped]
        public string EraseFilePath { get; set; }

        [DataMember]
        public virtual ICollection<CoreConfiguration> CoreConfigurations { get; set; }

        /// <summary>
        /// The error list and the select-list options below are not mapped; they are filled for
        /// views and are not saved.
        /// </summary>
        [NotMapped]
        public List<ErrorMessage> Error { get; set; }

        [NotMapped]
        public IList<SelectListItem> DeviceNamesForFirmwareItems { set; get; }

        [NotMapped]
        public IList<SelectListItem> CoreConfigurationsForFirmwareItems { set; get; }

        /// <summary>
        /// SaveEFFileBin, SaveOTAEFFile and SaveEFFileXuv write into this object but never create
        /// it, so it must be assigned before they are called.
        /// </summary>
        [DataMember]
        public virtual ExternalFlashFirmware ExternalFlashFirmware{ get; set; }

        [NotMapped]
        public IList<SelectListItem> ExternalFlashFileTypes { set; get; }

        [DataMember]
        public string NameMessageHelpDocumentConnect { set; get; }

        /// <summary>
        /// Unlike the firmware files above, the help-document bytes are data members and are
        /// serialized along with their names.
        /// </summary>
        [DataMember]
        public byte[] MessageHelpDocumentConnect { set; get; }

        [DataMember]
        public string NameMessageHelpDocumentAfterUpdate { set; get; }

        [DataMember]
        public byte[] MessageHelpDocumentAfterUpdate { set; get; }

        [DataMember]
        public string MessageVersionIntervalsString { get; set; }

        [NotMapped]
        public ICollection<VersionInterval> MessageVersionIntervals
        {
            // Uses the same JSON round trip as VersionIntervals, backed by
            // MessageVersionIntervalsString.
            get => JsonHelper.DeserializeObject<ICollection<VersionInterval>>(MessageVersionIntervalsString);
            set => MessageVersionIntervalsString = JsonHelper.SerializeObject<ICollection<VersionInterval>>(value);
        }

        #endregion

        #region Constructors

        public Firmware()
        {

        }

        #endregion

        #region Constructor

        /// <summary>
        /// Only the listed values are set. The OTA files, help documents, message intervals and
        /// flags other than IsEnabled keep their defaults. The Version and interval setters run
        /// here, so version must not be null and the intervals are stored as JSON at once.
        /// </summary>
        public Firmware(string name, string eraseName, 
            bool isEnabled, string urlReleaseNote, 
            string urlFirmwareFile, byte[] dfuFile, 
            byte[] eraseFile, ELLEVIOUtils.Version version,
            ICollection<VersionInterval> versionIntervals, 
            ICollection<VersionInterval> twoStepIntervals, 
            ICollection<CoreConfiguration> coreConfigurations, 
            ExternalFlashFirmware externalFlashFirmware)
        {
            Name = name;
            EraseName = eraseName;
            IsEnabled = isEnabled;
            URLReleaseNote = urlReleaseNote;
            URLFirmwareFile = urlFirmwareFile;
            DFUFile = dfuFile;
            EraseFile = eraseFile;
            Version = version;
            VersionIntervals = versionIntervals;
            TwoStepIntervals = twoStepIntervals;
            CoreConfigurations = coreConfigurations;
            ExternalFlashFirmware = externalFlashFirmware;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks firmware files for containing in bundle.
        /// </summary>
        /// <param name="firmware">Firmware for checking</param>
        /// <returns>Returns true if any file isn't containing in bundle.</returns>
        public static bool IsFirmwareNull(Firmware firmware)
        {
            LogWriter.Trace("Entering..");
            // Returns true when the firmware is null, has no DFU bytes, or names an erase file
            // whose bytes are missing; an empty EraseName means no erase file is expected.
            // Example: DFUFile set, EraseName "e.dfu" and EraseFile null gives true, and the same
            // with an empty EraseName gives false.
            if (firmware?.DFUFile == null ||
                (!string.IsNullOrEmpty(firmware.EraseName) &&
                firmware.EraseFile == null)                
                )
            {
                LogWriter.Debug("return true");
                LogWriter.Trace("Exiting.");
                return true;
            }
            LogWriter.Debug("return false");
            LogWriter.Trace("Exiting.");
            return false;
        }

        /// <summary>
        /// Saves firmware file in the model.
        /// </summary>
        /// <param name="firmwareFile">Firmware file for saving.</param>
        public void SaveFirmwareFile(HttpPostedFileBase firmwareFile)
        {
            LogWriter.Trace("Entering..");
            // Exceptions are logged and not rethrown, unlike Driver's upload methods, so a caller
            // cannot tell from the call that the save failed.
            try
            {
                // A null upload leaves Name and DFUFile unchanged.
                if (firmwareFile != null)
                {
                    // Name is replaced by the upload's file name before the bytes are read, so if
                    // copying fails the new name stays paired with the previous DFUFile.
                    Name = firmwareFile.FileName;
                    LogWriter.Warn("firmwareFile Name = " + Name);

                    using (var memoryStream = new MemoryStream())
                    {
                        // CopyTo reads from the stream's current position to its end, so the whole
                        // upload is captured only if nothing has read the stream before.
                        firmwareFile.InputStream.CopyTo(memoryStream);
                        DFUFile = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("firmwareFile is null"); }

            }
            catch (Exception ex){LogWriter.Error(LogWriter.GetExceptionString(ex));}

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves firmware file toi the model.
        /// </summary>
        /// <param name="firmwareOTAFile">Firmware file for saving.</param>
        public void SaveOTAFirmwareFile(HttpPostedFileBase firmwareOTAFile)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (firmwareOTAFile != null)
                {
                    // Follows the same steps as SaveFirmwareFile, but stores the name in
                    // NameOTAFile and the bytes in OTAFile, leaving Name as it is.
                    NameOTAFile = firmwareOTAFile.FileName;
                    LogWriter.Warn("firmwareFile Name = " + Name);

                    using (var memoryStream = new MemoryStream())
                    {
                        firmwareOTAFile.InputStream.CopyTo(memoryStream);
                        OTAFile = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("firmwareFile is null"); }

            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves erase file in the model.
        /// </summary>
        /// <param name="eraseFile">Erase file for saving.</param>
        public void SaveEraseFile(HttpPostedFileBase eraseFile)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (eraseFile != null)
                {
                    // Setting EraseName also makes IsFirmwareNull require EraseFile, which the
                    // next lines fill.
                    EraseName = eraseFile.FileName;
                    LogWriter.Warn("EraseName Name = " + EraseName);

                    using (var memoryStream = new MemoryStream())
                    {
                        eraseFile.InputStream.CopyTo(memoryStream);
                        EraseFile = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("eraseFile is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves OTA erase file in the model.
        /// </summary>
        /// <param name="OTAEraseFile">OTA Erase file for saving.</param>
        public void SaveOTAEraseFile(HttpPostedFileBase OTAEraseFile)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (OTAEraseFile != null)
                {
                    NameOTAEraseFile = OTAEraseFile.FileName;
                    LogWriter.Warn("OTAEraseFile Name = " + OTAEraseFile?.ToString());

                    using (var memoryStream = new MemoryStream())
                    {
                        OTAEraseFile.InputStream.CopyTo(memoryStream);
                        // The this qualifier is needed because the parameter has the same name as
                        // the property. Without it the byte array would be assigned to the
                        // parameter, which does not compile.
                        this.OTAEraseFile = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("OTAEraseFile is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves external flash bin file in the model.
        /// </summary>
        /// <param name="externalFlashFile">External flash file for saving.</param>
        public void SaveEFFileBin(HttpPostedFileBase externalFlashFile)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (externalFlashFile != null)
                {
                    // If ExternalFlashFirmware is null this access throws; the catch logs it and
                    // nothing is saved.
                    ExternalFlashFirmware.Name = externalFlashFile.FileName;
                    LogWriter.Warn("ExternalFlashFirmwareName Name = " + EraseName);

                    using (var memoryStream = new MemoryStream())
                    {
                        externalFlashFile.InputStream.CopyTo(memoryStream);
                        ExternalFlashFirmware.ExternalFlashFile = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("externalFlashFirmware is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves OTA External flash file in the model.
        /// </summary>
        /// <param name="OTAexternalFlashFile">OTA External flash file for saving.</param>
        public void SaveOTAEFFile(HttpPostedFileBase OTAexternalFlashFile)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (OTAexternalFlashFile != null)
                {
                    // Fills the OTA name and bytes on the same ExternalFlashFirmware instance that
                    // SaveEFFileBin uses.
                    ExternalFlashFirmware.NameOTAExternalFlashFile = OTAexternalFlashFile.FileName;
                    LogWriter.Warn("OTAexternalFlashFile Name = " + EraseName);

                    using (var memoryStream = new MemoryStream())
                    {
                        OTAexternalFlashFile.InputStream.CopyTo(memoryStream);
                        ExternalFlashFirmware.OTAExternalFlashFile = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("OTAexternalFlashFile is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves external flash xuv file in the model.
        /// </summary>
        /// <param name="externalFlashFile">External flash file for saving.</param>
        public void SaveEFFileXuv(HttpPostedFileBase externalFlashFile)
        {
            // Unlike the other save methods this one has no try/catch and no null check, so a null
            // upload or a missing ExternalFlashFirmware throws to the caller.
            StringBuilder sb = new StringBuilder();
            byte[] result;
            byte[] array;
            string xuvFileContent;

            using (var memoryStream = new MemoryStream())
            {
                externalFlashFile.InputStream.CopyTo(memoryStream);
                // The array keeps the raw upload bytes, which supply the result length and the
                // trailing 16 bytes below.
                array = memoryStream.ToArray();
                externalFlashFile.InputStream.CopyTo(memoryStream, (int)externalFlashFile.InputStream.Length - 16); ;
                // The buffered bytes are decoded as ASCII so the XUV lines can be matched as text.
                xuvFileContent = Encoding.ASCII.GetString(memoryStream.ToArray());
            }
            // Multiline makes ^ match at each line start. A line matches when it begins with @,
            // six hex digits and one or more spaces, and group 1 captures the next four hex
            // digits. Example: "@00001A 12ab" captures "12ab".
            Regex rx = new Regex("^@[0-9a-fA-F]{6} +([0-9a-fA-F]{4})", RegexOptions.Multiline);

            MatchCollection matches = rx.Matches(xuvFileContent);

            // Each captured word is written as two two-character groups, each followed by a space.
            // Example: captures "12ab" and "34cd" build "12 ab 34 cd ".
            foreach (Match item in matches)
            {
                string sequence = item.Groups[1].ToString();
                int j = 1;
                foreach (char ch in sequence)
                {
                    if (j % 2 != 0)
                    {
                        sb.Append(ch);
                        j++;
                    }
                    else
                    {
                        sb.Append(ch);
                        sb.Append(" ");
                        j++;
                    }
                }
            }
            // Drops the trailing space. With no matching line the builder is empty and Remove(-1,
            // 1) throws ArgumentOutOfRangeException.
            sb.Remove(sb.Length - 1, 1);
            // The result is as long as the upload, and bytes not written below stay zero.
            result = new byte[array.Length];
            // The converted text goes to the start of the result; Array.Copy throws if it is
            // longer than the upload.
            Array.Copy(sb.ToString().ToByteArray(), 0, result, 0, sb.ToString().ToByteArray().Length);
            // The upload's last 16 bytes are copied unchanged into the result's last 16 positions,
            // overwriting any converted bytes there. An upload shorter than 16 bytes gives a
            // negative offset, and Array.Copy throws.
            Array.Copy(array, array.Length - 16, result, result.Length - 16, 16);
            // ToArray on the array returns a new copy, so the stored bytes do not share the local
            // result array.
            ExternalFlashFirmware.ExternalFlashFile = result.ToArray();          
        }

        /// <summary>
        /// Saves message file in the model.
        /// </summary>
        /// <param name="messageHelpFile">Message help file for saving.</param>
        public void SaveMessageDocumentConnectFile(HttpPostedFileBase messageHelpFile)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // A null upload keeps the stored document and name.
                if (messageHelpFile != null)
                {
                    // As in SaveFirmwareFile, the name is set before the bytes are read, and
                    // failures are logged rather than rethrown.
                    NameMessageHelpDocumentConnect = messageHelpFile.FileName;
                    LogWriter.Debug($"DFUHelpDocumentName = {NameMessageHelpDocumentConnect}");

                    using (var memoryStream = new MemoryStream())
                    {
                        messageHelpFile.InputStream.CopyTo(memoryStream);
                        MessageHelpDocumentConnect = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("iconFile is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Saves message file in the model.
        /// </summary>
        /// <param name="messageHelpFile">Message help file for saving.</param>
        public void SaveMessageDocumentAfterUpdateFile(HttpPostedFileBase messageHelpFile)
        {
            LogWriter.Trace("Entering..");
            try
            {
                if (messageHelpFile != null)
                {
                    // Follows the same steps as SaveMessageDocumentConnectFile, writing the
                    // after-update name and document instead.
                    NameMessageHelpDocumentAfterUpdate = messageHelpFile.FileName;
                    LogWriter.Debug($"DFUHelpDocumentName = {NameMessageHelpDocumentAfterUpdate}");

                    using (var memoryStream = new MemoryStream())
                    {
                        messageHelpFile.InputStream.CopyTo(memoryStream);
                        MessageHelpDocumentAfterUpdate = memoryStream.ToArray();
                    }
                }
                else { LogWriter.Warn("iconFile is null"); }
            }
            catch (Exception ex) { LogWriter.Error(LogWriter.GetExceptionString(ex)); }

            LogWriter.Trace("Exiting.");
        }

        /// <summary>
        /// Reads Lines.
        /// </summary>
        /// <param name="stream"></param>
        /// <returns></returns>
        private IEnumerable<string> ReadLines(StreamReader stream)
        {
            // Lazily splits the reader's text at CR LF pairs, and each line is produced only as
            // the caller iterates.
            StringBuilder sb = new StringBuilder();
            int symbol = stream.Peek();
            while (symbol != -1)
            {
                symbol = stream.Read();

                // Only a CR followed by LF ends a line, and both characters are consumed; a lone
                // CR or LF stays in the line text. Example: "a\r\nb\nc" yields "a" first, with
                // "b\nc" left in the remaining text.
                if (symbol == '\r' && stream.Peek() == '\n')
                {
                    stream.Read();
                    string oReturn = sb.ToString();
                    sb.Clear();
                    yield return oReturn;
                }
                else
                {
                    sb.Append((char)symbol);
                }
            }
            // The text after the last CR LF is yielded once the reader is exhausted, so input with
            // no CR LF comes back as a single string.
            yield return sb.ToString();
        }

        #endregion

    }

    #region FirmwareContent
    /// <summary>
    /// Converts firmware content of different types.
    /// </summary>
    public class FirmwareContent
    {
        /// <summary>
        /// Dfu.
        /// </summary>
        public byte[] Dfu { get; set; }

        /// <summary>
        /// Erase.
        /// </summary>
        public byte[] Erase { get; set; }

        /// <summary>
        /// External flash.
        /// </summary>
        public byte[] EF { get; set; }

        /// <summary>
        /// Hash.
        /// </summary>
        public byte[] HashResult { get; set; }

    }
    #endregion

    #region FirmwareContentMAC
    /// <summary>
    /// Converts firmware content of different types.
    /// </summary>
    public class FirmwareContentMAC
    {
        /// <summary>
        /// Dfu.
        /// </summary>
        public byte[] Dfu { get; set; }

        /// <summary>
        /// Erase.
        /// </summary>
        public byte[] Erase { get; set; }
    }
    #endregion

    #region FirmwareContentOTAFileAndroid
    /// <summary>
    /// Converts firmware content of different types.
    /// </summary>
    public class FirmwareContentOTAFileAndroid
    {
        /// <summary>
        /// OTAErase.
        /// </summary>
        public byte[] OTAFile { get; set; }

        /// <summary>
        /// Hash.
        /// </summary>
        public byte[] HashResult { get; set; }
    }
    #endregion

    #region FirmwareContentOTAEraseAndroid
    /// <summary>
    /// Converts firmware content of different types.
    /// </summary>
    public class FirmwareContentOTAEraseAndroid
    {
        /// <summary>
        /// OTAErase.
        /// </summary>
        public byte[] OTAErase { get; set; }

        /// <summary>
        /// Hash.
        /// </summary>
        public byte[] HashResult { get; set; }
    }
    #endregion

    #region FirmwareContentOTAExternalFlashAndroid
    /// <summary>
    /// Converts firmware content of different types.
    /// </summary>
    public class FirmwareContentOTAExternalFlashAndroid
    {
        /// <summary>
        /// OTA External Flash.
        /// </summary>
        public byte[] OTAExternalFlash { get; set; }

        /// <summary>
        /// Hash.
        /// </summary>
        public byte[] HashResult { get; set; }
    }
    #endregion

}
