using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using AesSupport;
using Briderix.CalriTo.Zip;
using Xunit;

namespace Briderix.Tests
{
    public class ArchiveTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "briderix_" + Guid.NewGuid().ToString("N"));

        public ArchiveTests()
        {
            Directory.CreateDirectory(ordner);
        }

        public void Dispose()
        {
            Directory.Delete(ordner, true);
        }

        /// <summary>
        /// Ohne Lizenzschlüssel wirft new Archive(); die Tests beginnen hinter der Prüfung und
        /// machen die übrigen Schritte des Konstruktors (samt Feldvorgaben) selbst.
        /// </summary>
        private static Archive neuesArchiv()
        {
            Archive archiv = (Archive)FormatterServices.GetUninitializedObject(typeof(Archive));
            typeof(Archive).GetField("runner", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(archiv, new OperationRunner(archiv));
            typeof(Archive).GetMethod("ResetMembers", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(archiv, new object[] { true });
            archiv.MaxMemoryStreamSize = 102400;
            archiv.Delimiter = ',';
            archiv.DestinationDirectory = ".";
            archiv.Encoding = Encoding.GetEncoding(437);
            return archiv;
        }

        /// <summary>
        /// Halb gut packbare, halb zufällige Daten.
        /// </summary>
        private static byte[] daten(int länge)
        {
            byte[] bytes = new byte[länge];
            new Random(länge).NextBytes(bytes);
            for (int i = 0; i < länge / 2; i++)
                bytes[i] = (byte)("Briderix Zip "[i % 13]);
            return bytes;
        }

        private string datei(string name, byte[] inhalt)
        {
            string pfad = Path.Combine(ordner, name);
            Directory.CreateDirectory(Path.GetDirectoryName(pfad));
            File.WriteAllBytes(pfad, inhalt);
            return pfad;
        }

        /// <summary>
        /// Zippt die Streams unter ihren Namen in eine neue Datei.
        /// </summary>
        private string zippen(Action<Archive> einstellen, params KeyValuePair<string, byte[]>[] einträge)
        {
            string zip = Path.Combine(ordner, Guid.NewGuid().ToString("N") + ".zip");
            using (Archive archiv = neuesArchiv())
            {
                einstellen(archiv);
                foreach (KeyValuePair<string, byte[]> eintrag in einträge)
                {
                    ArchiveItem item = new ArchiveItem(new MemoryStream(eintrag.Value));
                    item.Name = eintrag.Key;
                    archiv.Add(item);
                }
                archiv.Zip(zip);
            }
            return zip;
        }

        private static KeyValuePair<string, byte[]> eintrag(string name, byte[] inhalt)
        {
            return new KeyValuePair<string, byte[]>(name, inhalt);
        }

        private static byte[] entpacken(string zip, int index, string kennwort)
        {
            using (Archive archiv = neuesArchiv())
            {
                archiv.Password = kennwort;
                archiv.Open(zip);
                MemoryStream ziel = new MemoryStream();
                archiv[index].Unzip(ziel);
                return ziel.ToArray();
            }
        }

        [Fact]
        public void ohneLizenz_wirftLicenseException()
        {
            Assert.Throws<LicenseException>(() => new Archive());
            Assert.Throws<LicenseException>(() => new ZipEncryptingStream(new MemoryStream(), "geheim", 0));
            Assert.Throws<LicenseException>(() => new AesDecryptingStream(new MemoryStream(), Encryption.Aes256Bit, "geheim"));
        }

        [Theory]
        [InlineData(CompressionMethod.Store)]
        [InlineData(CompressionMethod.Deflate)]
        public void zipUndUnzip_rundreiseMitDateiUndStream(CompressionMethod methode)
        {
            byte[] gross = daten(300000);   // größer als MaxMemoryStreamSize: wird über eine Temp-Datei gepackt
            string quelle = datei("klein.txt", Encoding.ASCII.GetBytes("Hallo Welt"));
            string zip = Path.Combine(ordner, "test.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.DefaultCompressionMethod = methode;
                archiv.Add(quelle);
                archiv.Add(new MemoryStream(gross));
                archiv[1].Name = "gross.bin";
                archiv.Add(new MemoryStream(new byte[0]));
                archiv[2].Name = "leer.txt";
                archiv.Zip(zip);
            }

            // der Rahmen liest die Datei als gewöhnliche Zip-Datei
            using (ZipArchive rahmen = new ZipArchive(File.OpenRead(zip)))
            {
                Assert.Equal(new[] { "klein.txt", "gross.bin", "leer.txt" }, rahmen.Entries.Select(e => e.FullName));
                MemoryStream inhalt = new MemoryStream();
                rahmen.Entries[1].Open().CopyTo(inhalt);
                Assert.Equal(gross, inhalt.ToArray());
            }
            Assert.Equal(methode == CompressionMethod.Deflate, new FileInfo(zip).Length < gross.Length);
            Assert.Equal("Hallo Welt", Encoding.ASCII.GetString(entpacken(zip, 0, "")));
            Assert.Equal(gross, entpacken(zip, 1, ""));
            Assert.Empty(entpacken(zip, 2, ""));
        }

        [Fact]
        public void unzip_liestZipDesRahmens()
        {
            string zip = Path.Combine(ordner, "rahmen.zip");
            using (ZipArchive rahmen = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            using (Stream s = rahmen.CreateEntry("ordner/daten.bin").Open())
                s.Write(daten(50000), 0, 50000);
            using (Archive archiv = neuesArchiv())
            {
                archiv.Open(zip);
                Assert.Equal("ordner/", archiv[0].Path);
                Assert.Equal("daten.bin", archiv[0].Name);
            }
            Assert.Equal(daten(50000), entpacken(zip, 0, ""));
        }

        [Theory]
        [InlineData(Encryption.Standard)]
        [InlineData(Encryption.Aes128Bit)]
        [InlineData(Encryption.Strong)]
        [InlineData(Encryption.AES256)]
        public void kennwort_richtigesEntschlüsselt_falschesWirdAbgewiesen(Encryption verschlüsselung)
        {
            byte[] inhalt = daten(70000);
            string zip = zippen(a => { a.DefaultEncryption = verschlüsselung; a.Password = "geheim"; }, eintrag("doc.pdf", inhalt));

            Assert.Equal(inhalt, entpacken(zip, 0, "geheim"));
            Assert.Equal(ErrorCode.InvalidPassword, Assert.Throws<ZipException>(() => entpacken(zip, 0, "falsch")).ErrorCode);
            Assert.Equal(ErrorCode.PasswordRequired, Assert.Throws<ZipException>(() => entpacken(zip, 0, "")).ErrorCode);

            // Unzip in einen Ordner meldet das falsche Kennwort als Warnung und hinterlässt keine Datei
            string ziel = Path.Combine(ordner, "ziel");
            List<ExceptionEventArgs> warnungen = new List<ExceptionEventArgs>();
            using (Archive archiv = neuesArchiv())
            {
                archiv.Exception += (s, e) => warnungen.Add(e);
                archiv.Password = "falsch";
                archiv.QuickUnzip(zip, ziel);
            }
            Assert.Equal(ErrorCode.InvalidPassword, ((ZipException)Assert.Single(warnungen).Exception).ErrorCode);
            Assert.False(File.Exists(Path.Combine(ziel, "doc.pdf")));
        }

        [Fact]
        public void ereignisse_fortschrittUndWarnungen()
        {
            string fehlt = datei("fehlt.txt", new byte[10]);
            List<ProgressEventArgs> fortschritt = new List<ProgressEventArgs>();
            List<ExceptionEventArgs> warnungen = new List<ExceptionEventArgs>();
            string zip = Path.Combine(ordner, "ereignisse.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.ProgressSize = 8;
                archiv.Progress += (s, e) => fortschritt.Add(e);
                archiv.Exception += (s, e) => warnungen.Add(e);
                archiv.Add(fehlt);
                archiv.Add(new MemoryStream(daten(100000)));
                File.Delete(fehlt);
                archiv.Zip(zip);
            }

            // die fehlende Datei wird als Warnung gemeldet und ausgelassen
            Assert.Equal(ErrorCode.FileNotFound, ((ZipException)Assert.Single(warnungen).Exception).ErrorCode);
            Assert.Equal(0, Assert.Single(warnungen).ItemIndex);
            Assert.Equal(Status.BeginZip, fortschritt[0].Status);
            Assert.True(fortschritt.FindAll(e => e.Status == Status.Zipping).Count >= 10);
            Assert.Equal(Status.EndZip, fortschritt[fortschritt.Count - 1].Status);
            Assert.Equal(100010, fortschritt[fortschritt.Count - 1].ProcessedTotalBytes);   // Size zählt die ausgelassene Datei mit
            using (Archive archiv = neuesArchiv())
            {
                archiv.Open(zip);
                Assert.Single(archiv.Items);
            }
        }

        [Fact]
        public void gzip_wirdGelesen()
        {
            byte[] inhalt = daten(20000);
            string gz = Path.Combine(ordner, "daten.txt.gz");
            using (GZipStream gzip = new GZipStream(File.Create(gz), CompressionMode.Compress))
                gzip.Write(inhalt, 0, inhalt.Length);

            using (Archive archiv = neuesArchiv())
            {
                archiv.Open(gz);
                Assert.Equal(Format.Gzip, archiv.Format);
                Assert.Equal("daten.txt", archiv[0].Name);
                Assert.Equal(ErrorCode.GzipFormatCompressionNotSupported, Assert.Throws<ZipException>(() => archiv.Zip(gz + ".zip")).ErrorCode);
                archiv.Unzip(Path.Combine(ordner, "ziel"));
            }
            Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(ordner, "ziel", "daten.txt")));
        }

        [Fact]
        public void ordner_bleibenErhaltenOderNicht_undÜberschreibenNachRegel()
        {
            datei("quelle/a.txt", Encoding.ASCII.GetBytes("a"));
            datei("quelle/unter/b.txt", Encoding.ASCII.GetBytes("b"));
            string zip = Path.Combine(ordner, "ordner.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.IncludeSubs = true;
                archiv.Add(Path.Combine(ordner, "quelle"));
                archiv.Zip(zip);
                Assert.Equal(new[] { "quelle/a.txt", "quelle/unter/", "quelle/unter/b.txt" }, archiv.Items.Cast<ArchiveItem>().Select(i => i.Path + i.Name));
            }

            string mitPfad = Path.Combine(ordner, "mitPfad");
            string flach = Path.Combine(ordner, "flach");
            string vorhanden = datei("flach/b.txt", Encoding.ASCII.GetBytes("alt"));
            using (Archive archiv = neuesArchiv())
            {
                archiv.PreservePath = true;
                archiv.QuickUnzip(zip, mitPfad);
                archiv.PreservePath = false;
                archiv.Overwrite = Overwrite.Never;
                archiv.QuickUnzip(zip, flach);
                Assert.Equal("alt", File.ReadAllText(vorhanden));
                archiv.Overwrite = Overwrite.Always;
                archiv.QuickUnzip(zip, flach);
            }
            Assert.Equal("b", File.ReadAllText(Path.Combine(mitPfad, "quelle", "unter", "b.txt")));
            Assert.Equal("a", File.ReadAllText(Path.Combine(flach, "a.txt")));
            Assert.Equal("b", File.ReadAllText(vorhanden));
            Assert.False(Directory.Exists(Path.Combine(flach, "quelle")));
        }

        [Fact]
        public void asynchron_endZipMeldetErgebnis_undBusySperrtZweiteOperation()
        {
            string zip = Path.Combine(ordner, "async.zip");
            ManualResetEvent fertig = new ManualResetEvent(false);
            EndEventArgs ende = null;
            Exception zweite = null;
            using (Archive archiv = neuesArchiv())
            {
                archiv.Add(new MemoryStream(daten(200000)));
                archiv.Progress += (s, e) => { if (zweite == null) zweite = Record.Exception(() => archiv.Add(new MemoryStream())); };
                archiv.EndZip += (s, e) => { ende = e; fertig.Set(); };
                IAsyncResult aufruf = archiv.BeginZip(zip, "zustand");
                Assert.True(fertig.WaitOne(30000));
                Assert.False(archiv.Busy);
            }
            Assert.Null(ende.Error);
            Assert.Equal("zustand", ende.State);
            Assert.IsType<BusyException>(zweite);
            Assert.Equal(daten(200000), entpacken(zip, 0, ""));
        }

        [Fact]
        public void abort_beendetZipMitAbort()
        {
            using (Archive archiv = neuesArchiv())
            {
                archiv.ProgressSize = 8;
                archiv.Add(new MemoryStream(daten(200000)));
                archiv.Progress += (s, e) => archiv.Abort();
                Assert.Equal(ErrorCode.Abort, Assert.Throws<ZipException>(() => archiv.Zip(new MemoryStream())).ErrorCode);
            }
        }

        [Fact]
        public void spanning_verteiltAufVolumesUndLiestZurück()
        {
            byte[] inhalt = daten(200000);
            string zip = Path.Combine(ordner, "span.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.SpanConfiguration.partSize = 65536;
                archiv.Add(new MemoryStream(inhalt));
                archiv[0].Name = "daten.bin";
                archiv.Zip(zip);
            }
            Assert.True(File.Exists(Path.Combine(ordner, "span.z01")));
            Assert.True(new FileInfo(Path.Combine(ordner, "span.z01")).Length <= 65536);
            Assert.Equal(inhalt, entpacken(zip, 0, ""));
        }

        [Theory]
        [InlineData(Encryption.Standard)]
        [InlineData(Encryption.Aes128Bit)]
        public void readUndWrite_liefernUndNehmenDasArchivStückweise(Encryption verschlüsselung)
        {
            MemoryStream zip = new MemoryStream();
            using (Archive archiv = neuesArchiv())
            {
                archiv.DefaultEncryption = verschlüsselung;
                archiv.Password = "geheim";
                archiv.Add(new MemoryStream(daten(60000)));
                archiv[0].Name = "eins.bin";
                archiv.Add(new MemoryStream(Encoding.ASCII.GetBytes("zwei")));
                archiv[1].Name = "zwei.txt";
                byte[] puffer = new byte[1000];
                int n;
                while ((n = archiv.Read(puffer, 0, puffer.Length)) > 0)
                    zip.Write(puffer, 0, n);
            }

            string ziel = Path.Combine(ordner, "ziel");
            using (Archive archiv = neuesArchiv())
            {
                archiv.Password = "geheim";
                archiv.DestinationDirectory = ziel;
                byte[] bytes = zip.ToArray();
                for (int i = 0; i < bytes.Length; i += 777)
                    archiv.Write(bytes, i, Math.Min(777, bytes.Length - i));
                Assert.Equal(2, archiv.Count);
            }
            Assert.Equal(daten(60000), File.ReadAllBytes(Path.Combine(ziel, "eins.bin")));
            Assert.Equal("zwei", File.ReadAllText(Path.Combine(ziel, "zwei.txt")));
        }

        [Fact]
        public void write_stückEndetMitDemEintrag_imWiederverwendetenPuffer()
        {
            MemoryStream eins = new MemoryStream();
            MemoryStream zwei = new MemoryStream();
            using (Archive archiv = neuesArchiv())
            {
                archiv.DefaultCompressionMethod = CompressionMethod.Store;
                archiv.Add(new MemoryStream(Encoding.ASCII.GetBytes("eins")));
                archiv[0].Name = "eins.txt";
                archiv.Zip(eins);
                archiv.Add(new MemoryStream(Encoding.ASCII.GetBytes("zwei")));
                archiv[1].Name = "zwei.txt";
                archiv.Zip(zwei);
            }
            byte[] ersteDatei = eins.ToArray();
            byte[] zweiteDatei = zwei.ToArray();
            int ersterEintrag = Encoding.ASCII.GetString(ersteDatei).IndexOf("PK\u0001\u0002");

            // ein Puffer für beide Archive; das erste Stück des zweiten endet genau mit dessen erstem Eintrag
            byte[] puffer = new byte[4096];
            string ziel = Path.Combine(ordner, "ziel");
            using (Archive archiv = neuesArchiv())
            {
                archiv.DestinationDirectory = ziel;
                Array.Copy(ersteDatei, puffer, ersteDatei.Length);
                archiv.Write(puffer, 0, ersteDatei.Length);
            }
            using (Archive archiv = neuesArchiv())
            {
                archiv.DestinationDirectory = ziel;
                Array.Copy(zweiteDatei, puffer, ersterEintrag);
                archiv.Write(puffer, 0, ersterEintrag);
                Array.Copy(zweiteDatei, ersterEintrag, puffer, 0, zweiteDatei.Length - ersterEintrag);
                archiv.Write(puffer, 0, zweiteDatei.Length - ersterEintrag);
                Assert.Equal(2, archiv.Count);
            }
            Assert.Equal("zwei", File.ReadAllText(Path.Combine(ziel, "zwei.txt")));
        }

        [Fact]
        public void zip_zweiterAufruf_meldetSeinenFehler_undVolumeLabelNurEinmal()
        {
            string eins = Path.Combine(ordner, "eins.zip");
            string zwei = Path.Combine(ordner, "zwei.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.VolumeLabel = "DISK1";
                archiv.Add(new MemoryStream(Encoding.ASCII.GetBytes("eins")));
                archiv[0].Name = "eins.txt";
                archiv.Zip(eins);
                Assert.Equal(ErrorCode.DestinationEmpty, Assert.Throws<ZipException>(() => archiv.Zip("")).ErrorCode);
                archiv.Zip(zwei);
                Assert.Equal(1, archiv.Count);
            }
            using (ZipArchive rahmen = new ZipArchive(File.OpenRead(zwei)))
                Assert.Equal(new[] { "eins.txt", "DISK1" }, rahmen.Entries.Select(e => e.FullName));
        }

        [Fact]
        public void zip_unixRechteFolgenDemSchreibschutz()
        {
            string zip = Path.Combine(ordner, "rechte.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.Add(new MemoryStream(Encoding.ASCII.GetBytes("fest")));
                archiv[0].Name = "fest.txt";
                archiv[0].Attributes = FileAttributes.ReadOnly;
                archiv.Add(new MemoryStream(Encoding.ASCII.GetBytes("frei")));
                archiv[1].Name = "frei.txt";
                archiv.Zip(zip);
            }
            using (ZipArchive rahmen = new ZipArchive(File.OpenRead(zip)))
            {
                Assert.Equal(Convert.ToInt32("444", 8), (rahmen.Entries[0].ExternalAttributes >> 16) & 0x1FF);
                Assert.Equal(Convert.ToInt32("666", 8), (rahmen.Entries[1].ExternalAttributes >> 16) & 0x1FF);
            }
        }

        [Fact]
        public void spanning_nachAbbruchNeuerVersuch()
        {
            string zip = Path.Combine(ordner, "span.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.SpanConfiguration.partSize = 65536;
                archiv.ProgressSize = 8;
                archiv.Add(new MemoryStream(daten(200000)));
                archiv[0].Name = "daten.bin";
                bool abbrechen = true;
                archiv.Progress += (s, e) => { if (abbrechen) archiv.Abort(); };
                Assert.Equal(ErrorCode.Abort, Assert.Throws<ZipException>(() => archiv.Zip(zip)).ErrorCode);
                abbrechen = false;
                archiv.Zip(zip);
            }
            Assert.Equal(daten(200000), entpacken(zip, 0, ""));
        }

        [Fact]
        public void spanArchiveStream_hältDenOffsetDesPuffers()
        {
            string zip = Path.Combine(ordner, "span.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.SpanConfiguration.partSize = 65536;
                SpanArchiveStream schreiben = new SpanArchiveStream(archiv.SpanConfiguration, archiv, zip);
                schreiben.Write(Encoding.ASCII.GetBytes("--abc--"), 2, 3);
                schreiben.Flush();
                schreiben.Close();
            }
            Assert.Equal("abc", Encoding.ASCII.GetString(File.ReadAllBytes(zip), 4, 3));

            zip = Path.Combine(ordner, "daten.zip");
            using (Archive archiv = neuesArchiv())
            {
                archiv.SpanConfiguration.partSize = 65536;
                archiv.Add(new MemoryStream(daten(100000)));
                archiv.Zip(zip);
            }
            using (Archive archiv = neuesArchiv())
            {
                SpanArchiveStream lesen = new SpanArchiveStream(new FileStream(zip, FileMode.Open, FileAccess.Read), zip, archiv);
                byte[] puffer = new byte[6];
                Assert.Equal(4, lesen.Read(puffer, 2, 4));
                lesen.Close();
                Assert.Equal("\0\0PK00", Encoding.ASCII.GetString(puffer));   // die Kennung eines Volumes
            }
        }

        [Fact]
        public void zipHeader_endRecordUngeladen_kommentarNull_unicodeNameImLokalenKopf()
        {
            string zip = zippen(a => { }, eintrag("€uro.txt", Encoding.ASCII.GetBytes("Euro")));
            Encoding cp437 = Encoding.GetEncoding(437);
            using (FileStream datei = File.OpenRead(zip))
            {
                Assert.False(new ZipHeader(cp437).IsSpannedArchive(datei));

                // der lokale Kopf ohne Eintrag des Verzeichnisses
                datei.Position = 0;
                ZipHeader lokal = new ZipHeader(cp437);
                lokal.HeaderType = HeaderType.Local;
                Assert.True(lokal.Load(datei));
                Assert.Equal("€uro.txt", lokal.Name);
            }

            ZipHeader eintragKopf = new ZipHeader(cp437);
            eintragKopf.HeaderType = HeaderType.CentralDirEntry;
            eintragKopf.name = "a.txt";
            eintragKopf.ItemComment = null;
            MemoryStream kopf = new MemoryStream();
            eintragKopf.Build(kopf);
            Assert.Equal(eintragKopf.HeaderSize, kopf.Length);
        }

        /// <summary>
        /// Der AES-Stream hinter der Lizenzprüfung: die übrigen Schritte seines Konstruktors.
        /// </summary>
        private static AesEncryptingStream aesStream(Stream ziel, string kennwort)
        {
            AesEncryptingStream stream = (AesEncryptingStream)FormatterServices.GetUninitializedObject(typeof(AesEncryptingStream));
            byte[] salt = new byte[16];
            byte[] prüfwert = new byte[2];
            AesEncryptor verschlüsseler = new AesEncryptor(kennwort, prüfwert, ref salt, true, Encryption.Aes256Bit);
            MemoryStream saltStream = new MemoryStream(salt.Length + prüfwert.Length);
            saltStream.Write(salt, 0, salt.Length);
            saltStream.Write(prüfwert, 0, prüfwert.Length);
            saltStream.Position = 0;
            typeof(BaseStream).GetField("m_innerStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(stream, ziel);
            typeof(AesEncryptingStream).GetField("m_encrypter", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(stream, verschlüsseler);
            typeof(AesEncryptingStream).GetField("m_saltStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(stream, saltStream);
            return stream;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void aesEncryptingStream_authentifizierungscodeEinmalAmEnde(bool flushZwischendurch)
        {
            byte[] inhalt = daten(5000);
            MemoryStream ziel = new MemoryStream();
            using (AesEncryptingStream aes = aesStream(ziel, "geheim"))
            {
                aes.Write((byte[])inhalt.Clone(), 0, 3000);
                if (flushZwischendurch)
                    aes.Flush();
                aes.Write(inhalt.Skip(3000).ToArray(), 0, 2000);
                if (flushZwischendurch)
                    aes.Flush();
            }
            byte[] verschlüsselt = ziel.ToArray();
            Assert.Equal(18 + 5000 + 10, verschlüsselt.Length);

            // die Gegenseite liest es wie bisher
            AesDecryptingStream lesen = (AesDecryptingStream)FormatterServices.GetUninitializedObject(typeof(AesDecryptingStream));
            typeof(BaseStream).GetField("m_innerStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lesen, new MemoryStream(verschlüsselt));
            typeof(AesDecryptingStream).GetField("m_password", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lesen, "geheim");
            typeof(AesDecryptingStream).GetField("m_encryption", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lesen, Encryption.Aes256Bit);
            MemoryStream gelesen = new MemoryStream();
            lesen.CopyTo(gelesen);
            Assert.Equal(inhalt, gelesen.ToArray());
        }
    }
}
