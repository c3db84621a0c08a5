/*
 * Where SDK data comes from; ConfigFile is zero, so it is the default value.
 */
namespace ObsaRio.ELLEVIOEnums
{
    public enum SdkDataSourceMode : int
    {
        ConfigFile = 0,

        Online = 1,

        Offline = 2,
    }
}
