/*
 * Accepts a null certificate without checking; any other certificate goes through the built-in
 * chain-trust validator, whose exception propagates when validation fails.
 */
using System.IdentityModel.Selectors;
using System.Security.Cryptography.X509Certificates;

namespace ObsaRio.ELLEVIOServerInteraction
{
    public class DummyCertValidator : X509CertificateValidator
    {
        public override void Validate(X509Certificate2 certificate)
        {
            if (certificate == null)
            {
                return;
            }

            ChainTrust.Validate(certificate);
        }
    }
}
