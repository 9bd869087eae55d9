/*
 * Encrypts and decrypts strings with Rijndael in CBC mode and exchanges ciphertext as Base64 text;
 * it also derives PBKDF2 keys and hashes text with MD5 into Base64. EncryptString and
 * DecryptString take the key from the argument or from the static EncryptionKey, then hand off to
 * Encrypt and Decrypt. One static salt array serves as the IV in both directions and as the PBKDF2
 * salt, so Decrypt reverses Encrypt only with the same key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace Calverel
{
	/// <summary>
	/// Encryption and decryption helper for transmitting strings securely.
	/// </summary>
	public static class CalverelCrypto
	{
		#region Interface
		static readonly byte[] salt = new byte[16];
			
		public static string EncryptionKey {get;set;}
		public static string EncryptString(string plainText, string entropy = null)
		{
			// An explicit entropy wins over EncryptionKey. Whichever is used must be Base64 text
			// that decodes to a Rijndael key length of 16, 24 or 32 bytes.
			entropy = entropy ?? EncryptionKey;
			if (entropy == null) 
			{
				entropy = string.Empty;
			}
			return Encrypt (plainText, entropy);
		}

		public static string DecryptString(string cipherText, string entropy = null)
		{
			entropy = entropy ?? EncryptionKey;
			if (entropy == null)
			{
				entropy = string.Empty;
			}
			return Decrypt (cipherText, entropy);
		}
		#endregion
		#region Encrypt/Decrypt
		public static string Encrypt(string plainText, string entropy)
		{
			byte[] clearBytes = Encoding.UTF8.GetBytes(plainText);
			byte[] key = Convert.FromBase64String(entropy);

			RijndaelManaged rm = new RijndaelManaged();
			rm.Mode = CipherMode.CBC;
			ICryptoTransform ict = rm.CreateEncryptor(key, salt);
			MemoryStream memStrm = new MemoryStream();
			CryptoStream encStrm = new CryptoStream(memStrm, ict, CryptoStreamMode.Write);
			encStrm.Write(clearBytes, 0, clearBytes.Length);
			encStrm.FlushFinalBlock();

			byte[] encryptedBytes = memStrm.ToArray();
			memStrm.Close();
			encStrm.Close();

			return Convert.ToBase64String(encryptedBytes);
		}

		public static string Decrypt(string cipherText, string entropy)
		{
			byte[] cipherBytes = Convert.FromBase64String(cipherText);
			byte[] key = Convert.FromBase64String(entropy);
			RijndaelManaged rm = new RijndaelManaged();

			rm.Mode = CipherMode.CBC;
			ICryptoTransform ict = rm.CreateDecryptor(key, salt);
			MemoryStream memStrm = new MemoryStream(cipherBytes);
			CryptoStream decStrm = new CryptoStream(memStrm, ict , CryptoStreamMode.Read);

			// Padded ciphertext is never shorter than its plaintext, so a buffer of the cipher
			// length can hold the result, and byteCount trims the unused tail.
			byte[] decryptedBytes = new byte[cipherBytes.Length];

			int byteCount = decStrm.Read(decryptedBytes, 0, decryptedBytes.Length);
			memStrm.Close ();
			decStrm.Close ();

			return Encoding.UTF8.GetString (decryptedBytes, 0, byteCount);
		}

		#endregion
		#region Specific Crypto Mechanisms
		public static byte[] GetPBKDF2key(string secret)
		{
			// 1000 iterations over the shared salt, taking 32 bytes for a 256-bit key.
			Rfc2898DeriveBytes key = new Rfc2898DeriveBytes (secret, salt, 1000);
			return key.GetBytes (32);
		}

		public static string GetHashedString(string text)
		{
			byte[] result = GetHashedBytes (text);
			return CalverelCoding.GetBase64String (result);
		}

		public static byte[] GetHashedBytes(string text)
		{
			byte[] challengeBytes = CalverelCoding.GetEncodedText (text);
			return ((HashAlgorithm)CryptoConfig.CreateFromName ("MD5")).ComputeHash (challengeBytes);
		}

		#endregion
	}
}
