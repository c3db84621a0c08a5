/*
 * Three Start calls share four ushort device selectors, and only StartDownloading adds a file
 * path; status comes back through a three-int event.
 */
using System;

namespace ObsaRio.ELLEVIOHidDfuLibrary
{
    public interface IHIDDfuWrapper
    {
        event Action<int, int, int> StatusHIDDFUUpdate;

        void StartReconfiguring(ushort vid, ushort pid, ushort usage, ushort usagePage);

        void StartDownloading(string fileLocation, ushort vid, ushort pid, ushort usage, ushort usagePage);

        void StartVerifying(ushort vid, ushort pid, ushort usage, ushort usagePage);
    }
}
