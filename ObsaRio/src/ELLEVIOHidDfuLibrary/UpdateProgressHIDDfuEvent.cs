using System;

namespace ObsaRio.ELLEVIOHidDfuLibrary
{
    /// <summary>The percent of a HID DFU upgrade that the native library reports on a poll.</summary>
    public class UpdateProgressHIDDfuEvent : EventArgs
    {
        public int Percent { get; set; }
    }
}
