/*
 * Gathers the state of one configuration write: the target devices, results, callback, optional
 * cancellation token, TaskCompletionSource, configuration text and context, plus an abort flag.
 * The constructor is private, so instances come only from Empty(). Clean() restores exactly the
 * constructor's defaults, which lets one instance be reused.
 */
using System.Collections.Generic;
using ObsaRio.ELLEVIOEnums;

namespace ObsaRio
{
    internal class WriteConfigurationMetaData
    {
        public List<DeviceServiceOperationResult> Results { get; set; }
        /// <summary>
        /// The private setter means the list object is never replaced; AddDevice appends to it and
        /// Clean empties it.
        /// </summary>
        public List<Device> Devices { get; private set; }
        public SetHeadsetConfigurationByDeviceCallback DeviceCallback { get; set; }
        public System.Threading.CancellationToken? CancellationToken { get; set; } 
        public System.Threading.Tasks.TaskCompletionSource<DeviceServiceOperationResult> WriteConfigurationTcs { get; set; }
        public string Configuration { get; set; }
        public ulong Context { get; set; }

        private WriteConfigurationMetaData()
        {
            Results = new List<DeviceServiceOperationResult>();
            Devices = new List<Device>();
            DeviceCallback = null;
            CancellationToken = null;
            WriteConfigurationTcs = null;
            Configuration = string.Empty;
            Context = 0;

            abortRequested = false;
        }

        public void AddDevice(Device device)
        {
            Devices.Add(device);
        }

        public static WriteConfigurationMetaData Empty()
        {
            return new WriteConfigurationMetaData();
        }

        public void Clean()
        {
            Results.Clear();
            Devices.Clear();
            DeviceCallback = null;
            CancellationToken = null;
            WriteConfigurationTcs = null;
            Configuration = string.Empty;
            Context = 0;

            abortRequested = false;
        }

        /// <summary>
        /// An ordinary bool with no locking. RequestAbort sets it, and only the constructor or
        /// Clean clears it.
        /// </summary>
        private bool abortRequested;
        public void RequestAbort()
        {
            abortRequested = true;
        }
        public bool IsAbortRequested()
        {
            return abortRequested;
        }
    }

}
