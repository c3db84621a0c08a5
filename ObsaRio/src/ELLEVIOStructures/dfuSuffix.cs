/*
 * Describes the firmware-file suffix as fields marshalled in declaration order, with the signature
 * stored inline as exactly three bytes.
 */
using System.Runtime.InteropServices;

namespace ObsaRio.ELLEVIOStructures
{
    public struct dfuSuffix
    {
        public ushort bcdDevice;
        public ushort idProduct;
        public ushort idVendor;
        public ushort bcdDFU;

        /// <summary>
        /// Without SizeConst, marshalling could not place this array inline with a fixed size.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] ucDfuSignature;

        public byte bLength;

        public uint dwCRC;
    }
}
