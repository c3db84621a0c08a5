/*
 * Keeps one named measured value with unit, verdict, tolerance and limits for an audio test.
 * ParseTxt treats the first line as a header that locates columns by name, falling back to fixed
 * positions, and every later line with a comma as one result. Any unreadable row, verdict or
 * number throws, and the whole list becomes null.
 */
using ELLEVIOUtils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace VelreRia.AudioTesting
{
    [DataContract(IsReference = true)]
    public class AudioResult
    {
        #region Properties
        [DataMember]
        public int AudioResultId { get; set; }
        [DataMember]
        public string ResultName { get; set; }
        [DataMember]
        public string DeviceName { get; set; }
        [DataMember]
        public double Value { get; set; }
        [DataMember]
        public string Unit { get; set; }
        [DataMember]
        public Verdicts Verdict { get; set; }
        [DataMember]
        public string Tolerance { get; set; }
        [DataMember]
        public string Limits { get; set; }
        [DataMember]
        public AudioTest AudioTest { get; set; }
        #endregion

        #region Constructors
        public AudioResult()
        {
        }

        public AudioResult(string resultName,
            string deviceName,
            double value,
            string unit,
            Verdicts verdict,
            string tolerance,
            string limits,
            AudioTest audioTest)
        {
            ResultName = resultName;
            DeviceName = deviceName;
            Value = value;
            Unit = unit;
            Verdict = verdict;
            Tolerance = tolerance;
            Limits = limits;
            AudioTest = audioTest;
        }
        #endregion

        #region FromFile
        /// <summary>
        /// Column defaults are name 2, margin 3, unit 4, result 5, tolerance 6 and limits 7; a
        /// header column found by name replaces its default.
        /// </summary>
        public static List<AudioResult> ParseTxt(StreamReader reader, AudioDataTypes audioDataType)
        {
            var audioResultList = new List<AudioResult>();
            try
            {
                string line;
                string deviceName = string.Empty;
                int nameIndex = 2;
                int resultIndex = 3;
                int unitIndex = 4;
                int verdictIndex = 5;
                int toleranceIndex = 6;
                int limitsIndex = 7;

                var lines = new List<string>();
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }

                for (int i = 0; i < lines.Count; i++)
                {
                    // Lines without a comma are skipped; if the first line is such a line, no
                    // header is read and the defaults apply.
                    var splittedLine = lines[i].Split(',').ToList();
                    if (splittedLine.Count > 1)
                    {
                        // Only index 0 is a header, whatever its content.
                        if (i == 0)
                        {
                            if (!string.IsNullOrEmpty(splittedLine[0]) && !splittedLine[0].Trim().Equals("Comment:"))
                            {
                                deviceName = splittedLine[0].Replace("Comment:", "").Trim();
                            }

                            // Columns match by trimmed lower-case equality; LastIndexOf then finds
                            // the last field with that exact text, so a repeated column name uses
                            // the later one.
                            var column = splittedLine.FirstOrDefault(x => x.ToLower().Trim().Equals("name"));
                            if (column != null)
                            {
                                nameIndex = splittedLine.LastIndexOf(column);
                            }

                            column = splittedLine.FirstOrDefault(x => x.ToLower().Trim().Equals("margin"));
                            if (column != null)
                            {
                                resultIndex = splittedLine.LastIndexOf(column);
                            }

                            column = splittedLine.FirstOrDefault(x => x.ToLower().Trim().Equals("unit"));
                            if (column != null)
                            {
                                unitIndex = splittedLine.LastIndexOf(column);
                            }

                            column = splittedLine.FirstOrDefault(x => x.ToLower().Trim().Equals("result"));
                            if (column != null)
                            {
                                verdictIndex = splittedLine.LastIndexOf(column);
                            }

                            column = splittedLine.FirstOrDefault(x => x.ToLower().Trim().Equals("tolerance"));
                            if (column != null)
                            {
                                toleranceIndex = splittedLine.LastIndexOf(column);
                            }

                            column = splittedLine.FirstOrDefault(x => x.ToLower().Trim().Equals("limits"));
                            if (column != null)
                            {
                                limitsIndex = splittedLine.LastIndexOf(column);
                            }
                        }
                        else
                        {
                            // The first data row's first field supplies the device name for all
                            // later rows when the header had none.
                            if (string.IsNullOrEmpty(deviceName))
                            {
                                deviceName = splittedLine[0].Replace("Comment:", "").Trim();
                            }

                            // Enum.TryParse also accepts numeric text, so a verdict written as a
                            // number is taken as that member.
                            Verdicts verdict = Verdicts.NA;
                            // The verdict text is title-cased and matched to the Verdicts member
                            // names ignoring case.
                            // Title-casing uses the current culture, so the result can depend on
                            // the machine's settings.
                            if (Enum.TryParse(CultureInfo.CurrentCulture.TextInfo.ToTitleCase(splittedLine[verdictIndex].ToLower()), true, out verdict))
                            {
                                // A missing column throws and empties the whole result; AudioTest
                                // is left null for the caller to set.
                                var audioResult = new AudioResult(splittedLine[nameIndex],
                                    deviceName,
                                    double.Parse(splittedLine[resultIndex], CultureInfo.InvariantCulture),
                                    splittedLine[unitIndex],
                                    verdict,
                                    splittedLine[toleranceIndex],
                                    splittedLine[limitsIndex],
                                    null);
                                audioResultList.Add(audioResult);
                            }
                            else
                            {
                                throw new Exception();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // One bad row discards every result read so far.
                audioResultList = null;
            }
            return audioResultList;
        }
        #endregion
    }
}
