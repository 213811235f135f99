namespace AesSupport
{
	/// <summary>
	/// Common base of the ciphers used for zip items: AesEncryptor (WinZip AES) and ZipCipher (PKWARE).
	/// Both work in place on the buffers they are given.
	/// </summary>
	internal abstract class EncryptionBase
	{
		/// <summary>
		/// True while encrypting, false while decrypting.
		/// </summary>
		internal bool isEncrypting;

		internal abstract void Encrypt(byte[] buffer, int offset, int count);

		internal abstract void Decrypt(byte[] buffer, int offset, int count);

		internal abstract void DecryptByte(ref byte value);
	}
}
