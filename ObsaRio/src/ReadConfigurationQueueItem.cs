/*
 * A plain mutable holder pairing a query callback and ulong context with an int result and
 * configuration text.
 */
using ObsaRio.ELLEVIOEnums;
using RenriVel;

namespace ObsaRio
{
    internal class ReadConfigurationQueueItem
    {
        public QueryHeadsetConfigurationCallback Callback;
        public ulong Context;
        public int Result;
        public string Configuration;

        public ReadConfigurationQueueItem() { }
    }
}
