/*
 * Assigns fixed integer values to two named pipe events.
 */
namespace NamedPipes
{
    public enum PipeEvent
    {
        OpenUpdater = 1,
        DisconnectPipe = 2
    }
}
