using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Briderix.CalriTo.Zip;
using Xunit;

namespace garmeTo.Tests
{
    // Ein Dokument-ZIP wie ModulDocument es schreibt (ein Eintrag aus einem Stream, Kennwort mit Strong-Verschlüsselung) und
    // wieder gelesen. Ohne Lizenzschlüssel wirft new Archive(): der Test beginnt hinter der Prüfung, mit Archiven, deren
    // übrige Konstruktor-Schritte er selbst macht, in ClassZIP-Objekten, deren Konstruktor-Schritte er ebenso nachbildet.
    public class ClassZIPTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "ClassZIPTests-" + Guid.NewGuid());

        private static ClassZIP zipHinterDerLizenzpruefung(string kennwort, string zipDatei = null)
        {
            Archive archiv = (Archive)FormatterServices.GetUninitializedObject(typeof(Archive));
            var runner = typeof(Archive).Assembly.GetType("Briderix.CalriTo.Zip.OperationRunner");
            typeof(Archive).GetField("runner", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(archiv, Activator.CreateInstance(runner, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new object[] { archiv }, null));
            typeof(Archive).GetMethod("ResetMembers", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(archiv, new object[] { true });
            archiv.MaxMemoryStreamSize = 102400;
            archiv.DestinationDirectory = ".";
            archiv.Encoding = Encoding.GetEncoding(437);

            // die Schritte des ClassZIP-Konstruktors nach new Archive()
            ClassZIP zip = (ClassZIP)FormatterServices.GetUninitializedObject(typeof(ClassZIP));
            typeof(ClassZIP).GetField("actZip", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(zip, archiv);
            archiv.Delimiter = '\0';
            ModulZip.setPassword(archiv, kennwort);
            if (zipDatei != null)
                archiv.Open(zipDatei);
            return zip;
        }

        private static Archive archivVon(ClassZIP zip) => (Archive)typeof(ClassZIP).GetField("actZip", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(zip);

        [Fact]
        public void dokumentZip_speichernUndLesen_falschesKennwortAbgewiesen()
        {
            Directory.CreateDirectory(ordner);
            string zipDatei = Path.Combine(ordner, "dokument.zip");
            byte[] inhalt = Encoding.UTF8.GetBytes("Rechnung Nr. 4711 – Größe " + new string('x', 5000));

            using (var zip = zipHinterDerLizenzpruefung("Dokument-Kennwort"))
            {
                zip.add(new MemoryStream(inhalt), "rechnung.txt");
                Assert.Equal(Encryption.Strong, archivVon(zip).DefaultEncryption);
                // ClassZIP.save prüft das Ergebnis mit einem weiteren new Archive(): hier schreibt das Archiv selbst
                archivVon(zip).Zip(zipDatei);
            }

            using (var zip = zipHinterDerLizenzpruefung("Dokument-Kennwort", zipDatei))
            {
                Assert.Equal(1, zip.count());
                string name = "";
                var gelesen = new MemoryStream();
                zip.unzipToStream(ref name).CopyTo(gelesen);
                Assert.Equal("rechnung.txt", name);
                Assert.Equal(inhalt, gelesen.ToArray());
            }

            using (var zip = zipHinterDerLizenzpruefung("falsch", zipDatei))
            {
                string name = "";
                Assert.ThrowsAny<Exception>(() => zip.unzipToStream(ref name));
            }
        }

        public void Dispose()
        {
            if (Directory.Exists(ordner))
                Directory.Delete(ordner, true);
        }
    }
}
