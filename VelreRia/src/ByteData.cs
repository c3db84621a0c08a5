/*
 * Holds one byte value as text, either eight binary digits or two hex digits, and tests or
 * overwrites values with masks. A mask text may hold several alternatives separated by ';' where
 * 'x' marks an open position. CheckMask reports whether any alternative matches from the left,
 * while ApplyMaskInt copies the fixed mask characters over the value and parses the result. The
 * int overloads format their input by the mask's IsBitValue and pass it to the string overloads,
 * which catch errors and fall back to false or -1.
 */
using ELLEVIOUtils;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace VelreRia
{
    [DataContract]
    public class ByteData
    {
        /// <summary>
        /// Chooses how Byte is read: true means binary digits, false means hex digits.
        /// </summary>
        [DataMember]
        public bool IsBitValue;
        [DataMember]
        public string Byte = string.Empty;

        public ByteData()
        {
        }

        public ByteData(string byteData, bool isBitValue)
        {
            Byte = byteData;
            IsBitValue = isBitValue;
        }

        /// <summary>
        /// Example: 5 becomes "00000101" in bit mode and "05" in hex mode; values above 255 give
        /// longer text, such as 300 giving "12c".
        /// </summary>
        public ByteData(int byteData, bool isBitValue)
        {
            Byte = isBitValue ? Convert.ToString(byteData, 2).PadLeft(8, '0') : string.Format("{0:x2}", byteData);

            IsBitValue = isBitValue;
        }

        /// <summary>
        /// Parses Byte in the base chosen by IsBitValue; any parse failure returns -1.
        /// </summary>
        public int ToInt()
        {
            try
            {
                if (IsBitValue)
                {
                    return Convert.ToInt32(Byte, 2);
                }
                else
                {
                    return int.Parse(Byte, NumberStyles.AllowHexSpecifier);
                }
            }
            catch (Exception e)
            { }

            return -1;
        }

        public static bool CheckMask(string currentByte, ByteData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            RenriVel.LogWriter.Debug("current byte = " + currentByte + ", mask = " + (mask != null ? mask.Byte : null));
            bool retVal = false;
            try
            {
                // When currentByte is set but the mask or its text is null or empty, neither
                // branch runs and the result stays false.
                if (!string.IsNullOrEmpty(currentByte) && mask != null && !string.IsNullOrEmpty(mask.Byte))
                {
                    // The space-free text is written back into mask.Byte, so the caller's mask
                    // object keeps the compacted text.
                    mask.Byte = mask.Byte.Replace(" ", "");
                    string[] masks = mask.Byte.Split(';');
                    // A lone alternative longer than the value fails at once; with several
                    // alternatives, longer ones are just skipped by the length check inside the
                    // loop.
                    if (masks.Count() == 1 && masks[0].Length > currentByte.Length)
                    {
                        RenriVel.LogWriter.Debug("mask length > current word length");
                        RenriVel.LogWriter.Debug("return false");
                        RenriVel.LogWriter.Trace("Exiting.");
                        return false;
                    }

                    foreach (var m in masks)
                    {
                        if (m.Length <= currentByte.Length)
                        {
                            // Compares from the left, ignoring case, with 'x' or 'X' matching
                            // anything; the result becomes true only when the last mask position
                            // is reached without a mismatch, and later alternatives cannot reset
                            // it. Example: mask "1xx0;00xx" against "1010" matches on the first
                            // alternative. An empty alternative never sets true.
                            for (int i = 0; i < m.Length; i++)
                            {
                                if (m.ToLower()[i] != 'x' && currentByte.ToLower()[i] != m.ToLower()[i])
                                {
                                    break;
                                }
                                else
                                {
                                    if (i == m.Length - 1)
                                    {
                                        retVal = true;
                                    }
                                }
                            }
                        }
                    }
                }
                else if (string.IsNullOrEmpty(currentByte))
                {
                    RenriVel.LogWriter.Debug("currentByteStr is null or empty");
                    RenriVel.LogWriter.Debug("return false");
                    RenriVel.LogWriter.Trace("Exiting, return false");
                    return false;
                }
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Debug("GlobalDefinitions CheckMask(): Exception = " + ex.Message + ", StackTrace = " + ex.StackTrace);
            }
            RenriVel.LogWriter.Debug("return " + retVal.ToString());
            RenriVel.LogWriter.Trace("Exiting.");
            return retVal;
        }

        public static bool CheckMask(int currentByte, ByteData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            bool retVal = false;
            try
            {
                // Formats as 8 padded binary digits or 2 lowercase hex digits by the mask's mode;
                // a null mask throws here and the caught error yields false.
                var currentByteStr = mask.IsBitValue ? Convert.ToString(currentByte, 2).PadLeft(8, '0') : string.Format("{0:x2}", currentByte);
                RenriVel.LogWriter.Debug("current byte = " + currentByteStr + ", mask = " + mask.Byte);
                retVal = CheckMask(currentByteStr, mask);
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Debug("GlobalDefinitions CheckMask(): Exception = " + ex.Message +
                    ", StackTrace = " + ex.StackTrace);
            }
            RenriVel.LogWriter.Debug("return " + retVal.ToString());
            RenriVel.LogWriter.Trace("Exiting.");
            return retVal;
        }

        public static int ApplyMaskInt(string currentByte, ByteData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            try
            {
                if (!string.IsNullOrEmpty(currentByte) && mask != null && !string.IsNullOrEmpty(mask.Byte))
                {
                    // The value's characters stay in one array across all alternatives, so a later
                    // alternative overwrites positions an earlier one already set.
                    char[] CurrentByteChars = currentByte.ToCharArray();
                    mask.Byte = mask.Byte.Replace(" ", "");
                    string[] masks = mask.Byte.Split(';');
                    foreach (var m in masks)
                    {
                        // Only positions present in both strings are touched; an alternative
                        // shorter than the value leaves the right-hand characters as they were.
                        int countChar = currentByte.Length;
                        if (m.Length < countChar)
                        {
                            countChar = m.Length;
                        }

                        for (int i = 0; i < countChar; i++)
                        {
                            if (m.ToLower()[i] != 'x')
                            {
                                // Copies the mask character as written, not lowercased; hex
                                // parsing accepts either case.
                                CurrentByteChars[i] = m[i];
                            }
                        }
                        currentByte = new string(CurrentByteChars);
                    }
                }
                else
                {
                    RenriVel.LogWriter.Warn("currentByte or mask is null");
                }

                int maskedValue = 0;
                // Example: "10100101" with bit mask "1111xxxx" becomes "11110101", returning 245;
                // "3c" with hex mask "fx" becomes "fc", returning 252. A null mask or unparsable
                // text lands in the catch and returns -1.
                if (mask.IsBitValue)
                {
                    maskedValue = Convert.ToInt32(currentByte, 2);
                }
                else
                {
                    maskedValue = int.Parse(currentByte, NumberStyles.AllowHexSpecifier);
                }
                RenriVel.LogWriter.Debug("return " + maskedValue.ToString());
                RenriVel.LogWriter.Trace("Exiting.");
                return maskedValue;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
            }
            RenriVel.LogWriter.Debug("return -1");
            RenriVel.LogWriter.Trace("Exiting.");
            return -1;
        }

        public static int ApplyMaskInt(int currentByte, ByteData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            // Formatting runs before the try, so a null mask throws out of this method; failures
            // inside the string overload already come back as -1.
            var currentByteStr = mask.IsBitValue ? Convert.ToString(currentByte, 2).PadLeft(8, '0') : string.Format("{0:x2}", currentByte);

            try
            {
                var result = ApplyMaskInt(currentByteStr, mask);
                RenriVel.LogWriter.Debug("return " + result.ToString());
                RenriVel.LogWriter.Trace("Exiting.");
                return result;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
            }
            RenriVel.LogWriter.Debug("return " + currentByte.ToString());
            RenriVel.LogWriter.Trace("Exiting.");
            return currentByte;
        }
    }
}
