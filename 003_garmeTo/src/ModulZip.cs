/*
 * Offers single-call ZIP helpers, each creating and disposing its own ClassZIP, plus setPassword,
 * which ClassZIP uses to set encryption.
 */
using Briderix.CalriTo.Zip;
using System.IO;

namespace garmeTo
{
    public static class ModulZip
    {
        public static void zipFromStream(Stream vonStream, string nach, string kennwort, string internerDateiName)
        {
            // A null path creates a new archive, and save then writes it to nach.
            using (ClassZIP zip = new ClassZIP(null, kennwort))
            {
                zip.add(vonStream, internerDateiName);
                zip.save(nach);
            }
        }

        public static Stream unzipToStream(string vonZipDatei, string kennwort, ref string dateiNameInZip)
        {
            using (ClassZIP zip = new ClassZIP(vonZipDatei, kennwort))
            {
                // The MemoryStream returned is still readable after the archive is disposed.
                return zip.unzipToStream(ref dateiNameInZip);
            }
        }
        public static void unzipAll(string vonZipDatei, string nachOrdner, string kennwort, bool überschreiben = true, bool verzeichnisStrukturErhalten = false)
        {
            using (ClassZIP zip = new ClassZIP(vonZipDatei, kennwort))
            {
                zip.unzipAll(nachOrdner, verzeichnisStrukturErhalten, überschreiben);
            }
        }

        public static void setPassword(Archive zipDatei, string kennwort)
        {
            // An empty password means no encryption; any other password selects strong encryption.
            // The password is assigned in both cases.
            if (string.IsNullOrEmpty(kennwort))
                zipDatei.DefaultEncryption = Encryption.None;
            else
                zipDatei.DefaultEncryption = Encryption.Strong;
            zipDatei.Password = kennwort;
        }
    }
}
