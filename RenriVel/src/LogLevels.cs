namespace RenriVel
{
    /// <summary>
    /// Log levels that callers pass as integers; Info = 3 is the SDK's default.
    /// </summary>
    public enum LogLevels
    {
        Fatal = 0,
        Error = 1,
        Warn = 2,
        Info = 3,
        Debug = 4,
        Trace = 5
    }
}
