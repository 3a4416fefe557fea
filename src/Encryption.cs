/*
 * Encrypts and decrypts strings with Rijndael, using a 32-byte key and a 16-byte IV that are both
 * derived from a password and the static salt. Text is handled as UTF-16 bytes and ciphertext as
 * Base64, and null input gives null output.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

public class Encryption
{
	/// <summary>
	/// Changing Salt through the setter changes every derived key, so earlier ciphertexts no longer
	/// decrypt.
	/// </summary>
	private static byte[] m_Salt = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };

	public static byte[] Salt
	{
		get { return m_Salt; }
		set { m_Salt = value; }
	}

	private enum CryptMode
	{
		/// <summary>
		/// Verschlüsseln
		/// </summary>
		cmEncrypt = 0,

		/// <summary>
		/// Entschlüsseln
		/// </summary>
		cmDecrypt = 1
	}

	/// <summary>
	/// Writes the whole input through a CryptoStream into memory; closing the stream flushes the
	/// final padded block, so ToArray must come after Close.
	/// </summary>
	private static byte[] Crypter(byte[] p_Input, byte[] p_Key, byte[] p_IV, CryptMode p_Mode)
	{
		MemoryStream mem = new MemoryStream();
		Rijndael rjndl = Rijndael.Create();
		rjndl.Key = p_Key;
		rjndl.IV = p_IV;

		ICryptoTransform transform;
		switch (p_Mode)
		{
			case CryptMode.cmEncrypt:
				transform = rjndl.CreateEncryptor();
				break;
			case CryptMode.cmDecrypt:
				transform = rjndl.CreateDecryptor();
				break;
			default:
				transform = rjndl.CreateEncryptor();
				break;
		}
		CryptoStream stream = new CryptoStream(mem, transform, CryptoStreamMode.Write);
		stream.Write(p_Input, 0, p_Input.Length);
		stream.Close();
		return mem.ToArray();
	}

	/// <summary>
	/// Verschlüsselt einen String
	/// </summary>
	/// <param name="p_clearText">Der unverschlüsselte Text</param>
	/// <param name="p_Password">Das Verschlüsselungs-Password</param>
	/// <returns>Der verschlüsselte Text</returns>
	public static string EncryptString(string p_clearText, string p_Password)
	{
		if (p_clearText==null)
			return null;
		byte[] clearBytes = System.Text.Encoding.Unicode.GetBytes(p_clearText);
		PasswordDeriveBytes pdb = new PasswordDeriveBytes(p_Password, m_Salt);
		// The key must be taken before the IV because both come from the same derived byte
		// sequence, and DecryptString takes them in the same order.
		byte[] encryptedData = Crypter(clearBytes, pdb.GetBytes(32), pdb.GetBytes(16), CryptMode.cmEncrypt);
		return Convert.ToBase64String(encryptedData);
	}

	/// <summary>
	/// Entschlüsselt einen codierten String
	/// </summary>
	/// <param name="p_CipherText">Der verschlüsselte String</param>
	/// <param name="p_Password">Das Entschlüsselungs-Password</param>
	/// <returns>Der ursprüngliche String</returns>
	public static string DecryptString(string p_CipherText, string p_Password)
	{
		if (p_CipherText==null)
			return null;
		// Input that is not Base64 throws here, which CLunchConfiguration.Deserialize catches.
		byte[] cipherBytes = Convert.FromBase64String(p_CipherText);
		PasswordDeriveBytes pdb = new PasswordDeriveBytes(p_Password, m_Salt);
		byte[] decryptedData = Crypter(cipherBytes, pdb.GetBytes(32), pdb.GetBytes(16), CryptMode.cmDecrypt);
		return System.Text.Encoding.Unicode.GetString(decryptedData);
	}
}
