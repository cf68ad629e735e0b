/*
 * Saves and loads ProgramData as XML encrypted with AES in CBC mode with PKCS7 padding, using a
 * key and IV fixed in the class. SaveToFile serializes to memory, encrypts, and writes to
 * program.Path. LoadFromFile decrypts, reads the XML as text to decide its format, then
 * deserializes either ProgramData directly or the legacy OldProgramData, which ProgramConverter
 * upgrades.
 */
using GalriRo.Models;
using GalriRo;
using RouteSystemManager.Models;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using GalriRo.Helpers;

namespace RouteSystemManager.Services
{
    public static class XmlProgramService
    {
        // Define a fixed 256-bit key (32 bytes) and 128-bit IV (16 bytes)
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("1234567890ABCDEF1234567890ABCDEF");
        /// <summary>
        /// Encrypt and Decrypt both use this Key and IV, so a file can be read back only with the
        /// same values.
        /// </summary>
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("ABCDEF1234567890");

        public static void SaveToFile(ProgramData program)
        {
            var serializer = new XmlSerializer(typeof(ProgramData));
            using (var ms = new MemoryStream())
            {
                serializer.Serialize(ms, program);
                byte[] encryptedBytes = Encrypt(ms.ToArray());
                // Any existing file at program.Path is overwritten, and its folder must already
                // exist.
                File.WriteAllBytes(program.Path, encryptedBytes);
            }
        }

        public static ProgramData LoadFromFile(string filePath)
        {
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"The file '{filePath}' does not exist or is not a valid file.");

            // Bytes not produced by SaveToFile usually fail the padding check in Decrypt, which
            // throws a CryptographicException.
            using (var fs = new MemoryStream(Decrypt(File.ReadAllBytes(filePath))))
            using (var reader = new StreamReader(fs))
            {
                var content = reader.ReadToEnd();
                // ReadToEnd consumed the stream, so it is rewound so the serializer reads the same
                // bytes from the start.
                fs.Position = 0;

                var defaultSerializer = new XmlSerializer(typeof(ProgramData));
                var legacySerializer = new XmlSerializer(typeof(OldProgramData));

                // The legacy format is detected by the text TerminalIndex anywhere in the XML,
                // including inside Comments or a station name.
                if (content.Contains("TerminalIndex"))
                {
                    var oldProgram = (OldProgramData)legacySerializer.Deserialize(fs);
                    return ProgramConverter.UpgradeProgram(oldProgram);
                }
                else
                {
                    return (ProgramData)defaultSerializer.Deserialize(fs);
                }
            }
        }

        private static byte[] Encrypt(byte[] plainBytes)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var encryptor = aes.CreateEncryptor())
                {
                    return encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
                }
            }
        }

        private static byte[] Decrypt(byte[] encryptedBytes)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using (var decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                }
            }
        }

    }
}
