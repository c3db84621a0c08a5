using System;
using System.IO;

namespace ELLEVIOUtils
{
    /// <summary>
    /// The SDK client's own id: made once and kept in the user's application data, so it stays the
    /// same from one run to the next.
    /// </summary>
    public static class ClientIdManager
    {
        private static readonly string ClientIdPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELLEVIO", "ClientId.txt");

        public static Guid GetOrCreate()
        {
            if (File.Exists(ClientIdPath) && Guid.TryParse(File.ReadAllText(ClientIdPath).Trim(), out Guid clientId))
                return clientId;

            clientId = Guid.NewGuid();
            Directory.CreateDirectory(Path.GetDirectoryName(ClientIdPath));
            File.WriteAllText(ClientIdPath, clientId.ToString());
            return clientId;
        }
    }
}
