using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Shared.Cryptography;

/// <summary>
/// AES-GCM over values kept in the settings files. The key is derived from this machine and user
/// and from the key name the value is stored under, so a value only decrypts under its own name.
/// The stored text is base64 of nonce, tag and cipher text.
/// </summary>
public static class Crypto
{
	private const int NonceSize = 12;
	private const int TagSize = 16;

	/// <summary>
	/// This machine and user, read once; each key name derives its own key from it.
	/// </summary>
	private static readonly byte[] MachineSecret = Encoding.UTF8.GetBytes(
		(File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName) + "/" + Environment.UserName);

	public static string Encrypt(string value, string keyName)
	{
		var plain = Encoding.UTF8.GetBytes(value ?? "");
		var data = new byte[NonceSize + TagSize + plain.Length];
		var nonce = data.AsSpan(0, NonceSize);
		RandomNumberGenerator.Fill(nonce);
		using var aes = new AesGcm(DeriveKey(keyName), TagSize);
		aes.Encrypt(nonce, plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
		return Convert.ToBase64String(data);
	}

	/// <summary>
	/// Text that is not base64 throws FormatException; a wrong key name or changed data throws
	/// CryptographicException. This format has no legacy predecessor, so onReencrypted is not called.
	/// </summary>
	public static string DecryptAndMigrateLegacyIfNeeded(string data, string keyName, Action<string> onReencrypted)
	{
		var bytes = Convert.FromBase64String(data);
		if (bytes.Length < NonceSize + TagSize)
		{
			throw new CryptographicException("Encrypted value is too short.");
		}
		var plain = new byte[bytes.Length - NonceSize - TagSize];
		using var aes = new AesGcm(DeriveKey(keyName), TagSize);
		aes.Decrypt(bytes.AsSpan(0, NonceSize), bytes.AsSpan(NonceSize + TagSize), bytes.AsSpan(NonceSize, TagSize), plain);
		return Encoding.UTF8.GetString(plain);
	}

	private static byte[] DeriveKey(string keyName)
	{
		return HKDF.DeriveKey(HashAlgorithmName.SHA256, MachineSecret, 32, Encoding.UTF8.GetBytes("evsatix-settings"), Encoding.UTF8.GetBytes(keyName));
	}
}
