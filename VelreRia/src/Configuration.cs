/*
 * Describes one configuration change keyed by an integer PSKey, carrying a method, a word shift, a
 * WordData value, the key data as text and a group index; the constructor fills every field.
 */
using ELLEVIOUtils;
using System.Runtime.Serialization;
using System.Web;

namespace VelreRia
{
    [DataContract]
    public class Configuration : IConfiguration
    {
        [DataMember]
        public int PSKey;
        [DataMember]
        public ConfigurationMethod Method;
        [DataMember]
        public ushort WordShift;
        [DataMember]
        public WordData WordValue;
        [DataMember]
        public string PSKeyDataString;
        [DataMember]
        public ushort GroupIndex;

        /// <summary>
        /// Both array views are computed from PSKeyDataString on every read, so they follow any
        /// later change to that string.
        /// </summary>
        public ushort[] PSKeyUInts
        {
            get { return PSKeyDataString.ToUIntArray(); }
        }

        public byte[] PSKeyBytes
        {
            get { return PSKeyDataString.ToByteArray(); }
        }

        public Configuration(int psKey, ConfigurationMethod method, ushort byteShift, WordData byteValue, string psKeyData, ushort groupIndex)
        {
            this.PSKey = psKey;
            this.Method = method;
            this.WordShift = byteShift;
            this.WordValue = byteValue;
            this.PSKeyDataString = psKeyData;
            this.GroupIndex = groupIndex;
        }

    }
}
