/*
 * Encrypts and decrypts zip data with AES by handing each buffer to a native helper library,
 * choosing its 32- or 64-bit build from the process pointer size. The constructor writes the
 * matching library next to the executing assembly from an embedded resource when it is absent. It
 * then checks the password, salt and key size, makes a random salt when encrypting, and asks the
 * library how large its state is. Finally it allocates that state and initialises it. Encrypt,
 * Decrypt and DecryptByte all advance this one shared state, and VerifyAuthCode ends the stream
 * through End, so it belongs after the last buffer call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;
using Briderix.CalriTo.Zip;

namespace AesSupport
{
    /// <summary>
    /// Each instance works in one direction, fixed at construction, and keeps the native state
    /// between calls, so buffers must be passed in stream order.
    /// </summary>
    internal class AesEncryptor : EncryptionBase
    {
        #region AES32 dll structures

        /// <summary>
        /// Every 32-bit import takes arrays that the native side reads, and where marked [In]
        /// [Out], writes back into the same managed array.
        /// </summary>
        [DllImport("Briderix.CalriTo.Aes32.dll", EntryPoint = "G_DeriveKey")]
        private static extern bool
            DeriveKey32(byte[] password, int passwordLength, byte[] salt, int saltLength, int iterations, byte[] output, int outputLength);

        [DllImport("Briderix.CalriTo.Aes32.dll", EntryPoint = "G_GetInternalStructSize")]
        private static extern int
            GetInternalStructSize32();

        [DllImport("Briderix.CalriTo.Aes32.dll", EntryPoint = "G_Init")]
        private static extern bool
            Init32(int mode, byte[] password, int passwordLength, byte[] salt, int saltLength, byte[] passwordVerifier,
                [In] [Out] byte[] internalState);

        [DllImport("Briderix.CalriTo.Aes32.dll", EntryPoint = "G_EncryptBuffer")]
        private static extern bool
            EncryptBuffer32
                ([In] [Out] byte[] buffer, int offset, int count, [In] [Out] byte[] internalState);

        [DllImport("Briderix.CalriTo.Aes32.dll", EntryPoint = "G_DecryptBuffer")]
        private static extern bool
            DecryptBuffer32
                ([In] [Out] byte[] buffer, int offset, int count, [In] [Out] byte[] internalState);

        [DllImport("Briderix.CalriTo.Aes32.dll", EntryPoint = "G_End")]
        private static extern bool
            End32([In] [Out] byte[] authCode,
                [In] [Out] byte[] internalState);

        #endregion

        #region AES64 dll structures

        [DllImport("Briderix.CalriTo.Aes64.dll", EntryPoint = "G_DeriveKey")]
        private static extern bool
            DeriveKey64(byte[] password, int passwordLength, byte[] salt, int saltLength, int iterations, byte[] output, int outputLength);

        [DllImport("Briderix.CalriTo.Aes64.dll", EntryPoint = "G_GetInternalStructSize")]
        private static extern int
            GetInternalStructSize64();

        [DllImport("Briderix.CalriTo.Aes64.dll", EntryPoint = "G_Init")]
        private static extern bool
            Init64(int mode, byte[] password, int passwordLength, byte[] salt, int saltLength, byte[] passwordVerifier,
                [In] [Out] byte[] internalState);

        [DllImport("Briderix.CalriTo.Aes64.dll", EntryPoint = "G_EncryptBuffer")]
        private static extern bool
            EncryptBuffer64
                ([In] [Out] byte[] buffer, int offset, int count, [In] [Out] byte[] internalState);

        [DllImport("Briderix.CalriTo.Aes64.dll", EntryPoint = "G_DecryptBuffer")]
        private static extern bool
            DecryptBuffer64
                ([In] [Out] byte[] buffer, int offset, int count, [In] [Out] byte[] internalState);

        [DllImport("Briderix.CalriTo.Aes64.dll", EntryPoint = "G_End")]
        private static extern bool
            End64([In] [Out] byte[] authCode,
                [In] [Out] byte[] internalState);

        #endregion

        #region Helper functions	
        /// <summary>
        /// Each helper forwards to the 32- or 64-bit import with the same arguments; the stateful
        /// ones add the shared internalState.
        /// </summary>
        private bool DeriveKey(byte[] password, int passwordLength, byte[] salt, int saltLength, int iterations, byte[] output, int outputLength)
        {
            if (!x64)
            {
                return DeriveKey32(password, passwordLength, salt, saltLength, iterations, output, outputLength);
            }
            return DeriveKey64(password, passwordLength, salt, saltLength, iterations, output, outputLength);
        }

        private int GetInternalStructSize()
        {
            if (!x64)
            {
                return GetInternalStructSize32();
            }
            return GetInternalStructSize64();
        }

        /// <summary>
        /// internalState must already hold GetInternalStructSize bytes before this runs, which the
        /// constructor arranges just before calling it.
        /// </summary>
        private bool Init(int mode, byte[] password, int passwordLength, byte[] salt, int saltLength, byte[] passwordVerifier)
        {
            if (!x64)
            {
                return Init32(mode, password, passwordLength, salt, saltLength, passwordVerifier, internalState);
            }
            return Init64(mode, password, passwordLength, salt, saltLength, passwordVerifier, internalState);
        }

        private bool EncryptBuffer(byte[] buffer, int offset, int count)
        {
            if (!x64)
            {
                return EncryptBuffer32(buffer, offset, count, internalState);
            }
            return EncryptBuffer64(buffer, offset, count, internalState);
        }

        private bool DecryptBuffer(byte[] buffer, int offset, int count)
        {
            if (!x64)
            {
                return DecryptBuffer32(buffer, offset, count, internalState);
            }
            return DecryptBuffer64(buffer, offset, count, internalState);
        }

        private bool End(byte[] authCode)
        {
            if (!x64)
            {
                return End32(authCode, internalState);
            }
            return End64(authCode, internalState);
        }


        #endregion
        //holds information about aes dll

        private string AesResourceName
        {
            get
            {
                // The resource name carries the namespace prefix under which the library is
                // embedded, unlike the plain file name used on disk.
                if (x64)
                    return "Briderix.CalriTo.Zip.Briderix.CalriTo.Aes64.dll";
                else
                    return "Briderix.CalriTo.Zip.Briderix.CalriTo.Aes32.dll";
            }

        }
        private string AesFileName
        {
            get
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The library is written into the folder that holds the executing assembly, so
                // that folder has to be writable on first use.
                string path = Path.GetDirectoryName(assembly.Location);
                if (x64)
                    return path + @"\Briderix.CalriTo.Aes64.dll";
                else
                    return path + @"\Briderix.CalriTo.Aes32.dll";

            }
        }
        private bool x64
        {
            // IntPtr.Size is 8 only in a 64-bit process, so the choice follows the process and not
            // the operating system.
            get { return IntPtr.Size == 8; }
        }

        //holds internal structure used by aes dll
        private byte[] internalState;


		//contructor
        internal AesEncryptor(string password, byte[] passwordVerifier, ref byte[] salt, bool encrypting,
            Encryption encryption)
        {
            
            // Extraction happens only when no file exists at that path; a file already there is
            // used as it is.
            if (!(File.Exists(AesFileName)))
            {
                try
                {
                    Assembly assembly = Assembly.GetExecutingAssembly();
                    using (Stream manifestResourceStream =
                        assembly.GetManifestResourceStream(AesResourceName))
                    {
                        byte[] buffer = new byte[8192];
                        using (FileStream fileStream =
                            new FileStream(AesFileName,
                                FileMode.Create, FileAccess.Write))
                        {
                            int bytesRead = manifestResourceStream.Read(buffer, 0,
                                buffer.Length);
                            // Copies the resource in chunks of up to 8192 bytes until Read returns
                            // 0 at the end of the stream.
                            for (; bytesRead > 0; bytesRead = manifestResourceStream.Read(buffer, 0, buffer.Length))
                            {
                                fileStream.Write(buffer, 0, bytesRead);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // A part written before the failure is removed, so that the next call extracts
                    // the helper again instead of loading it.
                    File.Delete(AesFileName);
                    throw new ZipException(ErrorCode.AESEncryptionDllNotCreated);
                }
            }

            // When decrypting, the salt length must match the key size: 8, 12 or 16 bytes for 128,
            // 192 or 256 bits. For example, decrypting Aes192Bit data with an 8-byte salt throws
            // here. An empty password or a value outside the three AES sizes is rejected in both
            // directions.
            if
            (
                (password.Length == 0) ||
                ((!encrypting) && (encryption == Encryption.Aes192Bit) && (salt.Length != 12)) ||
                ((!encrypting) && (encryption == Encryption.Aes128Bit) && (salt.Length != 8)) ||
                ((!encrypting) && (encryption == Encryption.Aes256Bit) && (salt.Length != 16)) ||
                ((encryption < Encryption.Aes128Bit) || (encryption > Encryption.Aes256Bit))
                )
            {
                throw new ZipException(ErrorCode.InvalidEncryptionParameter);
            }

            // VerifyAuthCode reads this flag to decide whether a failed End is an error.
            isEncrypting = encrypting;
            // When encrypting, the caller's salt is replaced by a fresh random one of the key
            // size's length and handed back through ref. For example, Aes256Bit gets 16 random
            // bytes.
            if (encrypting)
            {
                int length;
                switch (encryption)
                {
                    case Encryption.Aes192Bit:
                        length = 12;
                        break;
                    case Encryption.Aes128Bit:
                        length = 8;
                        break;
                    default:
                        length = 16;
                        break;
                }
                salt = new byte[length];


                RNGCryptoServiceProvider instance =
                    new RNGCryptoServiceProvider();
                instance.GetBytes(salt);
            }
            // The length passed on is the count of UTF-8 bytes, which can exceed the character
            // count for non-ASCII passwords.
            byte[] bytes = Encoding.UTF8.GetBytes(password);
            int mode;
            // Maps 128, 192 and 256 bits to modes 1, 2 and 3; the default branch can only be
            // Aes256Bit because the range check above rejects other values.
            switch (encryption)
            {
                case Encryption.Aes192Bit:
                    mode = 2;
                    break;
                case Encryption.Aes128Bit:
                    mode = 1;
                    break;
                default:
                    mode = 3;
                    break;
            }
            // The size comes from the native library, so the managed buffer matches whatever
            // layout the loaded build expects.
            int size = GetInternalStructSize();
            internalState = new byte[size];
            Init(mode, bytes, bytes.Length, salt, salt.Length, passwordVerifier);
        }

        internal override void Encrypt(byte[] buffer, int offset, int count)
        {
            // Rejects ranges that run past the buffer: with 100 bytes, offset 90 and count 20 give
            // 110, which throws.
            if (count + offset > buffer.Length)
            {
                throw new ZipException(ErrorCode.InvalidEncryptionParameter);
            }
            EncryptBuffer(buffer, offset, count);
        }

        internal override void Decrypt(byte[] buffer, int offset, int count)
        {
            if (count + offset > buffer.Length)
            {
                throw new ZipException(ErrorCode.InvalidEncryptionParameter);
            }
            DecryptBuffer(buffer, offset, count);
        }

        /// <summary>
        /// Wraps the byte in a one-element array so it goes through Decrypt and advances the same
        /// native state as whole buffers.
        /// </summary>
        internal override void DecryptByte(ref byte value)
        {
            byte[] array = new byte[1];
            array[0] = value;
            Decrypt(array, 0, 1);
            value = array[0];
        }

        internal void VerifyAuthCode(byte[] authCode)
        {
            // The code must be exactly 10 bytes long; any other length throws before End is
            // reached.
            if (authCode.Length != 10)
            {
                throw new ZipException(ErrorCode.InvalidEncryptionParameter);
            }
            // The code is passed to End with the state, which can write into it. Only a failure
            // during decryption throws; when encrypting, End's result does not matter.
            if (!End(authCode) && !isEncrypting)
            {
                throw new ZipException(ErrorCode.InvalidEncryptionParameter);
            }
        }
    }
}
