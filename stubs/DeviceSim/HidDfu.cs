/*
 * STAND-IN for the native HID DFU library (static C API; a device library, not in the repository).
 * Return codes: 0 success, -2 connection (nothing connected / no matching headset), -1 sequence
 * (upgrade without connect), -3 file open failed, -14 busy. hidDfuConnect selects the simulated
 * headsets with the vendor and product id (usage and usage page 0 match any) and gives their
 * count; hidDfuUpgradeBin writes the file to the first of them on a background thread, whose
 * progress hidDfuGetProgress and result hidDfuGetResult report; hidDfuStop ends it (result -22
 * when none runs); hidDfuResetDevice puts the headset back in Mode "HID".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using DeviceSim;

namespace HidDfuAPI
{
    public static class HidDfu
    {
        private static List<SimulatedHeadset> connected;
        private static volatile int progress;
        private static volatile int result;
        private static volatile bool running, stop;
        private static string lastError = string.Empty;
        private static IntPtr lastErrorText = IntPtr.Zero;

        public static int hidDfuConnect(ushort vid, ushort pid, ushort usage, ushort usagePage, out ushort count)
        {
            connected = SimulatedUsb.Devices.Where(h => h.VendorId == vid && h.ProductId == pid
                && (usage == 0 || h.Usage == usage) && (usagePage == 0 || h.UsagePage == usagePage)).ToList();
            count = (ushort)connected.Count;
            return connected.Count > 0 ? 0 : Fail(-2, "No matching device.");
        }

        public static int hidDfuDisconnect()
        {
            if (running) return -14;
            connected = null;
            return 0;
        }

        public static int hidDfuUpgradeBin(string fileLocation)
        {
            if (connected == null || connected.Count == 0) return Fail(-1, "Not connected.");
            if (running) return -14;
            if (!System.IO.File.Exists(fileLocation)) return Fail(-3, "Cannot open " + fileLocation);
            var headset = connected[0];
            progress = 0;
            result = 0;
            stop = false;
            running = true;
            new Thread(() =>
            {
                try
                {
                    bool written = headset.WriteFirmware(fileLocation, percent =>
                    {
                        if (stop) throw new OperationCanceledException();
                        progress = percent;
                    });
                    if (!written) result = Fail(-4, headset.LastError);
                }
                catch (OperationCanceledException)
                {
                    result = Fail(-8, "Upgrade stopped.");
                }
                running = false;
            }) { IsBackground = true }.Start();
            return 0;
        }

        public static int hidDfuGetProgress() => progress;

        public static int hidDfuGetResult() => result;

        public static int hidDfuStop(int reserved)
        {
            if (!running) return -22;
            stop = true;
            return 0;
        }

        public static int hidDfuResetDevice()
        {
            if (connected == null || connected.Count == 0) return Fail(-9, "Not connected.");
            connected[0].Mode = "HID";
            return 0;
        }

        public static IntPtr hidDfuGetLastError()
        {
            if (lastErrorText != IntPtr.Zero) Marshal.FreeHGlobal(lastErrorText);
            lastErrorText = Marshal.StringToHGlobalUni(lastError);
            return lastErrorText;
        }

        private static int Fail(int code, string message)
        {
            lastError = message ?? string.Empty;
            return code;
        }
    }
}
