/*
 * Read-only event data: the constructor stores the passed arrays by reference along with the
 * initialUpdate flag, and getter-only properties hand them to handlers unchanged.
 */
using System;
using VelreRia;

namespace ObsaRio.ELLEVIOServerInteraction
{
    /// <summary>The operating systems and device models of a database update.</summary>
    public class DatabaseUpdatedEventArgs : EventArgs
    {
        public DatabaseUpdatedEventArgs(OS[] operatingSystems, DeviceModel[] deviceModels, bool initialUpdate)
        {
            OperatingSystems = operatingSystems;
            DeviceModels = deviceModels;
            IsInitializingUpdate = initialUpdate;
        }

        public OS[] OperatingSystems { get; }
        public DeviceModel[] DeviceModels { get; }
        public bool IsInitializingUpdate { get; }
    }
}
