/*
 * Internal contract for a native HID DFU library. Progress, done and abort arrive as events, so
 * handlers attached after an upgrade starts can miss them. The same four ushort values select the
 * device in devicesCount, connect and upgradeWithConnect.
 */
using System;

namespace ObsaRio.ELLEVIOHidDfuLibrary
{
    /// <summary>
    /// List of defined callback functions from HIDDFU DLL CPP wrapper.
    /// </summary>
    interface IHIDDFULibrary
    {
        event EventHandler<UpdateProgressHIDDfuEvent> UpdateProgressEvent;
        event EventHandler<EventArgs> UpdateDoneEvent;
        event EventHandler<EventArgs> UpdateAbortEvent;

        int devicesCount(ushort vid, ushort pid, ushort usage, ushort usagePage);

        int AbortUpgrade();

        /// <summary>
        /// Returns a native pointer rather than a string, so the caller must marshal the text
        /// itself.
        /// </summary>
        IntPtr getLastError();

        int getResult();

        int resetDevice();

        int currentProgress();

        int connect(ushort vid, ushort pid, ushort usage, ushort usagePage);

        int disconnect();

        int upgradeWithConnect(string fileLocation, ushort vid, ushort pid, ushort usage, ushort usagePage);
    }
}
