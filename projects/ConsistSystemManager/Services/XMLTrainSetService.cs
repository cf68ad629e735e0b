/*
 * Writes a TrainSet as XML to the path stored in the set, encrypting it with AES in CBC mode under
 * the Key and IV fields, and reverses this when loading. Encrypt and Decrypt must keep the same
 * key, IV, mode and padding, or previously written files stop loading.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ConsistSystemManager.Models;

namespace ConsistSystemManager.Services
{
	// Serialize train sets to encrypted XML files
	public class XMLTrainSetService
	{
		/// <summary>
		/// Aes accepts 16, 24 or 32 key bytes and a 16-byte IV. Changing either value makes files
		/// already written unreadable.
		/// </summary>
		private static readonly byte[] Key = Encoding.UTF8.GetBytes("1234567890ABCDEF1234567890ABCDEF");
		private static readonly byte[] IV = Encoding.UTF8.GetBytes("ABCDEF1234567890");

		public static void SaveToFile(TrainSet set)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(TrainSet));

			using (var memoryStream = new MemoryStream())
			{
				serializer.Serialize(memoryStream, set);

				// Encrypt XML data before saving it, we do this for security reasons
				byte[] encryptedData = Encrypt(memoryStream.ToArray());

				// WriteAllBytes replaces any existing file at this path.
				File.WriteAllBytes(set.Path, encryptedData);
			}
		}

		public static TrainSet LoadFromFile(string filePath)
		{
			if (!File.Exists(filePath))
			{
				throw new FileNotFoundException($"The file '{filePath}' does not exist or is not a valid file.");
			}

			// Decryption runs before any XML is parsed. A damaged file, or one written under
			// another key, can throw here or yield bytes the serializer rejects, and GetTrainSet
			// catches both cases.
			using (var memoryStream = new MemoryStream(Decrypt(File.ReadAllBytes(filePath))))
			using (var reader = XmlReader.Create(memoryStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
			{
				XmlSerializer serializer = new XmlSerializer(typeof(TrainSet));

				return (TrainSet)serializer.Deserialize(reader);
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
					// PKCS7 pads to the next multiple of 16 bytes and adds a full block when the
					// input is already aligned: 100 bytes of XML become 112, and 112 become 128.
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
					// The padding is checked and stripped here, so the result is the exact
					// serialized XML.
					return decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
				}
			}
		}
	}
}
