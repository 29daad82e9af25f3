/*
 * Decrypts file contents, or encrypts or decrypts byte arrays, using Rijndael in CBC mode with
 * 128-bit blocks. The key and IV are both taken from the SHA-256 hash of a password. The same
 * password therefore always gives the same key and IV, so data encrypted by encrypt can be
 * decrypted with the same password.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;

namespace SCSWizardLogic.Utils
{
		 public static class SCSEncryption
		 {
			public static byte[] ReadTextFromEncryptedFile(string filePath, System.Security.SecureString password)
			{
				byte[] encyptedBytesArray;

				using (FileStream fsInput = File.OpenRead(filePath))
				{
					encyptedBytesArray = new byte[fsInput.Length];
					fsInput.Read(encyptedBytesArray, 0, encyptedBytesArray.Length);
					fsInput.Close();
				}
				
				// An empty file gives an empty array without any decryption attempt.
				if (encyptedBytesArray.Length == 0)
					return new byte[0];

				return encrypt(password, encyptedBytesArray, CryptoAction.ActionDecrypt);
			}

			private static byte[] GetSha256Hash(System.Security.SecureString Password)
			{
				Byte[] clearBytes = Encoding.UTF8.GetBytes(RalleNix.Utils.SecureStringUtilities.ConvertToUnsecureString(Password));
				using (SHA256Managed sha256 = new SHA256Managed())
				{
					return sha256.ComputeHash(clearBytes);
				}

			}

			/// <summary>
			/// Takes bytes 0 to 15 of the 32-byte hash, which gives a 128-bit key.
			/// </summary>
			private static byte[] CreateKey(byte[] hash)
			{
				byte[] Key = new byte[16];
				for (int i = 0; i < 16; i++)
				{
					Key[i] = hash[i];
				}
				return Key;
			}

			/// <summary>
			/// Takes bytes 16 to 31 of the hash, so the key and IV use separate halves.
			/// </summary>
			private static byte[] CreateIV(byte[] hash)
			{
				byte[] IV = new byte[16];
				for (int i = 16, j = 0; i < 32; i++, j++ )
				{
					IV[j] = hash[i];
				}
				return IV;
			}

			/// <summary>
			/// Handles both directions despite its name. cryptoAction chooses the encryptor or the
			/// decryptor, and in either case the input is written through a CryptoStream into
			/// memory.
			/// </summary>
			public static byte[] encrypt(System.Security.SecureString password, Byte[] bytes2Encrypte, CryptoAction cryptoAction)
			{
				byte[] encryptedBytes;
				using (Rijndael rij = System.Security.Cryptography.Rijndael.Create())
				{
					//initialize rijndael alghoritm
					rij.BlockSize = 128;
					rij.Mode = CipherMode.CBC;
					byte[] hash = GetSha256Hash(password);
					byte[] Key = CreateKey(hash);
					byte[] iv = CreateIV(hash);

					using (MemoryStream ms = new MemoryStream())
					{
						if (cryptoAction == CryptoAction.ActionEncrypt)
						{
							using (CryptoStream cs = new CryptoStream(ms, rij.CreateEncryptor(Key, iv), CryptoStreamMode.Write))
							// using rijndael crypt stream write and encrypt
							{
								cs.Write(bytes2Encrypte, 0, bytes2Encrypte.Length);
							}
						}
						else
						{
							using (CryptoStream cs = new CryptoStream(ms, rij.CreateDecryptor(Key, iv), CryptoStreamMode.Write))
							{
								cs.Write(bytes2Encrypte, 0, bytes2Encrypte.Length);
							}
						}
						// Read only after the CryptoStream has been disposed, because disposing it
						// flushes the final padded block into ms.
						encryptedBytes = ms.ToArray();   
					}
				}

				return encryptedBytes;
			}
		 }
}
