/*
 * Holds one 16-bit word as text, either sixteen binary digits or four hex digits, and checks or
 * overwrites words with masks built the same way as ByteData masks. A mask may list alternatives
 * separated by ';' with 'x' as an open position. The int overloads format their input by the
 * mask's IsBitValue and pass it to the string overloads, which catch errors and return false or
 * -1.
 */
using ELLEVIOUtils;
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.Serialization;

namespace VelreRia
{
    [DataContract]
    public class WordData
    {
        /// <summary>
        /// True means Word holds binary digits; false means hex digits.
        /// </summary>
        [DataMember]
        public bool IsBitValue;
        [DataMember]
        public string Word = string.Empty;

        public WordData()
        {
        }

        public WordData(string wordData, bool isBitValue)
        {
            Word = wordData;
            IsBitValue = isBitValue;
        }

        public WordData(int wordData, bool isBitValue)
        {
            // Example: 10 becomes "0000000000001010" in bit mode and "000a" in hex mode; values
            // above 0xffff give longer text.
            Word = isBitValue ? Convert.ToString(wordData, 2).PadLeft(16, '0') : string.Format("{0:x4}", wordData);

            IsBitValue = isBitValue;
        }

        /// <summary>
        /// Parses Word in the base chosen by IsBitValue and returns -1 on any parse failure.
        /// </summary>
        public int ToInt()
        {
            try
            {
                if (IsBitValue)
                {
                    return Convert.ToInt32(Word, 2);
                }
                else
                {
                    return int.Parse(Word, NumberStyles.AllowHexSpecifier);
                }
            }
            catch (Exception e)
            {}

            return -1;
        }

        public static bool CheckMask(string currentWord, WordData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            RenriVel.LogWriter.Debug("current byte = " + currentWord + ", mask = " + (mask != null ? mask.Word : null));
            bool retVal = false;
            try
            {
                if (!string.IsNullOrEmpty(currentWord) && mask != null && !string.IsNullOrEmpty(mask.Word))
                {
                    // The space-free text is written back into mask.Word, changing the caller's
                    // mask; a null or empty mask with a non-empty word skips both branches and
                    // yields false.
                    mask.Word = mask.Word.Replace(" ", "");
                    string[] masks = mask.Word.Split(';');
                    // Only a single alternative that is longer than the word fails outright; among
                    // several, longer ones are skipped inside the loop.
                    if (masks.Count() == 1 && masks[0].Length > currentWord.Length)
                    {
                        RenriVel.LogWriter.Debug("mask length > current word length");
                        RenriVel.LogWriter.Debug("return false");
                        RenriVel.LogWriter.Trace("Exiting.");
                        return false;
                    }

                    foreach (var m in masks)
                    {
                        if (m.Length <= currentWord.Length)
                        {
                            // Matches position by position from the left, ignoring case, with 'x'
                            // as a wildcard; reaching the last mask position sets true and nothing
                            // resets it. Example: mask "00xx;ffxx" against "FF10" fails the first
                            // alternative at position 0 and matches the second. A mask shorter
                            // than the word checks only the leading characters.
                            for (int i = 0; i < m.Length; i++)
                            {
                                if (m.ToLower()[i] != 'x' && currentWord.ToLower()[i] != m.ToLower()[i])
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
                else if (string.IsNullOrEmpty(currentWord))
                {
                    RenriVel.LogWriter.Debug("currentWordStr is null or empty");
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

        public static bool CheckMask(int currentWord, WordData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            bool retVal = false;
            try
            {
                // Uses 16 padded binary digits or 4 lowercase hex digits by the mask's mode; a
                // null mask throws here, is caught, and gives false.
                var currentWordStr = mask.IsBitValue ? Convert.ToString(currentWord, 2).PadLeft(16, '0') : string.Format("{0:x4}", currentWord);
                RenriVel.LogWriter.Debug("current word = " + currentWordStr + ", mask = " + mask.Word);
                retVal = CheckMask(currentWordStr, mask);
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

        public static int ApplyMaskInt(string currentWord, WordData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            try
            {
                if (!string.IsNullOrEmpty(currentWord) && mask != null && !string.IsNullOrEmpty(mask.Word))
                {
                    // One character array carries over across alternatives, so where two
                    // alternatives fix the same position the later one wins.
                    char[] CurrentWordChars = currentWord.ToCharArray();
                    mask.Word = mask.Word.Replace(" ", "");
                    string[] masks = mask.Word.Split(';');
                    foreach (var m in masks)
                    {
                        // Limits the copy to the shorter of the word and the alternative, leaving
                        // right-hand characters beyond a short mask unchanged.
                        int countChar = currentWord.Length;
                        if (m.Length < countChar)
                        {
                            countChar = m.Length;
                        }

                        for (int i = 0; i < countChar; i++)
                        {
                            if (m.ToLower()[i] != 'x')
                            {
                                CurrentWordChars[i] = m[i];
                            }
                        }
                        currentWord = new string(CurrentWordChars);
                    }
                }
                else
                {
                    RenriVel.LogWriter.Warn("currentWord or mask is null");
                }

                int maskedValue = 0;
                // Example: hex "12ab" with mask "xxff" becomes "12ff", returning 4863; bit
                // "0000000000000000" with mask "1xxxxxxxxxxxxxxx" becomes 32768. A null mask
                // reaches this line after the warning, throws, and the catch returns -1.
                if (mask.IsBitValue)
                {
                    maskedValue = Convert.ToInt32(currentWord, 2);
                }
                else
                {
                    maskedValue = int.Parse(currentWord, NumberStyles.AllowHexSpecifier);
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

        public static int ApplyMaskInt(int currentWord, WordData mask)
        {
            RenriVel.LogWriter.Trace("Entering..");
            // Formatting is outside the try, so a null mask throws to the caller; parse failures
            // in the string overload already return -1.
            var currentWordStr = mask.IsBitValue ? Convert.ToString(currentWord, 2).PadLeft(16, '0') : string.Format("{0:x4}", currentWord);

            try
            {
                var result = ApplyMaskInt(currentWordStr, mask);
                RenriVel.LogWriter.Debug("return " + result.ToString());
                RenriVel.LogWriter.Trace("Exiting.");
                return result;
            }
            catch (Exception ex)
            {
                RenriVel.LogWriter.Error(RenriVel.LogWriter.GetExceptionString(ex));
            }
            RenriVel.LogWriter.Debug("return " + currentWord.ToString());
            RenriVel.LogWriter.Trace("Exiting.");
            return currentWord;
        }
    }
}
