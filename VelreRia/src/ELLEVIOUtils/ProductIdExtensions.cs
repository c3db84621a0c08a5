using System;

namespace ELLEVIOUtils
{
    public static class ProductIdExtensions
    {
        /// <summary>A USB product id written in hex, with or without "0x".</summary>
        public static int ParsePidIntFromHex(string pid) => Convert.ToInt32(pid.Trim(), 16);
    }
}
