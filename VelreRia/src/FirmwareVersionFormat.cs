/*
 * Pulls a version number out of free text by matching the text against one or more formats. A
 * format has an optional marker before the version, a separator, a marker after it and a text that
 * must appear somewhere. The collection overload tries each format in order through the
 * single-format overload and returns the first non-null result. The single-format overload
 * lowercases input and format, checks that every non-empty marker occurs, then takes the text
 * after each occurrence of the before marker, turns separators into dots and cuts at the after
 * marker. It writes its normalized values back into the format object it receives, and failures
 * are logged and give null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using RenriVel;
using ELLEVIOUtils;
using Version = ELLEVIOUtils.Version;

namespace VelreRia
{
    [DataContract]
    /// <summary>
    /// Version Number Format
    /// </summary>
    public class FirmwareVersionFormat
    {
        /// <summary>
        /// Before Version String
        /// </summary>
        [DataMember]
        public string BeforeVersionString = string.Empty;

        /// <summary>
        /// Separator
        /// </summary>
        [DataMember]
        public string Separator = string.Empty;

        /// <summary>
        /// After Version String
        /// </summary>
        [DataMember]
        public string AfterVersionString = string.Empty;

        /// <summary>
        /// Contains String
        /// </summary>
        [DataMember]
        public string ContainsString = string.Empty;

        /// <summary>
        /// Position at which a '.' is inserted when the extracted text still has no dot after
        /// separator replacement; it is used only when greater than 0 and smaller than the length
        /// of the text before the after marker.
        /// </summary>
        [DataMember]
        public int SeparatorInsertIndex = 1;

        /// <summary>
        /// Version Number Format Constructor.
        /// </summary>
        /// <param name="beforeVersionString">Before Version String.</param>
        /// <param name="separator">Separator.</param>
        /// <param name="afterVersionString">After Version String.</param>
        /// <param name="containsString">Contains String.</param>
        public FirmwareVersionFormat(string beforeVersionString, string separator,
                                    string afterVersionString, string containsString, int separatorInsertIndex)
        {
            // Values are stored as given, nulls and mixed case included; GetVersion normalizes
            // them later and writes the normalized values back into this instance.
            this.BeforeVersionString = beforeVersionString;
            this.Separator = separator;
            this.AfterVersionString = afterVersionString;
            this.ContainsString = containsString;
            this.SeparatorInsertIndex = separatorInsertIndex;
        }

        /// <summary>
        /// Method for converting Version Number Format to string.
        /// </summary>
        public override string ToString()
        {
            // Formats the five settings for the debug log in GetVersion; on any exception the
            // result is an empty string.
            try
            {
                return String.Format("{0} - {1} - {2} - {3} - {4}", BeforeVersionString, Separator, AfterVersionString,
                    ContainsString, SeparatorInsertIndex);
            }
            catch (Exception ex)
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// Method for extracting (gettint) Version Number from string using Version Number Format Collection.
        /// </summary>
        /// <param name="str">String to get Version Number from.</param>
        /// <param name="formats">Version Number Format Collection.</param>
        public static Version GetVersion(string str, ICollection<FirmwareVersionFormat> formats)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // A null collection throws here and only this log line is skipped; the foreach
                // below then throws too, which is logged, and the method returns null.
                LogWriter.Debug("formats count = " + formats.Count.ToString());
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Formats are tried in the collection's enumeration order, so when more than one
                // could match, the earlier one decides the result; an exception while parsing with
                // one format is caught inside the single-format overload, which returns null, so
                // the loop moves on.
                foreach (var format in formats)
                {
                    Version version = GetVersion(str, format);
                    if (version != null)
                    {
                        LogWriter.Debug("return " + version.StringVersion);
                        LogWriter.Trace("Exiting.");
                        return version;
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }

        /// <summary>
        /// Method for extracting (gettint) Version Number from string using Version Number Format.
        /// </summary>
        /// <param name="str">String to get Version Number from.</param>
        /// <param name="format">Version Number Format.</param>
        public static Version GetVersion(string str, FirmwareVersionFormat format)
        {
            LogWriter.Trace("Entering..");
            try
            {
                // A null format makes ToString throw; the empty catch only skips this log line,
                // and the null check below then leads to a null result.
                LogWriter.Debug("str = " + str + ", format = " + format.ToString());
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Trim nulls
                if (!String.IsNullOrEmpty(str) && format != null)
                {
                    // These assignments and the lowercasing below change the caller's format
                    // object itself, so after one call its markers are never null and always
                    // lowercase.
                    if (format.BeforeVersionString == null)
                    {
                        format.BeforeVersionString = string.Empty;
                    }

                    if (format.Separator == null)
                    {
                        format.Separator = string.Empty;
                    }

                    if (format.AfterVersionString == null)
                    {
                        format.AfterVersionString = string.Empty;
                    }

                    if (format.ContainsString == null)
                    {
                        format.ContainsString = string.Empty;
                    }

                    // Lowercasing both the input and the markers makes every match
                    // case-insensitive; NUL characters are removed so they are neither matched
                    // against nor carried into the version text.
                    str = str.ToLower();
                    str = str.Replace("\0", "");

                    // Convert to lower
                    format.BeforeVersionString = format.BeforeVersionString.ToLower();
                    format.Separator = format.Separator.ToLower();
                    format.AfterVersionString = format.AfterVersionString.ToLower();
                    format.ContainsString = format.ContainsString.ToLower();

                    // Every marker must occur somewhere in the input, and an empty marker always
                    // passes; with before 'v' and after ' build', 'fw v123 build' passes while 'fw
                    // v123' does not.
                    if (str.Contains(format.BeforeVersionString) || String.IsNullOrEmpty(format.BeforeVersionString))
                    {
                        if (str.Contains(format.Separator) || String.IsNullOrEmpty(format.Separator))
                        {
                            if (str.Contains(format.AfterVersionString) || String.IsNullOrEmpty(format.AfterVersionString)
                            )
                            {
                                if (str.Contains(format.ContainsString) ||
                                    String.IsNullOrEmpty(format.ContainsString))
                                {
                                    // Start positions of the before marker, found without overlap;
                                    // the check above guarantees at least one whenever the marker
                                    // is non-empty.
                                    List<int> occurrencesBeforeVersionStrings =
                                        str.AllIndexesOf(format.BeforeVersionString);
                                    // With an empty before marker the list comes back empty, so
                                    // position 0 is used and the whole input must then start with
                                    // a digit.
                                    if (occurrencesBeforeVersionStrings.Count == 0)
                                    {
                                        // In case we have before version string empty
                                        occurrencesBeforeVersionStrings.Add(0);
                                    }

                                    // Each occurrence is tried in order and the first that yields
                                    // text returns; an occurrence not followed by a digit is
                                    // skipped, as in 'dev v2', where the 'v' at 2 leaves ' v2' and
                                    // the one at 4 leaves '2'.
                                    foreach (var subStrIndex in occurrencesBeforeVersionStrings)
                                    {
                                        // Try to Parse version
                                        string versionString =
                                            str.Substring(subStrIndex + format.BeforeVersionString.Length);

                                        // The remainder is empty when the before marker ends the
                                        // input.
                                        if (!String.IsNullOrEmpty(versionString))
                                        {
                                            // First character should be version number
                                            if (versionString.Length > 0 && Char.IsDigit(versionString, 0))
                                            {
                                                // Convert to '.' at separators
                                                if (!String.IsNullOrEmpty(format.Separator))
                                                {
                                                    // Every separator occurrence in the remainder
                                                    // becomes a dot, including any in text after the
                                                    // version; '1_2_3' with separator '_' gives '1.2.3'.
                                                    versionString = versionString.Replace(format.Separator, ".");
                                                }

                                                // Convert to '.' at separator index
                                                if (!String.IsNullOrEmpty(versionString))
                                                {
                                                    // Worked example: input 'fw v123 build', before 'v',
                                                    // no separator, after ' build', insert index 1. The
                                                    // remainder is '123 build' with no dot, the after
                                                    // marker sits at 3 and 1 lies between 0 and 3, so
                                                    // the text becomes '1.23 build'. An index of 0, or
                                                    // one at or past the after marker, leaves the text
                                                    // unchanged.
                                                    if (!versionString.Contains(".") &&
                                                        format.SeparatorInsertIndex > 0 &&
                                                        format.SeparatorInsertIndex <
                                                        (String.IsNullOrEmpty(format.AfterVersionString) ||
                                                         versionString.IndexOf(format.AfterVersionString) < 0
                                                            ? versionString.Length
                                                            : versionString.IndexOf(format.AfterVersionString)))
                                                    {
                                                        versionString =
                                                            versionString.Insert(format.SeparatorInsertIndex, ".");
                                                    }
                                                }

                                                // Remove after version string!
                                                if (!String.IsNullOrEmpty(versionString))
                                                {
                                                    // With an empty after marker nothing is cut, so the
                                                    // version text runs to the end of the input,
                                                    // trailing words included.
                                                    if (!String.IsNullOrEmpty(format.AfterVersionString))
                                                    {
                                                        // Searched again because the inserted dot may have
                                                        // shifted it; in the example it is now at 4, giving
                                                        // '1.23'. If the after marker occurs only before
                                                        // this remainder, IndexOf gives -1, Substring
                                                        // throws, and the catch below logs it and returns
                                                        // null without trying later occurrences.
                                                        int afterIndex = versionString.IndexOf(format.AfterVersionString);
                                                        versionString = versionString.Substring(0, afterIndex);
                                                    }

                                                    if (!String.IsNullOrEmpty(versionString))
                                                    {
                                                        LogWriter.Debug("return " + versionString);
                                                        LogWriter.Trace("Exiting.");
                                                        return new Version(versionString);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the search for this format, and the method falls through to
                // return null.
                LogWriter.Error(LogWriter.GetExceptionString(ex));
            }

            LogWriter.Debug("return null");
            LogWriter.Trace("Exiting.");
            return null;
        }
    }
}
