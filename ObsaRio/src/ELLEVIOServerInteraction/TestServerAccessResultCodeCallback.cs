#region Testing Server Connectivity
namespace ObsaRio.ELLEVIOServerInteraction
{
    /// <summary>
    /// Calllback for testing server connection
    /// </summary>
    public delegate void TestServerAccessCallback(int resultCode, System.UInt64 context);
}
#endregion
