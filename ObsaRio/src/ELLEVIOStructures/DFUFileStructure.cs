using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ObsaRio.ELLEVIOStructures
{
    /// <summary>
    /// A DFU file: the image followed by the 16-byte DFU suffix (dfuSuffix), whose signature reads
    /// "UFD" and whose last field is the CRC-32 of every byte before it.
    /// </summary>
    public static class DFUFileStructure
    {
        private static readonly int SuffixLength = Marshal.SizeOf(typeof(dfuSuffix));

        public static bool IsDFUFile(string file)
        {
            if (!File.Exists(file))
                return false;
            byte[] data = File.ReadAllBytes(file);
            return data.Length > SuffixLength
                && data[data.Length - 6] == 'D' && data[data.Length - 7] == 'F' && data[data.Length - 8] == 'U'
                && data[data.Length - 5] == SuffixLength;
        }

        public static bool IsDFUFileHasValidCRC(byte[] dfu) => HasValidCrc(dfu);

        public static bool IsDFUFileHasValidCRCEF(byte[] ef) => HasValidCrc(ef);

        private static bool HasValidCrc(byte[] data)
        {
            if (data == null || data.Length <= SuffixLength)
                return false;
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < data.Length - 4; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return crc == BitConverter.ToUInt32(data, data.Length - 4);
        }
    }
}
