using System;
using System.IO;

namespace ObsaRio.ELLEVIOStructures
{
    /// <summary>A plain binary firmware image: a readable, non-empty .bin file.</summary>
    public static class BINFileStructure
    {
        public static bool IsBinFile(string file)
        {
            return File.Exists(file)
                && string.Equals(Path.GetExtension(file), ".bin", StringComparison.OrdinalIgnoreCase)
                && new FileInfo(file).Length > 0;
        }
    }
}
