using System;

namespace RenriVel
{
    /// <summary>
    /// Stand-in for the pass-phrase cipher of stored passwords and of the SDK's offline data files.
    /// That cipher hides the product's own data from a reader, so no working cipher is written
    /// here: every call refuses, and callers end in their own error handling.
    /// </summary>
    public static class StringCipher
    {
        public static string Encrypt(string plainText, string passPhrase)
        {
            throw new NotSupportedException("The data cipher is not part of this build.");
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            throw new NotSupportedException("The data cipher is not part of this build.");
        }
    }
}
