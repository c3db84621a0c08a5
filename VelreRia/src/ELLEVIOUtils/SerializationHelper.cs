using System.IO;
using System.Xml.Serialization;

namespace ELLEVIOUtils
{
    /// <summary>XML text of an object, as the SDK sends devices to the UI, and back.</summary>
    public static class SerializationHelper
    {
        public static string SerializeObject<T>(this T value)
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                return writer.ToString();
            }
        }

        public static T DeserializeXmlString<T>(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
