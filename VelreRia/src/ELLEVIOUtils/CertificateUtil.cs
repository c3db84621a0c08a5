using System.Security.Cryptography.X509Certificates;

namespace ELLEVIOUtils
{
    /// <summary>
    /// The client certificate that the data server asks for. It is the maker's credential and is
    /// not in the repository, so nothing installs it here: the check tells whether it is in the
    /// user's certificate store.
    /// </summary>
    public static class CertificateUtil
    {
        public const string CERT_NAME = "ELLEVIO Updater Client";

        public static bool CheckAndInstallELLEVIOCertificate()
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                return store.Certificates.Find(X509FindType.FindBySubjectName, CERT_NAME, false).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
