using System;
using System.IO;

namespace Briderix.CalriTo.Zip
{
	/// <summary>
	/// Base class for streams that wrap an inner stream and transform
	/// the data read from or written to it.
	/// <para>You cannot explicitly instantiate this type or any of its derivatives.</para>
	/// </summary>
	public abstract class BaseStream: Stream
	{
		/// <summary>
		/// Error message for not supported Seek methods.
		/// </summary>
		internal const string SeekNotSupportedMessage = "Stream does not support seeking.";
		/// <summary>
		/// The wrapped stream.
		/// </summary>
		Stream m_innerStream;

		/// <summary>
		/// Instantiates the class with the innerStream.
		/// </summary>
		internal BaseStream(Stream innerStream)
		{
			// BaseStream does not copy or check innerStream. Close and Flush act directly on it.
			m_innerStream = innerStream;
		}

		/// <summary>
		/// Gets the innerStream.
		/// </summary>
		internal System.IO.Stream InnerStream
		{
			get { return m_innerStream; }
		}

		/// <summary>
		/// Closes the stream.
		/// </summary>
		public override void Close()
		{
			m_innerStream.Close();
		}

		/// <summary>
		/// Clear buffers of the wrapped stream.
		/// </summary>
		public override void Flush()
		{
			m_innerStream.Flush();
		}

		/// <summary>
		/// Not supported; always raises NotSupportedException.
		/// </summary>
		/// <param name="value">The length of the stream, in bytes.</param>
		public override void SetLength(long value)
		{
			throw new System.NotSupportedException(SeekNotSupportedMessage);
		}

		/// <summary>
		/// Not supported; always raises NotSupportedException.
		/// </summary>
		/// <param name="offset">A byte offset relative to the origin parameter.</param>
		/// <param name="origin">A value of type <see cref="System.IO.SeekOrigin"/> indicating the reference point for the offset.</param>
		/// <returns>Never returns.</returns>
		public override long Seek(long offset, System.IO.SeekOrigin origin)
		{
			throw new System.NotSupportedException(SeekNotSupportedMessage);
		}

		/// <summary>
		/// Gets a value indicating whether the inner stream supports reading; false otherwise.
		/// </summary>
		public override bool CanRead
		{
			get { return m_innerStream.CanRead; }
		}

		/// <summary>
		/// Gets a value indicating whether the inner stream supports seeking; false otherwise.
		/// </summary>
		public override bool CanSeek
		{
			// Always false, whatever the inner stream supports, because the transformed bytes do
			// not line up with inner positions.
			get { return false; }
		}

		/// <summary>
		/// Gets a value indicating whether the inner stream supports writing; false otherwise.
		/// </summary>
		public override bool CanWrite
		{
			get { return m_innerStream.CanWrite; }
		}
		/// <summary>
		/// Raise NotSupportException for 'Length' property, which is not supported
		/// by streams transforming data on the fly.
		/// </summary>
		public override long Length
		{
			get { throw new System.NotSupportedException(SeekNotSupportedMessage); }
		}

		/// <summary>
		/// Raise NotSupportException for 'Position' property, which is not supported
		/// by streams transforming data on the fly.
		/// </summary>
		public override long Position
		{
			get { throw new System.NotSupportedException(SeekNotSupportedMessage); }
			set { throw new System.NotSupportedException(SeekNotSupportedMessage); }
		}
	}

	/// <summary>
	/// Represents a Stream supporting AES encrypting any data written to it.
	/// </summary>
	[System.ComponentModel.LicenseProvider(typeof(LicenseValidation.ZipLicenseProvider))]
	public class AesEncryptingStream : BaseStream
	{
		#region Members

		MemoryStream m_saltStream;
		MemoryStream m_authenticationStream;
		AesSupport.AesEncryptor m_encrypter;
		bool m_authenticationPending;
		#endregion
		#region Constructor
		/// <summary>
		/// Instantiates the class with specified innerStream, encryption method, and password.
		/// Only supports AES encryption.
		/// </summary>
		/// <param name="innerStream">The inner stream to write encrypted data to.</param>
		/// <param name="encryption">The AES encryption method; one of Aes128Bit, Aes192Bit, or Aes256Bit.</param>
		/// <param name="password">The password.</param>
		/// <exception cref="System.ArgumentException"><c>ArgumentException</c> is raised when Standard encryption is specified.</exception>
		public AesEncryptingStream(System.IO.Stream innerStream, Encryption encryption,
			string password) : base(innerStream)
		{
			System.ComponentModel.LicenseManager.Validate(typeof(Briderix.CalriTo.Zip.AesEncryptingStream));

			// Only Standard and None are rejected. Any other value is treated as AES, and anything
			// not 128 or 192 uses the 16-byte salt.
			if (encryption == Encryption.Standard || encryption == Encryption.None)
			{
				throw new ArgumentException("Only AES encryption is supported.", "encryption");
			}
			byte[] pwVerify = new byte[2];
			byte[] decryptKey;

			// Salt length is 8, 12 or 16 bytes for 128, 192 or 256 bits. The output starts with
			// the salt plus a 2-byte verifier, so an AES-256 prefix is 18 bytes.
			if (encryption == Encryption.Aes128Bit)
			{
				decryptKey = new byte[8];
			}
			else if (encryption == Encryption.Aes192Bit)
			{
				decryptKey = new byte[12];
			}
			else
			{
				decryptKey = new byte[16];
			}

			// Whatever decryptKey and pwVerify hold after this call is written out as the prefix.
			m_encrypter = new AesSupport.AesEncryptor(password, pwVerify, ref decryptKey, true, encryption);
			m_saltStream = new MemoryStream(decryptKey.Length + pwVerify.Length);
			m_saltStream.Write(decryptKey, 0, decryptKey.Length);
			m_saltStream.Write(pwVerify, 0, pwVerify.Length);
			m_saltStream.Position = 0;
		}
	#endregion
	#region readwrite
		/// <summary>
		/// Pull mode. Plaintext is read from the inner stream and returned as salt, then encrypted
		/// data, then the 10-byte authentication code.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			int saltCount = 0;

			if (m_saltStream != null)
			{
				saltCount = m_saltStream.Read(buffer, offset, count);
				// Return the salt in the first buffer
				if (m_saltStream.Position == m_saltStream.Length)
				{
					m_saltStream = null;
					if (saltCount == count)
					{
						return saltCount;
					}
					else
					{
						return saltCount + Read(buffer, offset + saltCount, count - saltCount);
					}
				}
				else
				{
					return saltCount;
				}
			}

			int dataCount = InnerStream.Read(buffer, offset, count);
			m_encrypter.Encrypt(buffer, offset, dataCount);

			// Once all read, write the Authentication code
			if (dataCount == 0)
			{
				if (m_authenticationStream == null)
				{
					m_authenticationStream = new System.IO.MemoryStream(10);
					byte[] authCodeBuffer = new byte[10];
					m_encrypter.VerifyAuthCode(authCodeBuffer);
					m_authenticationStream.Write(authCodeBuffer, 0, authCodeBuffer.Length);
					m_authenticationStream.Position = 0;
				}
				dataCount = dataCount + m_authenticationStream.Read(buffer, offset, count);
			}

			return dataCount;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// The salt is written exactly once, ahead of the first data.
			if (m_saltStream != null)
			{
				// Write the salt when the first buffer is written
				byte[] salt = m_saltStream.GetBuffer();
				InnerStream.Write(salt, 0, salt.Length);
				m_saltStream = null;
				m_authenticationPending = true;
			}

			// The stream support compress/encrypt simutaneously
			m_encrypter.Encrypt(buffer, offset, count);
			InnerStream.Write(buffer, offset, count);
		}
		#endregion
		#region flush
		/// <summary>
		/// Clear buffers of the wrapped stream.
		/// </summary>
		public override void Flush()
		{
			// Write the salt when no other buffer is written.
			if (m_saltStream != null)
			{
				byte[] salt = m_saltStream.GetBuffer();
				InnerStream.Write(salt, 0, salt.Length);
				m_saltStream = null;
				m_authenticationPending = true;
			}

			base.Flush();
		}

		/// <summary>
		/// Write the authorization code once, after all data written, and close the wrapped stream.
		/// </summary>
		public override void Close()
		{
			if (m_authenticationPending)
			{
				m_authenticationPending = false;
				byte[] authCodeBuffer = new byte[10];
				m_encrypter.VerifyAuthCode(authCodeBuffer);
				InnerStream.Write(authCodeBuffer, 0, 10);
			}

			base.Close();
		}
	}
	#endregion


	/// <summary>
	/// Represents a Stream supporting AesEncryption on the Read side.
	/// </summary>
	[System.ComponentModel.LicenseProvider(typeof(LicenseValidation.ZipLicenseProvider))]
	public class AesDecryptingStream : BaseStream
	{
		#region Constructor

		/// <summary>
		/// Instantiates the class with the innerStream, the encryption and password to decrypt the AES
		/// encrypted data from the innerStream. Only supports AES encryption.
		/// </summary>
		/// <param name="innerStream">The inner stream to read encrypted data from.</param>
		/// <param name="encryption">The encryption method used; must be one of AesEncryption.</param>
		/// <param name="password">The password to decrypt the with.</param>
		/// <exception cref="System.ArgumentException"><c>ArgumentException</c> is raised when Standard encryption is specified.</exception>
		public AesDecryptingStream(System.IO.Stream innerStream,
			Encryption encryption, string password)
			: base(innerStream)
		{
			System.ComponentModel.LicenseManager.Validate(typeof(Briderix.CalriTo.Zip.AesDecryptingStream));

			if (encryption == Encryption.Standard || encryption == Encryption.None)
			{
				throw new ArgumentException("Only AES encryption is supported by AesDecryptingStream.", "encryption");
			}

			m_password = password;
			m_encryption = encryption;
		}
		#endregion

		#region Members
		String m_password;
		byte[] m_buffer;
		Encryption m_encryption;
		AesSupport.AesEncryptor m_decryptor;
		MemoryStream m_delayStream = new MemoryStream(10);
		MemoryStream m_passwordCheckStream;
		bool m_endOfStream;
		#endregion


		#region Read/write

		/// <summary>
		/// Pull-mode decrypt. The first call consumes the salt and verifier and checks the
		/// password. After that, 10 bytes are always held back, because the final 10 bytes of the
		/// stream are the authentication code, not data.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (m_endOfStream)
			{
				return 0;
			}

			if (m_decryptor == null)
			{
				byte[] passwordVerifier = new byte[2];
				byte[] passwordToVerify = new byte[2];
				byte[] decyptKey;

				if (m_encryption == Encryption.Aes128Bit)
				{
					decyptKey = new byte[8];
				}
				else if (m_encryption == Encryption.Aes192Bit)
				{
					decyptKey = new byte[12];
				}
				else
				{
					decyptKey = new byte[16];
				}
				InnerStream.Read(decyptKey, 0, decyptKey.Length);
				InnerStream.Read(passwordVerifier, 0, passwordVerifier.Length);

				m_decryptor = new AesSupport.AesEncryptor(m_password, passwordToVerify, ref decyptKey, false, m_encryption);

				if (!AesSupport.ByteHelpers.BytesEqual(passwordToVerify, passwordVerifier))
				{
					throw new ZipException(ErrorCode.InvalidPassword);
				}
				// m_buffer holds the 10 held-back bytes at the front, followed by newly read
				// bytes.
				m_buffer = new byte[count + 10];

				int delayReadCount = InnerStream.Read(m_buffer, 0, 10);
				if (delayReadCount != 10)
				{
					throw new ZipException(ErrorCode.InvalidWzAESEncryptionFormat);
				}
			}

			byte[] tmpbuffer;
			// When the buffer grows, the 10 held-back bytes are carried over to the front.
			if (m_buffer.Length < (count + 10))
			{
				tmpbuffer = new byte[count + 10];
				//move the bytes read last time to the buffer
				System.Array.Copy(m_buffer, 0, tmpbuffer, 0, 10);
				m_buffer = tmpbuffer;
			}

			// Read the requested bytes plus the number bytes for authentication code immediately from the next file.
			int readCount = InnerStream.Read(m_buffer, 10, count);

			// The last call to InnerStream.Read will not throw an exception if an authorization code does not exit
			// after the encrypted stream bytes.
			// Therefore we have to check if the return of read is 0  and first set has already been done.
			if (readCount == 0)
			{
				byte[] authenticationAll = new byte[10];
				byte[] authenticationRead = new byte[10];

				m_decryptor.VerifyAuthCode(authenticationAll);
				// delayed read and check
				m_endOfStream = true;

				System.Array.Copy(m_buffer, 0, authenticationRead, 0, 10);
				if (!AesSupport.ByteHelpers.BytesEqual(authenticationRead, authenticationAll))
				{
					throw new ZipException(ErrorCode.AESAuthenticationCodeMismatch);
				}

				return 0;
			}

			//read other
			for (int i = 0; i < readCount; i++)
			{
				buffer[offset + i] = m_buffer[i];
			}

			//move the bytes to the buffer
			for (int i = 0; i < 10; i++)
			{
				m_buffer[i] = m_buffer[i + readCount];
			}

			// Only the bytes handed out are decrypted; the held 10 stay raw for the code
			// comparison.
			m_decryptor.Decrypt(buffer, offset, readCount);

			return readCount;
		}

		/// <summary>
		/// Push-mode decrypt. The salt and 2-byte verifier may arrive across several calls and are
		/// collected first, 2 plus the salt length in total.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (m_decryptor == null)
			{
				int iPasswordVerifierLength;
				if (m_encryption == Encryption.Aes128Bit)
				{
					iPasswordVerifierLength = 8;
				}
				else if (m_encryption == Encryption.Aes192Bit)
				{
					iPasswordVerifierLength = 12;
				}
				else
				{
					iPasswordVerifierLength = 16;
				}
				if (m_passwordCheckStream == null)
				{
					m_passwordCheckStream = new MemoryStream(2 + iPasswordVerifierLength);
				}

				int neededPasswordBytesCount = Math.Min(m_passwordCheckStream.Capacity - Convert.ToInt32(m_passwordCheckStream.Position), count);
				m_passwordCheckStream.Write(buffer, offset, neededPasswordBytesCount);
				offset = offset + neededPasswordBytesCount;
				count = count - neededPasswordBytesCount;

				// Make sure there is data left after the password
				if (m_passwordCheckStream.Length < m_passwordCheckStream.Capacity)
				{
					return;
				}

				byte[] pwVerify = new byte[2];
				byte[] pwToVerify = new byte[2];
				byte[] decryptKey = new byte[iPasswordVerifierLength];

				System.Array.Copy(m_passwordCheckStream.GetBuffer(), 0, decryptKey, 0, iPasswordVerifierLength);
				System.Array.Copy(m_passwordCheckStream.GetBuffer(), iPasswordVerifierLength, pwVerify, 0, pwVerify.Length);

				m_decryptor = new AesSupport.AesEncryptor(m_password, pwToVerify, ref decryptKey, false, m_encryption);
				if (!AesSupport.ByteHelpers.BytesEqual(pwToVerify, pwVerify))
				{
					throw new ZipException(ErrorCode.InvalidPassword);
				}

				m_passwordCheckStream = null;

				// make sure there is data left after the password
				if (count == 0) return;
			}

			// Example: with 10 bytes delayed and count 4, fillCount is 4, remainCount 0 and
			// prefixCount 6. The first 4 delayed bytes are written, and the new delay is the other
			// 6 old bytes plus the 4 new ones.
			int fillCount = Math.Min(count, 10);
			int remainCount = count - fillCount;
			int prefixCount = 10 - fillCount;
			prefixCount = Math.Min((int)m_delayStream.Length, prefixCount);
			int delayEncryptLenght = (int)m_delayStream.Length - prefixCount;
			byte[] toEncryptBuffer = m_delayStream.GetBuffer();
			m_decryptor.Decrypt(toEncryptBuffer, 0, delayEncryptLenght);
			InnerStream.Write(toEncryptBuffer, 0, delayEncryptLenght);

			// decrypt the remain bytes
			m_decryptor.Decrypt(buffer, offset, remainCount);
			InnerStream.Write(buffer, offset, remainCount);

			//refresh the delay stream with the end 10 bytes
			m_delayStream = new System.IO.MemoryStream(10);
			m_delayStream.Write(toEncryptBuffer, delayEncryptLenght, prefixCount);
			m_delayStream.Write(buffer, offset + count - fillCount, fillCount);
		}
		#endregion



		#region flush

		/// <summary>
		/// Clear buffers of the wrapped stream and compare authorization code
		/// to check whether the decompressed data is correct.
		/// </summary>
		public override void Flush()
		{
			byte[] authenticationAll = new byte[10];
			m_decryptor.VerifyAuthCode(authenticationAll);
			byte[] authentication = m_delayStream.GetBuffer();
			if (!AesSupport.ByteHelpers.BytesEqual(authentication, authenticationAll))
			{
				throw new ZipException(ErrorCode.AESAuthenticationCodeMismatch);
			}

			base.Flush();
		}
		#endregion
	}

	/// <summary>
	/// Represents a Stream supporting ZipCrpto encrypting any data written to it.
	/// </summary>
	[System.ComponentModel.LicenseProvider(typeof(LicenseValidation.ZipLicenseProvider))]
	public class ZipEncryptingStream : BaseStream
	{
		AesSupport.ZipCipher m_encrypter;
		/// <summary>
		/// The 12-byte encryption header goes in front of the encrypted data.
		/// </summary>
		MemoryStream m_encryptionHeaderStream = new MemoryStream(12);

		/// <summary>
		/// Instantiates the class with specified innerstream and the password.
		/// </summary>
		/// <param name="innerStream">The inner stream to write encrypted data to.</param>
		/// <param name="password">The password.</param>
		/// <param name="crc">The CRC for the file that is in the inner stream.</param>
		public ZipEncryptingStream(System.IO.Stream innerStream, string password, long crc) : base(innerStream)
		{
			System.ComponentModel.LicenseManager.Validate(typeof(Briderix.CalriTo.Zip.ZipEncryptingStream));

			if (password == null || password.Length == 0)
			{
				throw new ZipException(ErrorCode.PasswordEmpty);
			}

			byte[] encryptionHeader = new byte[12];
			m_encrypter = new AesSupport.ZipCipher(password, crc, encryptionHeader, true);
			m_encryptionHeaderStream.Write(encryptionHeader, 0, 12);
			m_encryptionHeaderStream.Position = 0;
		}


		#region ReadWrite

		/// <summary>
		/// Pull mode: the 12 header bytes come first, then the encrypted inner data.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			int encryptionHeaderLength = 0;
			if (m_encryptionHeaderStream != null)
			{
				encryptionHeaderLength = m_encryptionHeaderStream.Read(buffer, offset, count);
				offset = offset + encryptionHeaderLength;
				count = count - encryptionHeaderLength;
				if (m_encryptionHeaderStream.Position == m_encryptionHeaderStream.Length)
				{
					m_encryptionHeaderStream = null;
					return encryptionHeaderLength + Read(buffer, offset, count);
				}
				else
				{
					return encryptionHeaderLength;
				}
			}

			encryptionHeaderLength = InnerStream.Read(buffer, offset, count);
			m_encrypter.EncryptBytes(buffer, offset, encryptionHeaderLength);
			return encryptionHeaderLength;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (m_encryptionHeaderStream != null)
			{
				// write the salt
				InnerStream.Write(m_encryptionHeaderStream.GetBuffer(), 0, 12);
				// reset so that does not happen again
				m_encryptionHeaderStream = null;
			}

			// The stream support compress/encrypt simutaneously
			m_encrypter.EncryptBytes(buffer, offset, count);
			InnerStream.Write(buffer, offset, count);
		}
		#endregion
	}

	/// <summary>
	/// Represents a Stream supporting ZIP encryption on teh Read side.
	/// </summary>
	[System.ComponentModel.LicenseProvider(typeof(LicenseValidation.ZipLicenseProvider))]
	public class ZipDecryptingStream : BaseStream
	{
		#region Constructors

		/// <summary>
		/// Instantiates the class with the innerStream, the one-byte check value, and password to decrypt the ZipCrypto
		/// </summary>
		/// <param name="innerStream">The inner stream to read encrypted data from.</param>
		/// <param name="password">The password to decrypt the with.</param>
		/// <param name="crc">The crc of the unencrypted file.</param>
		public ZipDecryptingStream(System.IO.Stream innerStream, string password, long crc) : base(innerStream)
		{
			System.ComponentModel.LicenseManager.Validate(typeof(Briderix.CalriTo.Zip.ZipDecryptingStream));

			if (password == null || password.Length == 0)
			{
				throw new ZipException(ErrorCode.PasswordRequired);
			}

			m_password = password;
			m_crc = crc;
		}
		#endregion

		#region Members

		private string m_password;
		private long m_crc;
		private AesSupport.ZipCipher m_decryptor;
		private MemoryStream m_passwordCheckStream;
		#endregion

		#region ReadWrite

		/// <summary>
		/// The first read consumes the 12-byte header to set up the cipher before any data is
		/// returned.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (m_decryptor == null)
			{
				byte[] encryptionHeader = new byte[12];
				InnerStream.Read(encryptionHeader, 0, 12);
				m_decryptor = new AesSupport.ZipCipher(m_password, m_crc, encryptionHeader, false);
			}

			int readCount = InnerStream.Read(buffer, offset, count);
			m_decryptor.DecryptBytes(buffer, offset, readCount);

			return readCount;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			// The 12-byte header may arrive over several writes; data is only decrypted once all
			// of it is held.
			if (m_decryptor == null)
			{
				if (m_passwordCheckStream == null)
				{	// seeking is not supported for write streaams; therefore need to keep a stream to write the password
					m_passwordCheckStream = new System.IO.MemoryStream(12);
				}

				int neededPasswordBytesCount = Math.Min(m_passwordCheckStream.Capacity - Convert.ToInt32(m_passwordCheckStream.Position), count);
				m_passwordCheckStream.Write(buffer, offset, neededPasswordBytesCount);
				offset = offset + neededPasswordBytesCount;
				count = count - neededPasswordBytesCount;

				if (m_passwordCheckStream.Length < m_passwordCheckStream.Capacity)
				{
					return;
				}

				m_decryptor = new AesSupport.ZipCipher(m_password, m_crc, m_passwordCheckStream.GetBuffer(), false);
				m_passwordCheckStream = null;
			}

			m_decryptor.DecryptBytes(buffer, offset, count);
			try
			{
				InnerStream.Write(buffer, offset, count);
			}
			catch (Exception e)
			{
				// BUGID000036 => Pickup other exceptions when writing in extraction,
				// e.g. user might cancel on overwrite prompt.
				if (m_decryptor != null && m_decryptor.PswdMightbeInvalid)
				{
					throw new ZipException(ErrorCode.InvalidPassword);
				}
				throw e; // Re-throw otherwise
			}
		}
		#endregion


		#region Properties

		/// <summary>
		/// Gets a value inidicating wheather the password shoud be checked.
		/// </summary>
		internal bool PasswordMaybeInvalid
		{
			get
			{
				bool ret = false;
				if (m_decryptor != null)
				{
					ret = m_decryptor.PswdMightbeInvalid;
				}
				return ret;
			}
		}
		#endregion
	}
}
