/*
 * Holds DFU suffix fields for native marshalling; the signature is laid out inline as exactly
 * three bytes, not as a pointer.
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
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] ucDfuSignature;
        public byte bLength;
        public uint dwCRC;
    }
}
