/*
 * Checks that enciphered text hides its plain content and deciphers only with the same pass
 * phrase.
 */
using RenriVel;
using Xunit;

namespace Tests
{
    public class StringCipherTests
    {
        [Fact]
        public void TextReadsBackOnlyWithItsOwnPassPhrase()
        {
            string enciphered = StringCipher.Encrypt("[{\"OSId\":1}]", "first phrase");

            Assert.DoesNotContain("OSId", enciphered);
            Assert.Equal("[{\"OSId\":1}]", StringCipher.Decrypt(enciphered, "first phrase"));
            // A wrong phrase, or text the cipher never produced, is expected to give null rather
            // than throw.
            Assert.Null(StringCipher.Decrypt(enciphered, "second phrase"));
            Assert.Null(StringCipher.Decrypt("plain text it never wrote", "first phrase"));
        }
    }
}
