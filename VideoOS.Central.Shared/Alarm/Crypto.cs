/*
 * Decrypts the device parameters ("mparam") an image server sends, with the login password as the
 * key. The text is Base64 of a 16-byte salt followed by AES-256-CBC ciphertext (PKCS7) of UTF-8
 * text; key and IV are derived from the password and the salt with PBKDF2 (Rfc2898DeriveBytes,
 * 1000 iterations, SHA-1). A wrong password or damaged text throws CryptographicException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace VideoOS.Central.Shared.Alarm
{
	public class Crypto
	{
		public string Decrypt(string source, string pass)
		{
			byte[] data = System.Convert.FromBase64String(source);
			byte[] salt = new byte[16];
			Array.Copy(data, salt, salt.Length);
			using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(pass, salt, 1000))
			using (Aes aes = Aes.Create())
			{
				aes.Key = derive.GetBytes(32);
				aes.IV = derive.GetBytes(16);
				using (ICryptoTransform decryptor = aes.CreateDecryptor())
				{
					byte[] plain = decryptor.TransformFinalBlock(data, salt.Length, data.Length - salt.Length);
					return Encoding.UTF8.GetString(plain);
				}
			}
		}
	}
}
