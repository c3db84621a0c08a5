/*
 * Update event stages, numbered 0 to 3 from started to error.
 */
namespace ObsaRio.ELLEVIOInterfaces
{
    public enum EventUpdateType : int
    {
        StartedType = 0,

        ProgressType = 1,

        CompletedType = 2,

        ErrorType = 3,
    }
}
