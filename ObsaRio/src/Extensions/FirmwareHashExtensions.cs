using System.Collections;
using System.Security.Cryptography;

namespace ObsaRio
{
    public static class FirmwareHashExtensions
    {
        /// <summary>True when hash is the SHA-1 (20 bytes), MD5 (16 bytes) or else SHA-256 of data.</summary>
        public static bool IsFileHashMatches(this byte[] data, byte[] hash)
        {
            if (data == null || hash == null)
                return false;
            using (HashAlgorithm algorithm = hash.Length == 20 ? SHA1.Create() : hash.Length == 16 ? (HashAlgorithm)MD5.Create() : SHA256.Create())
                return StructuralComparisons.StructuralEqualityComparer.Equals(algorithm.ComputeHash(data), hash);
        }
    }
}
