/*
 * Encrypts a string with Rijndael into an uppercase hexadecimal string, and turns such a string
 * back into text. Both methods derive the key and IV from the password in the same way. A password
 * shorter than 48 characters is first replaced by the result of ModulString.sha512HashBerechnen.
 * Characters 0–31 then become the 32 key bytes and characters 32–47 the 16 IV bytes, as ASCII. The
 * shared Rijndael instance only supplies the transforms, with its default mode and padding. An
 * empty or null text yields an empty string in both directions.
 */
using System;


namespace garmeTo
{
    using System.Security.Cryptography;
    using System.Text;
    using System.IO;
    public class ClassKodierung
    {
        public Rijndael verschluesslung;

        public ClassKodierung()
        {
            verschluesslung = Rijndael.Create();
        }
        public String crypt(String text, String password)
        {
            byte[] keyArray;
            byte[] secureArray = new byte[0];
            int i;
            String ergebnis = "";

            if (String.IsNullOrEmpty(text)) { return ""; }

            // A password of 48 or more characters is used directly, so only its first 48
            // characters affect the result.
            if (password.Length < 48) { password = ModulString.sha512HashBerechnen(password); }

            // keyArray holds the 16 IV bytes and KeyData the 32 key bytes.
            keyArray = UTF8Encoding.ASCII.GetBytes(password.Substring(32, 16));
            byte[] KeyData = UTF8Encoding.ASCII.GetBytes(password.Substring(0, 32));
            ICryptoTransform cryptTransform = verschluesslung.CreateEncryptor(KeyData, keyArray);

            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, cryptTransform, CryptoStreamMode.Write))
                {
                    // Disposing the writer flushes the CryptoStream, which writes the final padded
                    // block into ms. ToArray still works on the closed MemoryStream.
                    using (StreamWriter sw = new StreamWriter(cs))
                    {
                        sw.Write(text);
                    }

                    ergebnis = "";

                    secureArray = ms.ToArray();
                    for (i = 0; i < secureArray.Length; i++)
                    {
                        // "{0:X}" drops a leading zero, so a byte 0x0A gives "A" and a "0" is put
                        // in front. Every byte thus takes exactly two digits, e.g. {0x0A, 0xFF}
                        // becomes "0AFF".
                        String Zeichen = string.Format("{0:X}", secureArray[i]);
                        if (Zeichen.Length < 2)
                        {
                            ergebnis += "0";
                        }
                        ergebnis += Zeichen;
                    }
                    return ergebnis;
                }
            }
        }

        public String decrypt(String text, String password)
        {
            byte[] datei;
            byte[] Key;
            byte[] IV;
            int Index = 0;

            // Unlike crypt, the password is prepared before the empty-text check.
            if (password.Length < 48) { password = ModulString.sha512HashBerechnen(password); }

            if (String.IsNullOrEmpty(text)) { return ""; }

            IV = UTF8Encoding.ASCII.GetBytes(password.Substring(32, 16));
            Key = UTF8Encoding.ASCII.GetBytes(password.Substring(0, 32));

            datei = new byte[text.Length / 2];

            // Each pair of hex digits becomes one byte, e.g. "0AFF" gives {0x0A, 0xFF}. With an
            // odd length the last character is left out by the loop bound.
            for (int i = 0; i < text.Length - 1; i += 2)
            {
                byte b = Convert.ToByte(int.Parse(text.Substring(i, 2), System.Globalization.NumberStyles.HexNumber));

                datei[Index] = b;
                Index += 1;
            }

            ICryptoTransform cryptTransform = verschluesslung.CreateDecryptor(Key, IV);

            using (MemoryStream ms = new MemoryStream(datei))
            {
                using (CryptoStream cs = new CryptoStream(ms, cryptTransform, CryptoStreamMode.Read))
                {
                    using (StreamReader sr = new StreamReader(cs))
                    {
                        // StreamReader reads UTF-8 by default, matching the StreamWriter used in
                        // crypt.
                        text = sr.ReadToEnd();
                    }
                    return text;
                }
            }
        }


    }
}
