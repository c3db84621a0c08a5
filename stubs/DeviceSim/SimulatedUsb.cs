/*
 * STAND-IN for the USB/HID headsets (a device; not in the repository). A simulated headset that
 * enumerates, answers reads from its own state, takes a firmware image and reports progress.
 *
 * API (all in namespace DeviceSim):
 *   SimulatedUsb.Devices                 snapshot list of the attached headsets
 *   SimulatedUsb.Attached / .Detached    events (SimulatedHeadset) raised by Attach / Detach
 *   SimulatedUsb.Attach(h) / Detach(h)   plug / unplug a headset
 *   SimulatedUsb.Reenumerate(h)          Detach then Attach (what a real device does after a reset)
 *   SimulatedUsb.Find(id)                headset whose DevicePath, InstanceId or ContainerId equals id
 *                                        (case-insensitive) or whose DevicePath contains id; else null
 *   SimulatedUsb.Reset()                 back to the start state (event handlers are kept)
 *   SimulatedUsb.Save(h)                 stores the headset's state in the state file
 *   SimulatedHeadset                     see SimulatedHeadset.cs
 *
 * Start state: DEVICESIM_HEADSETS (environment variable, integer, default 1) default headsets are
 * attached. Headset n (0-based) has VendorId 0x04D2 (1234), ProductId 0x0010 (16) - the ids the
 * SDK's own comments use as their example (DeviceService.WindowsMessages.cs IdsToString) - Name "Simulated
 * Headset", FirmwareVersion "1.0.0", Mode "HID", BatteryLevel 80, MacAddress 00:11:22:33:44:nn, and
 *   DevicePath  \\?\hid#vid_04d2&pid_0010#sim&n#{4d1e55b2-f16f-11cf-88cb-001111000030}
 *   InstanceId  HID\VID_04D2&PID_0010\SIM&n
 *   ContainerId {00000000-0000-0000-0000-00000000000n}  (n in hex, 12 digits)
 *
 * Stored state: what a headset keeps (see StateFile.cs) lives in the state file that all processes
 * share. Reset and Attach give a headset its stored state (by InstanceId); Devices, Find and Attach
 * first read the file again when its last write time differs from when this process last read or
 * wrote it, and give the attached headsets the stored state (an unreadable file keeps the current
 * state). Save (called where the stored state changes: WriteFirmware, SetConfiguration, PS key and
 * register writes, external flash and image transfers) writes the headset's entry into the file,
 * keeping the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DeviceSim
{
    public static class SimulatedUsb
    {
        public const int DefaultVendorId = 0x04D2;
        public const int DefaultProductId = 0x0010;

        private static readonly object Sync = new object();
        private static readonly List<SimulatedHeadset> attached = new List<SimulatedHeadset>();
        private static Dictionary<string, HeadsetState> stored = new Dictionary<string, HeadsetState>(StringComparer.OrdinalIgnoreCase);
        private static string storedPath;
        private static DateTime storedTime;

        public static event Action<SimulatedHeadset> Attached;
        public static event Action<SimulatedHeadset> Detached;

        static SimulatedUsb()
        {
            Reset();
        }

        public static IList<SimulatedHeadset> Devices
        {
            get { lock (Sync) { Refresh(); return attached.ToList(); } }
        }

        public static SimulatedHeadset CreateDefault(int n)
        {
            return new SimulatedHeadset
            {
                VendorId = DefaultVendorId,
                ProductId = DefaultProductId,
                DevicePath = $@"\\?\hid#vid_04d2&pid_0010#sim&{n}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}",
                InstanceId = $@"HID\VID_04D2&PID_0010\SIM&{n}",
                ContainerId = "{00000000-0000-0000-0000-" + n.ToString("x12") + "}",
                Name = "Simulated Headset",
                FirmwareVersion = "1.0.0",
                Mode = "HID",
                BatteryLevel = 80,
                MacAddress = "00:11:22:33:44:" + n.ToString("X2")
            };
        }

        /// <summary>Detaches every headset without events, then attaches the default ones (DEVICESIM_HEADSETS) with their stored state.</summary>
        public static void Reset()
        {
            int count;
            if (!int.TryParse(Environment.GetEnvironmentVariable("DEVICESIM_HEADSETS"), out count))
            {
                count = 1;
            }
            lock (Sync)
            {
                attached.Clear();
                for (int n = 0; n < count; n++)
                {
                    attached.Add(CreateDefault(n));
                }
                storedPath = null;
                Refresh();
            }
        }

        public static void Attach(SimulatedHeadset headset)
        {
            lock (Sync)
            {
                if (attached.Contains(headset)) return;
                Refresh();
                Apply(headset);
                attached.Add(headset);
            }
            Attached?.Invoke(headset);
        }

        public static void Detach(SimulatedHeadset headset)
        {
            lock (Sync)
            {
                if (!attached.Remove(headset)) return;
            }
            Detached?.Invoke(headset);
        }

        public static void Reenumerate(SimulatedHeadset headset)
        {
            Detach(headset);
            Attach(headset);
        }

        public static SimulatedHeadset Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            lock (Sync)
            {
                Refresh();
                return attached.FirstOrDefault(h => string.Equals(h.DevicePath, id, StringComparison.OrdinalIgnoreCase)
                                                 || string.Equals(h.InstanceId, id, StringComparison.OrdinalIgnoreCase)
                                                 || string.Equals(h.ContainerId, id, StringComparison.OrdinalIgnoreCase))
                    ?? attached.FirstOrDefault(h => h.DevicePath != null && h.DevicePath.IndexOf(id, StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }

        /// <summary>Writes the headset's state into the state file, keeping the other headsets' entries.</summary>
        public static void Save(SimulatedHeadset headset)
        {
            if (headset.InstanceId == null) return;
            lock (Sync)
            {
                // What another process wrote since reaches the other headsets, not this one's change.
                Refresh(headset);
                stored[headset.InstanceId] = HeadsetState.Of(headset);
                storedPath = StateFile.Path;
                StateFile.Write(storedPath, stored);
                storedTime = StateFile.LastWrite(storedPath);
            }
        }

        /// <summary>
        /// Reads the state file again when it changed since this process last read or wrote it, and
        /// gives the attached headsets but the one excepted their stored state (under Sync).
        /// </summary>
        private static void Refresh(SimulatedHeadset except = null)
        {
            string path = StateFile.Path;
            DateTime time = StateFile.LastWrite(path);
            if (path == storedPath && time == storedTime) return;
            var states = StateFile.Read(path);
            if (states == null) return;
            stored = states;
            storedPath = path;
            storedTime = time;
            foreach (var headset in attached.Where(h => h != except)) Apply(headset);
        }

        private static void Apply(SimulatedHeadset headset)
        {
            HeadsetState state;
            if (headset.InstanceId != null && stored.TryGetValue(headset.InstanceId, out state)) state.ApplyTo(headset);
        }
    }
}
