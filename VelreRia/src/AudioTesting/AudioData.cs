/*
 * Keeps one measured data set of 3D points with axis units, tied to its AudioTest, and stores the
 * points as a JSON string. ParseTxt reads the whole comma-separated text into memory, then groups
 * lines into blocks of one header line and up to three value lines for X, Y and Z. Units and names
 * come from the header fields, points from matching columns of the value lines. Any exception in
 * parsing discards everything and returns null instead of a partial list.
 */
using ELLEVIOUtils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Media.Media3D;

namespace VelreRia.AudioTesting
{
    /// <summary>
    /// IsReference keeps object identity, so the link back to AudioTest, which lists this object
    /// again, serializes as a reference rather than looping.
    /// </summary>
    [DataContract(IsReference = true)]
    public class AudioData
    {
        #region Properties
        [DataMember]
        public int AudioDataId { get; set; }
        [DataMember]
        public string DataName { get; set; }
        [DataMember]
        public string DeviceName { get; set; }
        /// <summary>
        /// The stored form of PointsList.
        /// </summary>
        [DataMember]
        public string PointsListString { get; set; }
        /// <summary>
        /// NotMapped keeps this out of the database; each get deserializes afresh, so editing the
        /// returned collection changes nothing until it is assigned back.
        /// </summary>
        [NotMapped]
        public ICollection<Point3D> PointsList
        {
            get
            {
                return JsonHelper.DeserializeObject<ICollection<Point3D>>(PointsListString);
            }
            set
            {
                PointsListString = JsonHelper.SerializeObject(value);
            }
        }
        [DataMember]
        public string UnitX { get; set; }
        [DataMember]
        public string UnitY { get; set; }
        [DataMember]
        public string UnitZ { get; set; }
        [DataMember]
        public AudioDataTypes DataType { get; set; }
        [DataMember]
        public AudioTest AudioTest { get; set; }
        #endregion

        #region Constructors
        public AudioData()
        {
            // Stores the JSON of an empty list, so PointsListString is never left unset by this
            // constructor.
            PointsList = new List<Point3D>();
        }

        public AudioData(string dataName,
            string deviceName,
            ICollection<Point3D> pointsList,
            string unitX,
            string unitY,
            string unitZ,
            AudioDataTypes dataType,
            AudioTest audioTest)
        {
            DataName = dataName;
            DeviceName = deviceName;
            PointsList = pointsList;
            UnitX = unitX;
            UnitY = unitY;
            UnitZ = unitZ;
            DataType = dataType;
            AudioTest = audioTest;
        }
        #endregion

        #region FromFile
        /// <summary>
        /// Returns one AudioData for each block that has a header and an X line, or null if
        /// anything throws.
        /// </summary>
        public static List<AudioData> ParseTxt(StreamReader reader, AudioDataTypes audioDataType)
        {
            var audioDataList = new List<AudioData>();
            try
            {
                string line;
                var lines = new List<string>();

                #region GetLines
                while ((line = reader.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                #endregion

                for (int i = 0; i < lines.Count; i++)
                {
                    // A fresh set per block; an empty string means that line has not been found
                    // yet.
                    Dictionary<string, string> blockLines = new Dictionary<string, string>
                    {
                        {"lineHeader", "" },
                        {"lineX", ""},
                        {"lineY", ""},
                        {"lineZ", ""}
                    };

                    // Moves i forward through at most four lines. After a full block i is on the
                    // line after the last one read; if that line is the next header, i is stepped
                    // back so the outer loop's i++ lands on it.
                    int blockEnd = i + 4;
                    for (; i < blockEnd; i++)
                    {
                        // Running out of lines ends the block early with whatever was collected.
                        if (i >= lines.Count)
                        {
                            break;
                        }
                        else
                        {
                            if (IsHeader(lines[i]))
                            {
                                if (string.IsNullOrEmpty(blockLines["lineHeader"]))
                                {
                                    blockLines["lineHeader"] = lines[i];
                                }
                                else
                                {
                                    // A second header starts the next block: i is stepped back so
                                    // the outer i++ returns to it.
                                    i--;
                                    break;
                                }
                            }
                            else
                            {
                                // Lines fill X, then Y, then Z; a further value line in the same
                                // block is ignored.
                                if (string.IsNullOrEmpty(blockLines["lineX"]))
                                {
                                    blockLines["lineX"] = lines[i];
                                }
                                else if (string.IsNullOrEmpty(blockLines["lineY"]))
                                {
                                    blockLines["lineY"] = lines[i];
                                }
                                else if (string.IsNullOrEmpty(blockLines["lineZ"]))
                                {
                                    blockLines["lineZ"] = lines[i];
                                }
                            }
                        }
                    }
                    // Example: lines H1, X, Y, Z, H2 leave i at 4 with H2 there, so i becomes 3
                    // and the next pass starts at H2. When the step-back at the second header was
                    // taken, i is below blockEnd and this is skipped.
                    if (i == blockEnd && i < lines.Count && IsHeader(lines[i]))
                    {
                        i--;
                    }

                    // Blocks without a header or an X line are dropped silently.
                    if (!string.IsNullOrEmpty(blockLines["lineHeader"]) && !string.IsNullOrEmpty(blockLines["lineX"]))
                    {
                        var audioData = new AudioData();
                        var points = new List<Point3D>();
                        var arrHeader = blockLines["lineHeader"].Split(',').ToList();
                        List<string> xValues;
                        List<string> yValues;
                        List<string> zValues;

                        #region Get header info for UnitX UnitY UnitZ based on Z Axis
                        if (arrHeader.Count > 0)
                        {
                            audioData.DataType = audioDataType;

                            // A first field that is only "Comment:" leaves DeviceName empty for
                            // the X-line fallback.
                            if (!string.IsNullOrEmpty(arrHeader[0]) && !arrHeader[0].Trim().Equals("Comment:"))
                            {
                                audioData.DeviceName = arrHeader[0].Replace("Comment:", "").Trim();
                            }
                            // A header with a single field throws here and the whole parse returns
                            // null.
                            audioData.DataName = arrHeader[1];

                            // Units sit two fields after the last field equal to the first one
                            // containing "z axis": at index 9 they are read from 11, 12 and 13;
                            // without it, from 11. Too few fields throws and the parse returns
                            // null.
                            var indexZAxis = 11;
                            var containsZAxis = arrHeader.FirstOrDefault(x => x.ToLower().Contains("z axis"));
                            if (!string.IsNullOrEmpty(containsZAxis))
                            {
                                indexZAxis = arrHeader.LastIndexOf(containsZAxis) + 2;
                            }

                            audioData.UnitX = arrHeader[indexZAxis];
                            audioData.UnitY = arrHeader[indexZAxis + 1];
                            audioData.UnitZ = arrHeader[indexZAxis + 2];
                        }
                        else
                        {
                            throw new Exception();
                        }
                        #endregion

                        #region Get points and check if data is correct
                        // A missing Y or Z line is an empty string, which splits into one field
                        // and so counts as absent.
                        xValues = blockLines["lineX"].Split(',').ToList();
                        yValues = blockLines["lineY"].Split(',').ToList();
                        zValues = blockLines["lineZ"].Split(',').ToList();

                        // Y and Z must each be absent or as long as X; otherwise no points are
                        // read, yet the block is still added with an empty list.
                        if (xValues.Count > 1)
                        {
                            if (yValues.Count == 1 || yValues.Count == xValues.Count)
                            {
                                if (zValues.Count == 1 || zValues.Count == xValues.Count)
                                {
                                    // Falls back to the first field of the X line.
                                    if (string.IsNullOrEmpty(audioData.DeviceName))
                                    {
                                        audioData.DeviceName = xValues[0].Replace("Comment:", "").Trim();
                                    }

                                    // Starts at 1 to skip the label column; columns with an empty
                                    // needed value are skipped, and absent Y or Z become NaN.
                                    for (int j = 1; j < xValues.Count; j++)
                                    {
                                        if (!string.IsNullOrEmpty(xValues[j]))
                                        {
                                            if (yValues.Count == 1 || !string.IsNullOrEmpty(yValues[j]))
                                            {
                                                if (zValues.Count == 1 || !string.IsNullOrEmpty(zValues[j]))
                                                {
                                                    // Numbers are read with the invariant culture, so
                                                    // the decimal point is always "."; a bad number
                                                    // throws and the whole parse returns null.
                                                    var xValue = double.Parse(xValues[j], CultureInfo.InvariantCulture);
                                                    var yValue = yValues.Count > 1 ? double.Parse(yValues[j], CultureInfo.InvariantCulture) : double.NaN;
                                                    var zValue = zValues.Count > 1 ? double.Parse(zValues[j], CultureInfo.InvariantCulture) : double.NaN;
                                                    points.Add(new Point3D(xValue, yValue, zValue));
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        #endregion

                        // Assigning serializes the points into PointsListString.
                        audioData.PointsList = points;
                        audioDataList.Add(audioData);
                    }
                }
            }
            catch (Exception)
            {
                // One bad block discards all earlier ones.
                audioDataList = null;
            }
            return audioDataList;
        }

        /// <summary>
        /// A header contains both "x data" and "x axis", compared in lower case.
        /// </summary>
        private static bool IsHeader(string line)
        {
            if (!string.IsNullOrEmpty(line)
                && line.ToLower().Contains("x data")
                && line.ToLower().Contains("x axis"))
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
