/*
 * Describes one register configuration with a register number, method, byte shift, ByteData value,
 * register data as text and group index; only RegDataString and GroupIndex carry DataMember.
 */
using ELLEVIOUtils;
using System.Runtime.Serialization;

namespace VelreRia
{
    public class HIDConfiguration : IConfiguration
    {
        public int Reg;
        public HIDConfigurationMethod Method;
        public ushort ByteShift;
        public ByteData ByteValue;

        [DataMember]
        public string RegDataString;
        [DataMember]
        public ushort GroupIndex;

        /// <summary>
        /// Both array views are recomputed from RegDataString on every read.
        /// </summary>
        public ushort[] RegUInts
        {
            get { return RegDataString.ToUIntArray(); }
        }

        public byte[] RegBytes
        {
            get { return RegDataString.ToByteArray(); }
        }

        public HIDConfiguration(int reg, HIDConfigurationMethod method, ushort byteShift, ByteData byteValue,
            string regData, ushort groupIndex)
        {
            this.Reg = reg;
            this.Method = method;
            this.ByteShift = byteShift;
            this.ByteValue = byteValue;
            this.RegDataString = regData;
            this.GroupIndex = groupIndex;
        }
    }
}
