/*
 * Product version kinds and device purposes, each numbered from 0 in declared order.
 */
namespace VelreRia
{
    public enum ProductVersionTypes
    {
        Unknown,
        ELLEVIO_Updater_Online,
        ELLEVIO_Updater_Offline,
        ELLEVIO_Updater_Mac,
        ELLEVIO_Updater_Mac_Offline,
        Production,
        Elbetec,
        SystemTray
    }

    /// <summary>
    /// With no Unknown member, the default value 0 is ELLEVIOUpdater.
    /// </summary>
    public enum DevicePurposes { ELLEVIOUpdater, ELLEVIOConnect, AudioTesting }
}
