using System.IO;
using Ionic.Zip;
using System.Linq;
using System.Text.RegularExpressions;

namespace ObsaRio.ELLEVIOStructures
{
    /// <summary>
    /// The firmware package of the Airoha HID devices: a zip archive whose entry names, or file
    /// name, carry the version that the package installs.
    /// </summary>
    public static class AirohaZipFileStructure
    {
        private static readonly Regex VersionPattern = new Regex(@"\d+(\.\d+)+");

        public static bool IsZipFile(string file)
        {
            if (!File.Exists(file))
                return false;
            using (var stream = File.OpenRead(file))
            {
                var header = new byte[4];
                return stream.Read(header, 0, 4) == 4 && header[0] == 'P' && header[1] == 'K' && header[2] == 3 && header[3] == 4;
            }
        }

        /// <summary>The first version found in the entry names, then in the file name; null when none.</summary>
        public static string ParseTargetVersion(string file)
        {
            try
            {
                using (var archive = ZipFile.Read(file))
                {
                    var match = archive.Entries.Select(e => VersionPattern.Match(e.FileName)).FirstOrDefault(m => m.Success)
                        ?? VersionPattern.Match(Path.GetFileNameWithoutExtension(file));
                    return match.Success ? match.Value : null;
                }
            }
            catch (IOException)
            {
                return null;
            }
            catch (ZipException)
            {
                return null;
            }
        }
    }
}
