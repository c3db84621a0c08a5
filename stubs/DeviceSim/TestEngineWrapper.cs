/*
 * STAND-IN for the chip vendor's test engine (native PS key access to a headset; a device, not in
 * the repository). TryOpenTestEngine gives a handle (0 when no headset has the path), PsRead and
 * PsWrite read and write the PS keys of the simulated headset, CloseTestEngine ends the handle.
 * A PS key that was never written reads as missing (false). PsWrite stores the headset's state
 * (SimulatedUsb.Save).
 */
using System.Collections.Generic;
using DeviceSim;

namespace BlueCreationWrappers
{
    public class TestEngineWrapper
    {
        private static uint nextHandle;
        private readonly Dictionary<uint, SimulatedHeadset> open = new Dictionary<uint, SimulatedHeadset>();

        public uint TryOpenTestEngine(string devicePath)
        {
            var headset = SimulatedUsb.Find(devicePath);
            if (headset == null) return 0;
            uint handle = ++nextHandle;
            open[handle] = headset;
            return handle;
        }

        public void CloseTestEngine(uint handle) => open.Remove(handle);

        public bool PsRead(uint handle, int psKey, out ushort[] data)
        {
            data = null;
            SimulatedHeadset headset;
            if (!open.TryGetValue(handle, out headset)) return false;
            lock (headset.PsKeys)
            {
                if (!headset.PsKeys.TryGetValue(psKey, out var stored)) return false;
                data = (ushort[])stored.Clone();
                return true;
            }
        }

        public bool PsWrite(uint handle, int psKey, ushort[] data)
        {
            SimulatedHeadset headset;
            if (!open.TryGetValue(handle, out headset) || data == null) return false;
            lock (headset.PsKeys) headset.PsKeys[psKey] = (ushort[])data.Clone();
            SimulatedUsb.Save(headset);
            return true;
        }
    }
}
