/*
 * Recognises a firmware ZIP package by an info.xml entry at its root, then reads the product name,
 * target USB product IDs and version from that file's root element. IsAirohaZipFile is the cheap
 * gate. Each Parse method reopens the archive through ExtractXmlInfo, which loads info.xml into
 * memory, so nothing is cached between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Ionic.Zip;
using ELLEVIOUtils;

namespace Updater.Common
{
    public class AirohaZipFileParser
    {
        private static readonly string InfoXmlName = "info.xml";
        private static readonly string VersionPropertyName = "version";
        private static readonly string ProductNamePropertyName = "productName";
        private static readonly string TargetUsbPidsNodeName = "targetUsbPids";
        private static readonly string TargetUsbPidsElementNodeName = "usbPid";

        /// <summary>
        /// Check if provided file is Airoha ZIP file format
        /// </summary>
        /// <param name="zipFwFilePath"></param>
        /// <returns></returns>
        public static bool IsAirohaZipFile(string zipFwFilePath)
        {
            // Both library checks run before ZipFile.Read, so a non-ZIP file, or one whose
            // structure the library rejects, returns false instead of reaching the read.
            if (ZipFile.IsZipFile(zipFwFilePath) == false)
            {
                return false; // Not even a ZIP file
            }

            if (ZipFile.CheckZip(zipFwFilePath) == false)
            {
                return false; // Not a valid ZIP file
            }

            // Only check for info.xml existence. If there is no hex file that will be detectable from the SDK
            using var zip = ZipFile.Read(zipFwFilePath);
            // Entry names include their folder path, so only an info.xml at the archive root
            // matches, in any letter case. For example, "INFO.XML" matches but "firmware/info.xml"
            // does not.
            return zip.Entries.FirstOrDefault(e => e.FileName.Equals(InfoXmlName, StringComparison.InvariantCultureIgnoreCase)) != null; // Valid ZIP file without info.xml is not Airoha
        }

        public static (string? productName, IEnumerable<int>? pids) ParseProductNameAndPids(string zipFwFilePath)
        {
            var xml = ExtractXmlInfo(zipFwFilePath);

            string? name = xml?.Root?.Attribute(ProductNamePropertyName)?.Value;
            // A missing, empty or whitespace-only productName attribute yields null, as does a
            // missing info.xml.
            name = string.IsNullOrWhiteSpace(name) ? null : name;

            // Only the first targetUsbPids element at any depth is used, and only its direct
            // usbPid children. The sequence is lazy: each hex text is parsed when the caller
            // enumerates it, so parse errors surface there. It is null when info.xml or
            // targetUsbPids is absent, and empty when that element has no usbPid children.
            var pids = xml?.Root?.Descendants(TargetUsbPidsNodeName).FirstOrDefault()?.Elements(TargetUsbPidsElementNodeName).Select(e => ProductIdExtensions.ParsePidIntFromHex(e.Value));

            return (name, pids);
        }

        public static string? ParseTargetVersion(string zipFwFilePath)
        {
            var xml = ExtractXmlInfo(zipFwFilePath);

            var version = xml?.Root?.Attribute(VersionPropertyName)?.Value;
            if (!string.IsNullOrWhiteSpace(version))
            {
                return version;
            }

            return null;
        }

        /// <summary>
        /// Returns null when there is no root-level info.xml. A malformed info.xml throws from
        /// XDocument.Load.
        /// </summary>
        private static XDocument? ExtractXmlInfo(string zipFwFilePath)
        {
            using var zip = ZipFile.Read(zipFwFilePath);
            var infoXml = zip.Entries.FirstOrDefault(e => e.FileName.Equals(InfoXmlName, StringComparison.InvariantCultureIgnoreCase));
            if (infoXml != null)
            {
                using var ms = new MemoryStream();
                infoXml.Extract(ms);
                // Extract leaves the position at the end of the stream, so without this rewind the
                // reader would find no content.
                ms.Seek(0, SeekOrigin.Begin);

                // A DTD causes an exception instead of being processed, no external resources are
                // resolved, and whitespace-only text nodes are dropped.
                var readerSettings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
                using var reader = XmlReader.Create(ms, readerSettings);
                return XDocument.Load(reader);
            }
            return null;
        }
    }
}
