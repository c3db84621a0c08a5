namespace VelreRia
{
    /// <summary>
    /// Product version types enum with Android support
    /// </summary>
    public enum ProductVersionTypesWithAndroid
    {
        /// <summary>
        /// Unknown is pinned to zero so an unset or default value reads as Unknown; the members
        /// after it count up from one.
        /// </summary>
        Unknown = 0,
        ELLEVIO_Updater_Online,
        ELLEVIO_Updater_Offline,
        ELLEVIO_Updater_Mac,
        ELLEVIO_Updater_Mac_Offline,
        ELLEVIO_Updater_Android
    }

    public enum PromptType
    {
        Connect,
        AfterUpdate
    }
}
