using System.Security.Cryptography;
using System.Text;

namespace AesSupport
{
	/// <summary>
	/// The traditional PKWARE encryption (ZipCrypto). Three keys start at fixed values, are
	/// updated with the password, and then with every plain byte. The data is preceded by a
	/// 12-byte header whose last byte is the high byte of the CRC, which serves as a password check.
	/// </summary>
	internal class ZipCipher : EncryptionBase
	{
		private uint key0 = 0x12345678;
		private uint key1 = 0x23456789;
		private uint key2 = 0x34567890;
		private bool passwordMightBeInvalid;

		/// <summary>
		/// When encrypting, header12 is filled with 11 random bytes and the check byte and comes back
		/// encrypted. When decrypting, header12 is the header read from the archive; it is decrypted
		/// in place and its check byte compared with the CRC.
		/// </summary>
		internal ZipCipher(string password, long crc, byte[] header12, bool encrypting)
		{
			isEncrypting = encrypting;
			foreach (byte b in Encoding.UTF8.GetBytes(password))
			{
				UpdateKeys(b);
			}

			if (encrypting)
			{
				new RNGCryptoServiceProvider().GetBytes(header12);
				header12[11] = (byte)(crc >> 24);
				EncryptBytes(header12, 0, 12);
			}
			else
			{
				DecryptBytes(header12, 0, 12);
				passwordMightBeInvalid = header12[11] != (byte)(crc >> 24);
			}
		}

		/// <summary>
		/// Gets whether the check byte of the header did not match, which means a wrong password
		/// (the check is one byte, so a wrong password slips through once in 256 times).
		/// </summary>
		internal bool PswdMightbeInvalid
		{
			get { return passwordMightBeInvalid; }
		}

		/// <summary>
		/// Encrypts in place.
		/// </summary>
		internal void EncryptBytes(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				byte plain = buffer[i];
				buffer[i] = (byte)(plain ^ StreamByte());
				UpdateKeys(plain);
			}
		}

		/// <summary>
		/// Decrypts in place.
		/// </summary>
		internal void DecryptBytes(byte[] buffer, int offset, int count)
		{
			for (int i = offset; i < offset + count; i++)
			{
				DecryptByte(ref buffer[i]);
			}
		}

		internal override void Encrypt(byte[] buffer, int offset, int count)
		{
			EncryptBytes(buffer, offset, count);
		}

		internal override void Decrypt(byte[] buffer, int offset, int count)
		{
			DecryptBytes(buffer, offset, count);
		}

		internal override void DecryptByte(ref byte value)
		{
			value = (byte)(value ^ StreamByte());
			UpdateKeys(value);
		}

		private byte StreamByte()
		{
			uint temp = (key2 | 2) & 0xFFFF;
			return (byte)((temp * (temp ^ 1)) >> 8);
		}

		private void UpdateKeys(byte value)
		{
			key0 = UtilityStream.CrcTable[(key0 ^ value) & 0xFF] ^ (key0 >> 8);
			key1 = (key1 + (key0 & 0xFF)) * 134775813 + 1;
			key2 = UtilityStream.CrcTable[(key2 ^ (key1 >> 24)) & 0xFF] ^ (key2 >> 8);
		}
	}
}
