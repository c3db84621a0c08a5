using System.IO;
using System.Text;

namespace Helper.Properties
{
    /// <summary>
    /// The built-in English documents of the Help and About windows, embedded from doc/.
    /// </summary>
    internal static class Resources
    {
        internal static string ReadMe => Load("ReadMe.rtf");

        internal static string Troubleshooting => Load("Troubleshooting.rtf");

        private static string Load(string name)
        {
            using (var stream = typeof(Resources).Assembly.GetManifestResourceStream("Helper.doc." + name))
            using (var reader = new StreamReader(stream, Encoding.Default))
                return reader.ReadToEnd();
        }
    }
}
