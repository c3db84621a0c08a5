/*
 * STAND-IN for what a headset keeps in its own memory across power cycles and host processes (a
 * device; not in the repository). Every process that simulates the headsets reads and writes one
 * file, which so plays the shared physical device:
 *   DEVICESIM_STATE (environment variable, read at each use) names the file; unset, it is
 *   devicesim/headsets.json in the user's temp folder (Path.GetTempPath()).
 * The file is a JSON object keyed by headset InstanceId; each entry holds FirmwareVersion,
 * FirmwareImage, ExternalFlash (byte arrays as base64), Configuration (name/value), PsKeys (key
 * number -> words) and Registers. A write replaces the whole file (temp file, then replace), so a
 * reader sees the old or the new file; a file that cannot be read or parsed reads as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace DeviceSim
{
    internal class HeadsetState
    {
        public string FirmwareVersion { get; set; }
        public byte[] FirmwareImage { get; set; }
        public byte[] ExternalFlash { get; set; }
        public Dictionary<string, string> Configuration { get; set; }
        public Dictionary<int, ushort[]> PsKeys { get; set; }
        public byte[] Registers { get; set; }

        public static HeadsetState Of(SimulatedHeadset headset)
        {
            var state = new HeadsetState
            {
                FirmwareVersion = headset.FirmwareVersion,
                FirmwareImage = headset.FirmwareImage,
                ExternalFlash = headset.ExternalFlash,
                Registers = (byte[])headset.Registers.Clone()
            };
            lock (headset.Configuration) state.Configuration = new Dictionary<string, string>(headset.Configuration);
            lock (headset.PsKeys) state.PsKeys = new Dictionary<int, ushort[]>(headset.PsKeys);
            return state;
        }

        public void ApplyTo(SimulatedHeadset headset)
        {
            headset.FirmwareVersion = FirmwareVersion;
            headset.FirmwareImage = FirmwareImage;
            headset.ExternalFlash = ExternalFlash;
            if (Registers != null) Array.Copy(Registers, headset.Registers, Math.Min(Registers.Length, headset.Registers.Length));
            lock (headset.Configuration)
            {
                headset.Configuration.Clear();
                foreach (var pair in Configuration ?? new Dictionary<string, string>()) headset.Configuration[pair.Key] = pair.Value;
            }
            lock (headset.PsKeys)
            {
                headset.PsKeys.Clear();
                foreach (var pair in PsKeys ?? new Dictionary<int, ushort[]>()) headset.PsKeys[pair.Key] = pair.Value;
            }
        }
    }

    internal static class StateFile
    {
        public static string Path => Environment.GetEnvironmentVariable("DEVICESIM_STATE") is string path && path.Length > 0
            ? path
            : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "devicesim", "headsets.json");

        /// <summary>Last write time of the file; DateTime.MinValue when there is none.</summary>
        public static DateTime LastWrite(string path) => File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;

        /// <summary>The stored states by InstanceId (empty when there is no file), or null when the file cannot be read.</summary>
        public static Dictionary<string, HeadsetState> Read(string path)
        {
            var states = new Dictionary<string, HeadsetState>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path)) return states;
            try
            {
                var stored = JsonConvert.DeserializeObject<Dictionary<string, HeadsetState>>(File.ReadAllText(path));
                if (stored == null) return null;
                foreach (var pair in stored) states[pair.Key] = pair.Value;
                return states;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                return null;
            }
        }

        public static void Write(string path, Dictionary<string, HeadsetState> states)
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(path)));
            string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(temp, JsonConvert.SerializeObject(states, Formatting.Indented));
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    if (File.Exists(path)) File.Replace(temp, path, null);
                    else File.Move(temp, path);
                    return;
                }
                catch (IOException) when (attempt < 10)
                {
                    // Another process replaced or held the file at that moment.
                    Thread.Sleep(10);
                }
            }
        }
    }
}
