/*
 * A data record naming one file of an audio test, with its path, type and owning AudioTest; it has
 * no behaviour of its own.
 */
using System.Runtime.Serialization;

namespace VelreRia.AudioTesting
{
    /// <summary>
    /// IsReference keeps the link to AudioTest as a reference when serialized.
    /// </summary>
    [DataContract(IsReference = true)]
    public class AudioFile
    {
        #region Properties
        [DataMember]
        public int AudioFileId { get; set; }
        [DataMember]
        public string FileName { get; set; }
        [DataMember]
        public string FilePath { get; set; }
        [DataMember]
        public AudioDataTypes FileType { get; set; }
        [DataMember]
        public AudioTest AudioTest { get; set; }
        #endregion

        #region Constructors
        public AudioFile()
        {
        }

        public AudioFile(string fileName, string filePath, AudioDataTypes fileType, AudioTest audioTest)
        {
            FileName = fileName;
            FilePath = filePath;
            FileType = fileType;
            AudioTest = audioTest;
        }
        #endregion
    }
}
