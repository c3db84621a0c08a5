using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RenriVel
{
    /// <summary>
    /// Pass-phrase cipher of the files that the programs write and read back themselves (the SDK's
    /// offline database, the known-devices cache, the notification caches) and of stored passwords.
    /// AES with a key derived from the pass phrase and a random salt; the text is kept as Base64 of
    /// salt, IV, enciphered bytes and their HMAC. Decrypt gives null for text that it did not write
    /// or another pass phrase.
    /// </summary>
    public static class StringCipher
    {
        private const int SaltSize = 16;
        private const int IvSize = 16;
        private const int MacSize = 32;
        private const int Iterations = 10000;

        public static string Encrypt(string plainText, string passPhrase)
        {
            byte[] salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            DeriveKeys(passPhrase, salt, out byte[] key, out byte[] macKey);
            using (var aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.Key = key;
                output.Write(salt, 0, SaltSize);
                output.Write(aes.IV, 0, IvSize);
                using (var encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    byte[] enciphered = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    output.Write(enciphered, 0, enciphered.Length);
                }
                using (var hmac = new HMACSHA256(macKey))
                {
                    byte[] mac = hmac.ComputeHash(output.ToArray());
                    output.Write(mac, 0, MacSize);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string Decrypt(string cipherText, string passPhrase)
        {
            try
            {
                byte[] data = Convert.FromBase64String(cipherText.Trim());
                int length = data.Length - MacSize;
                if (length < SaltSize + IvSize)
                    return null;
                DeriveKeys(passPhrase, data.Take(SaltSize).ToArray(), out byte[] key, out byte[] macKey);
                using (var hmac = new HMACSHA256(macKey))
                {
                    if (!hmac.ComputeHash(data, 0, length).SequenceEqual(data.Skip(length)))
                        return null;
                }
                using (var aes = Aes.Create())
                {
                    aes.Key = key;
                    aes.IV = data.Skip(SaltSize).Take(IvSize).ToArray();
                    using (var decryptor = aes.CreateDecryptor())
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, SaltSize + IvSize, length - SaltSize - IvSize));
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException)
            {
                return null;
            }
        }

        private static void DeriveKeys(string passPhrase, byte[] salt, out byte[] key, out byte[] macKey)
        {
            using (var derived = new Rfc2898DeriveBytes(passPhrase, salt, Iterations))
            {
                key = derived.GetBytes(32);
                macKey = derived.GetBytes(32);
            }
        }
    }
}
