using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace garmeTo
{
    /// <summary>
    /// Zeichenketten-Funktionen (VB-ähnliche Teilstrings, Kommandozeilen-Optionen, Hashes, Kodierungen)
    /// </summary>
    public static class ModulString
    {
        // Zeilenumbrüche und Tabs werden in gespeicherten Werten durch diese Zeichen ersetzt
        private const string kodierungUmbruch = "¶";
        private const string kodierungTab = "¤";

        private const int rfc2898Iterationen = 10000;

        #region "VB-Funktionen"

        /// <summary>
        /// Wie VB InStr: 1-basierte Position des ersten Vorkommens, 0 = nicht gefunden
        /// </summary>
        public static int StringsInStr(string text, string such)
        {
            if (text == null) return 0;
            return text.IndexOf(such, StringComparison.Ordinal) + 1;
        }

        /// <summary>
        /// 1-basierte Position des letzten Vorkommens, 0 = nicht gefunden
        /// </summary>
        public static int lastInStr(string text, string such)
        {
            if (text == null) return 0;
            return text.LastIndexOf(such, StringComparison.Ordinal) + 1;
        }

        /// <summary>
        /// Wie VB Left: die ersten laenge Zeichen (oder den ganzen Text, wenn er kürzer ist)
        /// </summary>
        public static string StringsLeft(string text, int laenge)
        {
            if (text == null) return "";
            return text.Substring(0, Math.Max(0, Math.Min(laenge, text.Length)));
        }

        /// <summary>
        /// Wie VB Mid ohne Länge: der Rest ab der 1-basierten Position start ("" hinter dem Ende)
        /// </summary>
        public static string StringsMid(string text, int start)
        {
            if (text == null || start > text.Length) return "";
            return text.Substring(Math.Max(0, start - 1));
        }

        public static bool IsNumeric(string text)
        {
            double zahl;
            return double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out zahl);
        }

        public static string textErsetzen(string text, string alt, string neu)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Replace(alt, neu ?? "");
        }

        /// <summary>
        /// Verkettet die nicht leeren Teile mit dem Trennzeichen
        /// </summary>
        public static string stringsVerketten(string trennzeichen, string[] teile)
        {
            var liste = new List<string>();
            foreach (string teil in teile)
            {
                if (!string.IsNullOrEmpty(teil)) liste.Add(teil);
            }
            return string.Join(trennzeichen, liste);
        }

        /// <summary>
        /// Zerlegt eine Liste ("a,b,c") in ein Dictionary: Schlüssel ist der (getrimmte) Eintrag, Wert der in T umgewandelte Eintrag.
        /// Leere und doppelte Einträge werden übergangen.
        /// </summary>
        public static Dictionary<string, T> listeToDictionary<T>(string liste, string trennzeichen, bool ignoreCase)
        {
            var ergebnis = new Dictionary<string, T>(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (string eintrag in (liste ?? "").Split(new string[] { trennzeichen }, StringSplitOptions.RemoveEmptyEntries))
            {
                string schluessel = eintrag.Trim();
                if (schluessel != "" && !ergebnis.ContainsKey(schluessel))
                {
                    ergebnis.Add(schluessel, (T)Convert.ChangeType(schluessel, typeof(T)));
                }
            }
            return ergebnis;
        }

        #endregion

        #region "Kommandozeile"

        /// <summary>
        /// Liest den Wert der Option /option=wert aus einer Kommandozeile (Groß-/Kleinschreibung egal, die erste gewinnt).
        /// Der Wert reicht bis zur nächsten Option " /name=" und darf daher Leerzeichen enthalten (z.B. Pfade); umgebende
        /// Anführungszeichen werden entfernt. Fehlt die Option, wird "" zurückgegeben.
        /// </summary>
        public static string getOption(string cmdLine, string option)
        {
            Match treffer = Regex.Match(cmdLine ?? "", "(?:^|[\\s\"])/" + Regex.Escape(option) + "=(.*?)(?=\\s+\"?/[^\\s=/\"]+=|$)",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!treffer.Success) return "";
            return treffer.Groups[1].Value.Trim().Trim('"');
        }

        #endregion

        #region "Hashes und Zufall"

        /// <summary>
        /// SHA512-Hash des Textes (UTF-8) als Hex-String (128 Zeichen)
        /// </summary>
        public static string sha512HashBerechnen(string text)
        {
            using (SHA512 sha = SHA512.Create())
            {
                return bytesToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")));
            }
        }

        /// <summary>
        /// Kennwort-Hash nach RFC 2898 (PBKDF2) als Base64.
        /// Ist salt leer, wird ein neues Salt (16 Zufallsbytes) erzeugt und zurückgegeben.
        /// saltHex: das Salt ist als Hex-String (32 Zeichen) statt als Base64 (24 Zeichen) abgelegt.
        /// </summary>
        public static string rfc2898HashBerechnen(string password, ref string salt, bool saltHex)
        {
            byte[] saltBytes;
            if (string.IsNullOrEmpty(salt))
            {
                saltBytes = getZufallBytes(16);
                salt = saltHex ? bytesToHex(saltBytes) : Convert.ToBase64String(saltBytes);
            }
            else if (saltHex)
            {
                saltBytes = new byte[salt.Length / 2];
                for (int i = 0; i < saltBytes.Length; i++)
                {
                    saltBytes[i] = Convert.ToByte(salt.Substring(i * 2, 2), 16);
                }
            }
            else
            {
                saltBytes = Convert.FromBase64String(salt);
            }

            using (var pbkdf2 = new Rfc2898DeriveBytes(password ?? "", saltBytes, rfc2898Iterationen))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }

        /// <summary>
        /// Zufälliger Text der angegebenen Länge aus den gewählten Zeichengruppen
        /// </summary>
        public static string getZufallString(int laenge, bool grossbuchstaben, bool kleinbuchstaben, bool ziffern, bool sonderzeichen)
        {
            string zeichen = (grossbuchstaben ? "ABCDEFGHIJKLMNOPQRSTUVWXYZ" : "") + (kleinbuchstaben ? "abcdefghijklmnopqrstuvwxyz" : "") +
                (ziffern ? "0123456789" : "") + (sonderzeichen ? "!#$%&()*+-.:;<=>?@_" : "");
            if (zeichen == "") throw new ArgumentException("Es wurde keine Zeichengruppe gewählt");

            var ergebnis = new StringBuilder();
            foreach (byte b in getZufallBytes(laenge))
            {
                ergebnis.Append(zeichen[b % zeichen.Length]);
            }
            return ergebnis.ToString();
        }

        private static byte[] getZufallBytes(int anzahl)
        {
            byte[] bytes = new byte[anzahl];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }

        private static string bytesToHex(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("X2"));
            }
            return hex.ToString();
        }

        #endregion

        #region "Kodierungen"

        /// <summary>
        /// Zeilenumbrüche (und bei tabs auch Tabulatoren) eines Wertes für die zeilenweise Speicherung kodieren (dekodieren = false)
        /// bzw. nach dem Lesen wiederherstellen (dekodieren = true).
        /// </summary>
        public static void returnsKodieren(ref string text, bool dekodieren, bool tabs)
        {
            if (string.IsNullOrEmpty(text)) return;
            if (dekodieren)
            {
                text = text.Replace(kodierungUmbruch, "\r\n");
                if (tabs) text = text.Replace(kodierungTab, "\t");
            }
            else
            {
                text = text.Replace("\r\n", kodierungUmbruch).Replace("\r", kodierungUmbruch).Replace("\n", kodierungUmbruch);
                if (tabs) text = text.Replace("\t", kodierungTab);
            }
        }

        /// <summary>
        /// Text in Bytes (Standard: UTF-8 ohne BOM)
        /// </summary>
        public static byte[] stringToBytes(string text, Encoding encoding = null)
        {
            return (encoding ?? Encoding.UTF8).GetBytes(text ?? "");
        }

        /// <summary>
        /// UTF-8-Bytes in Text
        /// </summary>
        public static string bytesToString(byte[] bytes)
        {
            return Encoding.UTF8.GetString(bytes ?? new byte[0]);
        }

        public static Stream stringToStream(string text)
        {
            return new MemoryStream(stringToBytes(text));
        }

        /// <summary>
        /// Wandelt den Inhalt einer Textdatei (z.B. ini- oder Lizenzdatei) in UTF-8-Bytes mit den Zeilenumbrüchen des Systems um.
        /// Erkannt werden UTF-8/UTF-16 mit BOM und UTF-8 ohne BOM, alles andere wird als ANSI (Windows-1252) gelesen.
        /// </summary>
        public static byte[] konvertBytes(byte[] daten)
        {
            string text;
            if (daten.Length >= 3 && daten[0] == 0xEF && daten[1] == 0xBB && daten[2] == 0xBF)
                text = Encoding.UTF8.GetString(daten, 3, daten.Length - 3);
            else if (daten.Length >= 2 && daten[0] == 0xFF && daten[1] == 0xFE)
                text = Encoding.Unicode.GetString(daten, 2, daten.Length - 2);
            else if (daten.Length >= 2 && daten[0] == 0xFE && daten[1] == 0xFF)
                text = Encoding.BigEndianUnicode.GetString(daten, 2, daten.Length - 2);
            else
            {
                try
                {
                    text = new UTF8Encoding(false, true).GetString(daten);
                }
                catch (ArgumentException)
                {
                    text = Encoding.GetEncoding(1252).GetString(daten);
                }
            }
            return stringToBytes(konvertString(text));
        }

        /// <summary>
        /// Vereinheitlicht die Zeilenumbrüche eines Textes auf die des Systems.
        /// </summary>
        public static string konvertString(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
        }

        #endregion
    }
}
