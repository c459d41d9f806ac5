/*
 * Registry helpers of the product: every value lives under one key of the product below
 * LocalMachine. Parameters that must not be read as plain text are protected with the framework's
 * ProtectedData (machine scope, so the installer and the service share them) and kept as Base64.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VideoOS.Central.Util
{
	public class Util
	{
		/// <summary>
		/// The product's key below HKEY_LOCAL_MACHINE.
		/// </summary>
		public const string RegistryKey = @"SOFTWARE\VideoOS\Central";

		/// <summary>
		/// Reads a value of the product's key; null when the key or the value does not exist.
		/// </summary>
		public static string ReadRegistryValue(string name)
		{
			return ReadRegistryValue(name, null);
		}

		public static string ReadRegistryValue(string name, string defaultValue)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey))
			{
				if (key == null)
					return defaultValue;
				object value = key.GetValue(name);
				return value == null ? defaultValue : value.ToString();
			}
		}

		public static void WriteRegistryValue(string name, string value)
		{
			using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKey))
			{
				key.SetValue(name, value == null ? "" : value);
			}
		}

		public static void RemoveRegistryValue(string name)
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey, true))
			{
				if (key != null)
					key.DeleteValue(name, false);
			}
		}

		public static void SaveAndEncryptParameter(string name, string value)
		{
			byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.LocalMachine);
			WriteRegistryValue(name, Convert.ToBase64String(data));
		}

		/// <summary>
		/// The decrypted value, or null when it is not stored or cannot be decrypted.
		/// </summary>
		public static string LoadAndDecryptParameter(string name)
		{
			string stored = ReadRegistryValue(name);
			if (stored == null || stored.Length == 0)
				return null;
			try
			{
				byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.LocalMachine);
				return Encoding.UTF8.GetString(data);
			}
			catch (Exception)
			{
				return null;
			}
		}
	}
}
