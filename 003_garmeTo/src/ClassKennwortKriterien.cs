/*
 * Checks passwords against a configurable rule set: a length range and a minimum number of
 * character categories that must appear, chosen from digits, upper case, lower case and special
 * characters. The constructor rejects a rule set whose enabled categories can never reach the
 * required minimum. kennwortValidieren does the actual check and throws
 * SchlechtesKennwortException with a message listing all the rules. kennwortChecken wraps it and
 * returns a bool instead.
 */
using System;
using System.Linq;

namespace garmeTo
{
    public class ClassKennwortKriterien
    {
        /// <summary>
        /// Thrown only by kennwortValidieren; its message is the full rule description, so callers
        /// can show it directly.
        /// </summary>
        public class SchlechtesKennwortException : Exception
        {
            public SchlechtesKennwortException(string message) : base(message)
            {

            }
        }

        /// <summary>
        /// These public fields can be changed after construction, and later changes are not checked
        /// against the enabled category count again.
        /// </summary>
        public int höchstAnzahlZeichen;
        public int mindestAnzahlZeichen;
        public int mindestAnzahlKriterien;
        public bool sonderzeichen;
        public bool zahlen;
        public bool großbuchstaben;
        public bool kleinbuchstaben;
    
        /// <summary>
        /// The special-character list shown in the error message repeats these same characters, so
        /// the two must be edited together.
        /// </summary>
        private const string SonderzeichenString = "!\"§$%&/()=?{[]}\\@€+*~#'<>|,.;:-_";
        public readonly char[] Sonderzeichen = SonderzeichenString.ToCharArray();
        /// <summary>
        /// Umlauts and ß count as letters. A character in none of these arrays, such as a space,
        /// counts toward no category.
        /// </summary>
        public readonly char[] Großbuchstaben = "ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÜ".ToCharArray();
        public readonly char[] Kleinbuchstaben = "abcdefghijklmnopqrstuvwxyzäöüß".ToCharArray();
        public readonly char[] Zahlen = "0123456789".ToCharArray();

        /// <summary>
        /// Definiert Kriterien wie ein Kennwort beschaffen sein muss.
        /// </summary>
        /// <param name="mindestAnzahlZeichen">Mindestanzahl von Zeichen</param>
        /// <param name="mindestAnzahlKriterien">Anzahl der folgenden Kritieren, welche erfüllt sein müssen.</param>
        /// <param name="sonderzeichen">Sonderzeichen zählen als Kriterium.</param>
        public ClassKennwortKriterien(int mindestAnzahlZeichen, int mindestAnzahlKriterien, bool zahlen = true, bool großbuchstaben = true, bool kleinbuchstaben = true, bool sonderzeichen = true, int höchstAnzahlZeichen = int.MaxValue)
        {
            // Counts the enabled categories. For example, with only zahlen and kleinbuchstaben
            // enabled the count is 2, so mindestAnzahlKriterien 3 throws here.
            if(new bool[] { sonderzeichen, zahlen, großbuchstaben, kleinbuchstaben }.Count(v => v) < mindestAnzahlKriterien)
                throw new ArgumentException("Die Mindestanzahl an Kennwortkriterien ist größer als die zugelassenen Kennwortkriterien und kann daher niemals erreicht werden.");

            this.mindestAnzahlZeichen = mindestAnzahlZeichen;
            this.mindestAnzahlKriterien = mindestAnzahlKriterien;
            this.zahlen = zahlen;
            this.großbuchstaben = großbuchstaben;
            this.kleinbuchstaben = kleinbuchstaben;
            this.sonderzeichen = sonderzeichen;
            this.höchstAnzahlZeichen = höchstAnzahlZeichen;
        }

        /// <summary>
        /// Gibt zurück, ob das Kennwort den Kriterien entspricht, ohne eine Exception auszulösen.
        /// </summary>
        public bool kennwortChecken(string kennwort)
        {
            // Only SchlechtesKennwortException becomes false. A null password fails in
            // kennwortValidieren on Length with a different exception, which propagates.
            try
            {
                kennwortValidieren(kennwort);
            }
            catch (SchlechtesKennwortException)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validiert das Kennwort. Löst bei Fehlern Exceptions aus.
        /// </summary>
        public void kennwortValidieren(string kennwort)
        {
            int passendeKriterienAnzahl = 0;

            // The message is built before any check, so every failure reports the full set of
            // rules. With the default höchstAnzahlZeichen of int.MaxValue, the upper-limit clause
            // is left out.
            string fehlermeldung = string.Format("Die Kennwortlänge muss mindestens {0} ", this.mindestAnzahlZeichen) + (this.höchstAnzahlZeichen == int.MaxValue ? "" : string.Format("und darf höchstens {0} ", this.höchstAnzahlZeichen)) + "Zeichen betragen.";
            // With mindestAnzahlKriterien 0, no categories are listed, and only the length can
            // fail.
            if (this.mindestAnzahlKriterien > 0)
            {
                fehlermeldung += string.Format("\r\nDas Kennwort muss mindestens {0} der folgenden Kritieren erfüllen: ", this.mindestAnzahlKriterien);
                if (this.zahlen)
                    fehlermeldung += "\r\n-enthält Zahlen";
                if (this.kleinbuchstaben)
                    fehlermeldung += "\r\n-enthält Kleinbuchstaben";
                if (this.großbuchstaben)
                    fehlermeldung += "\r\n-enthält Großbuchstaben";
                if (this.sonderzeichen)
                    fehlermeldung += "\r\n-enthält Sonderzeichen (!\"§$%&/()=?{[]}\\@€+*~#'<>|,.;:-_)";
            }

            // Length is checked first. A too-short or too-long password is rejected even if it
            // meets every category.
            if (kennwort.Length < mindestAnzahlZeichen || kennwort.Length > höchstAnzahlZeichen)
                throw new SchlechtesKennwortException(fehlermeldung);
            // Each category adds at most 1, however many matching characters appear, and only if
            // it is enabled.
            if(this.sonderzeichen && kennwort.IndexOfAny(Sonderzeichen) >= 0)
                passendeKriterienAnzahl++;
            if (this.großbuchstaben && kennwort.IndexOfAny(Großbuchstaben) >= 0)
                passendeKriterienAnzahl++;
            if (this.kleinbuchstaben && kennwort.IndexOfAny(Kleinbuchstaben) >= 0)
                passendeKriterienAnzahl++;
            if (this.zahlen && kennwort.IndexOfAny(Zahlen) >= 0)
                passendeKriterienAnzahl++;

            // Example: minimum 8 characters, 3 criteria, all categories enabled. "abcdefg1" passes
            // the length check but matches only lower case and digits, so 2 < 3 and it is
            // rejected.
            if (passendeKriterienAnzahl < this.mindestAnzahlKriterien)
                throw new SchlechtesKennwortException(fehlermeldung);
        }
    }
}
