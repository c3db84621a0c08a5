/*
 * STAND-IN for the HID reports that the SDK exchanges with a headset (the generic HID library and
 * the Windows HID calls under it; a device, not in the repository). Each call finds the simulated
 * headset by path (SimulatedUsb.Find) and answers from its state; an unknown path gives null, -1
 * or false.
 *   ReadFirmwareVersion / ReadMacAddress / ReadBatteryLevel   the headset's values; a battery read
 *                                     also reaches the listener of StartListening for that path
 *   ReadRegisters / WriteRegisters    the 256 HID configuration registers (copy / write at reg)
 *   SwitchToDfu                       Mode "DFU", then the headset re-enumerates
 *   Reset                             Mode "HID", then the headset re-enumerates
 *   RestoreDefaults                   registers zeroed and PS keys cleared, then Reset
 * Register writes and RestoreDefaults store the headset's state (SimulatedUsb.Save).
 */
using System;
using System.Collections.Generic;
using DeviceSim;

namespace ObsaRio.ELLEVIOGenericHidLibrary
{
    public static class GenericHid
    {
        private static readonly Dictionary<string, Action<int>> batteryListeners = new Dictionary<string, Action<int>>(StringComparer.OrdinalIgnoreCase);

        public static string ReadFirmwareVersion(string devicePath) => SimulatedUsb.Find(devicePath)?.FirmwareVersion;

        public static string ReadMacAddress(string devicePath) => SimulatedUsb.Find(devicePath)?.MacAddress;

        public static void StartListening(string devicePath, Action<int> batteryLevelReceived)
        {
            lock (batteryListeners) batteryListeners[devicePath] = batteryLevelReceived;
        }

        public static int ReadBatteryLevel(string devicePath)
        {
            var headset = SimulatedUsb.Find(devicePath);
            if (headset == null) return -1;
            Action<int> listener;
            lock (batteryListeners) batteryListeners.TryGetValue(devicePath, out listener);
            listener?.Invoke(headset.BatteryLevel);
            return headset.BatteryLevel;
        }

        public static byte[] ReadRegisters(string devicePath) => (byte[])SimulatedUsb.Find(devicePath)?.Registers.Clone();

        public static bool WriteRegisters(string devicePath, int reg, byte[] data)
        {
            var headset = SimulatedUsb.Find(devicePath);
            if (headset == null || data == null || reg < 0 || reg + data.Length > headset.Registers.Length) return false;
            Array.Copy(data, 0, headset.Registers, reg, data.Length);
            SimulatedUsb.Save(headset);
            return true;
        }

        public static bool SwitchToDfu(string devicePath) => Reboot(devicePath, "DFU");

        public static bool Reset(string devicePath) => Reboot(devicePath, "HID");

        public static bool RestoreDefaults(string devicePath)
        {
            var headset = SimulatedUsb.Find(devicePath);
            if (headset == null) return false;
            Array.Clear(headset.Registers, 0, headset.Registers.Length);
            lock (headset.PsKeys) headset.PsKeys.Clear();
            SimulatedUsb.Save(headset);
            return Reset(devicePath);
        }

        private static bool Reboot(string devicePath, string mode)
        {
            var headset = SimulatedUsb.Find(devicePath);
            if (headset == null) return false;
            headset.Mode = mode;
            SimulatedUsb.Reenumerate(headset);
            return true;
        }
    }
}
