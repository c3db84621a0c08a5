/*
 * Data server results: Success is zero and every other member is negative, from -1 to -4.
 */
namespace ObsaRio.ELLEVIOEnums
{
    public enum DataServerOperationResult : int
    {
        Success = 0,
        UnknownError = -1,
        CertificateNotInstalled = -2,
        InvalidServerResponse = -3,
        ServerNotAvailable = -4
    }
}
