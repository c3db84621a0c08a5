/*
 * Delivers the firmware content with an int result; context has the UInt64 type that the Async
 * requests take.
 */
using VelreRia;

namespace ObsaRio.ELLEVIOServerInteraction
{
    public delegate void GetFirmwareContentCallback(int resultCode, FirmwareContent firmwareContent, ulong context);
}
