namespace ObsaRio.ELLEVIOServerInteraction
{
    /// <summary>
    /// Invoked when the driver content has been retrieved from the server.
    /// </summary>
    public delegate void GetDriverContentCallback(int resultCode, byte[] driverContent, ulong context);

    /// <summary>
    /// Invoked when the firmware content has been retrieved from the server.
    /// </summary>
    public delegate void GetFirmwareContentCallback(int resultCode, VelreRia.FirmwareContent firmwareContent, ulong context);

    /// <summary>
    /// Invoked when the server access test completes.
    /// </summary>
    public delegate void TestServerAccessCallback(int resultCode, ulong context);
}
