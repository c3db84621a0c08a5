/*
 * Stores a list of notifications as one text file and reads it back. Write serialises each item to
 * JSON and packs the items into a binary payload behind a fixed header and an item count. It then
 * Base64-encodes the payload, encrypts it with StringCipher, checks that the result decrypts back
 * to the same text, and only then writes the file. Read reverses the steps: it decrypts the text,
 * decodes the Base64 and unpacks the payload. Format problems are reported as
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using RenriVel;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Updater.Common.NotificationCenter
{
    public static class NotificationBinFileCodec
    {
        /// <summary>
        /// Read and Write pass this same passphrase to StringCipher.
        /// </summary>
        private const string FilePassword = "<notification-cache-password>";
        /// <summary>
        /// Marker written as an Int32 length followed by these six ASCII bytes. DecodePayload
        /// rejects a payload if either the length or the bytes differ.
        /// </summary>
        private static readonly byte[] FileHeader = Encoding.ASCII.GetBytes("BPNTF1");

        public static List<NotificationDtoItem> Read(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Input path is required.", nameof(filePath));

            if (!File.Exists(filePath))
                throw new FileNotFoundException("Input file not found.", filePath);

            // The whole file is read as UTF-8 text, which matches how Write saves it.
            string encoded = StringCipher.Decrypt(File.ReadAllText(filePath, Encoding.UTF8), FilePassword);

            // An empty or whitespace result from Decrypt is treated as a decryption failure rather
            // than as an empty cache.
            if (string.IsNullOrWhiteSpace(encoded))
                throw new InvalidDataException("Failed to decrypt the notifications cache.");

            byte[] payload;
            try
            {
                payload = Convert.FromBase64String(encoded);
            }
            catch (FormatException ex)
            {
                // A Base64 error is wrapped so that callers only need to handle
                // InvalidDataException for a corrupt cache.
                throw new InvalidDataException("The notifications cache payload is not valid Base64.", ex);
            }

            return DecodePayload(payload);
        }
        public static void Write(string filePath, IEnumerable<NotificationDtoItem> items)
        {
            if (string.IsNullOrWhiteSpace(filePath))
                throw new ArgumentException("Output path is required.", nameof(filePath));

            if (items == null)
                throw new ArgumentNullException(nameof(items));

            string encoded = Convert.ToBase64String(EncodePayload(items));
            string encrypted = StringCipher.Encrypt(encoded, FilePassword);
            // Before anything touches disk, the new ciphertext is decrypted and compared ordinally
            // with its Base64 input. A ciphertext that cannot be read back therefore never
            // overwrites an existing file.
            if (!string.Equals(StringCipher.Decrypt(encrypted, FilePassword), encoded, StringComparison.Ordinal))
            {
                throw new CryptographicException("Failed to encrypt the notifications cache.");
            }

            // File.WriteAllText replaces any file already at this path.
            File.WriteAllText(filePath, encrypted, Encoding.UTF8);
        }

        private static List<NotificationDtoItem> DecodePayload(byte[] payload)
        {
            using (var input = new MemoryStream(payload))
            using (var reader = new BinaryReader(input, Encoding.UTF8))
            {
                // Payload layout: Int32 header length, header bytes, Int32 item count, then one
                // length-prefixed UTF-8 JSON string per item. A truncated payload makes
                // BinaryReader throw EndOfStreamException instead of InvalidDataException.
                int headerLength = reader.ReadInt32();
                if (headerLength != FileHeader.Length || !reader.ReadBytes(headerLength).SequenceEqual(FileHeader))
                {
                    throw new InvalidDataException("The file does not contain a valid notifications cache header.");
                }

                int itemCount = reader.ReadInt32();
                // A count of zero returns an empty list. A negative count is rejected before the
                // loop runs.
                if (itemCount < 0)
                {
                    throw new InvalidDataException("The notifications cache contains an invalid item count.");
                }

                var items = new List<NotificationDtoItem>();
                for (int index = 0; index < itemCount; index++)
                {
                    // The JSON text "null" deserialises to null, which the check below rejects.
                    var item = JsonConvert.DeserializeObject<NotificationDtoItem>(reader.ReadString());
                    if (item == null)
                    {
                        throw new InvalidDataException("The notifications cache contains an empty notification.");
                    }

                    items.Add(item);
                }

                return items;
            }
        }

        private static byte[] EncodePayload(IEnumerable<NotificationDtoItem> source)
        {
            // The source is materialised once so that the count written at the start always equals
            // the number of strings that follow.
            var items = source.ToList();
            if (items.Any(item => item == null))
            {
                throw new InvalidDataException("The JSON contains a null notification.");
            }

            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output, Encoding.UTF8))
            {
                // Write(byte[]) stores the raw bytes with no length of its own, so the length is
                // written explicitly first for DecodePayload to check.
                writer.Write(FileHeader.Length);
                writer.Write(FileHeader);
                writer.Write(items.Count);

                foreach (var item in items)
                {
                    // Write(string) prefixes each string with a 7-bit-encoded length, which
                    // ReadString consumes on the way back.
                    writer.Write(JsonConvert.SerializeObject(item));
                }

                // Flushing before ToArray makes sure any buffered bytes are included in the
                // returned array.
                writer.Flush();
                return output.ToArray();
            }
        }
    }
}
