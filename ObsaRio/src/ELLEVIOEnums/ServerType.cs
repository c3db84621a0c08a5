/*
 * Server choice; Production is zero, so default(ServerType) is Production.
 */
namespace ObsaRio.ELLEVIOEnums
{
    public enum ServerType : int
    {
        Production = 0,

        Beta = 1
    }
}
