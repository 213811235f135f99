/*
 * Builds, saves and extracts ZIP archives through one Archive instance held for the object's
 * lifetime. The constructor sets progress reporting and the password, and opens an existing file
 * when a path is given. With no path it starts an empty archive that the add overloads fill and
 * save writes out. When saving, save keeps the previous file as .bak and then reopens the result
 * to check that it holds at least one entry. close, reached through Dispose, detaches the progress
 * handler and releases the archive.
 */
using Briderix.CalriTo.Zip;
using System;
using System.IO;

namespace garmeTo
{
    /// <summary>
    /// Wraps one Briderix CalriTo Zip archive; progress is reported to an optional ClassFortschritt,
    /// and Dispose releases the archive through close().
    /// </summary>
    public class ClassZIP : IDisposable
    {
        private Archive actZip;

        private ClassFortschritt actFortschritt = null;
        private bool disposedValue;

        /// <summary>
        /// Passes straight through to the underlying archive's self-extract settings.
        /// </summary>
        public SelfExtractConfiguration selfExtractOptions
        {
            get
            {
                return this.actZip.SelfExtractConfiguration;
            }
            set
            {
                this.actZip.SelfExtractConfiguration = value;
            }
        }        

        public ClassZIP(string zipDatei, string kennwort)
        {
            this.actZip = new Archive();
            this.actZip.Progress += ActZip_Progress;
            this.actZip.Delimiter = '\0';
            // An empty password skips setPassword entirely, so the archive keeps its own default
            // encryption rather than being set to none explicitly.
            if (!String.IsNullOrEmpty(kennwort))
            {
                ModulZip.setPassword(this.actZip, kennwort);
            }
            // A null or empty path leaves the archive unopened; ModulZip.zipFromStream relies on
            // this to create a new archive.
            if (!String.IsNullOrEmpty(zipDatei))
            {
                this.actZip.Open(zipDatei);
            }
        }

        private void ActZip_Progress(object sender, ProgressEventArgs e)
        {
            // Progress events are ignored until setFortschritt supplies a target.
            if (actFortschritt == null)
                return;

            // The info text is the status enum name followed by the current item's name; the
            // progress bar gets total and processed byte counts.
            string info = ModulSystem.getEnumName<Status>(e.Status);
            info += " " + e.Item.Name;
            actFortschritt.updateInfo(info);
            actFortschritt.updateProgbar(e.TotalBytes, e.ProcessedTotalBytes);
        }

        public void add(string vonDatei, string internalFileName = "")
        {
            // A '*' in the file-name part is treated as a pattern and handed to the archive as a
            // string, and internalFileName is ignored in that branch. Otherwise one item is added,
            // optionally renamed.
            if (!ModulDatei.getName(vonDatei).Contains("*"))
            {
                ArchiveItem item = new ArchiveItem(vonDatei);
                if (!String.IsNullOrEmpty(internalFileName))
                {
                    item.Name = internalFileName;
                }
                this.actZip.Add(item);
            }
            else
            {
                // IncludeSubs stays true for every later add on this instance.
                this.actZip.IncludeSubs = true;
                this.actZip.Add(vonDatei);
            }
        }

        public void add(Stream vonStream, string internalFileName = "")
        {
            ArchiveItem item = new ArchiveItem(vonStream);
            if (!String.IsNullOrEmpty(internalFileName))
            {
                item.Name = internalFileName;
            }
            this.actZip.Add(item);
        }

        public void save(string nachDatei)
        {
            int count;

            // An existing target is kept as nachDatei + ".bak", replacing any older backup. The
            // backup is not removed after a successful save.
            if (ModulDatei.existDatei(nachDatei))
            {
                string backupFile = nachDatei + ".bak";
                if (ModulDatei.existDatei(backupFile))
                    ModulDatei.deleteFile(backupFile);

                ModulDatei.renameFile(nachDatei, backupFile);
            }

            // Temporary files go to the location cutName derives from the target path.
            this.actZip.TempFileDirectory = ModulDatei.cutName(nachDatei);
            this.actZip.Zip(nachDatei);
            
            if (!ModulDatei.existDatei(nachDatei))
            {
                throw new NotSupportedException("ZIP-Datei konnte nicht erstellt werden!");
            }
            //Prüfung: Anzahl der Elemente in der Zipdatei
            using (Archive verifyZip = new Archive())
            {
                // A separate Archive with the same password reopens the written file, so the count
                // reflects what is actually on disk.
                ModulZip.setPassword(verifyZip, this.actZip.Password);
                verifyZip.Open(nachDatei);
                count = verifyZip.Count;
            }
            if (count == 0)
            {
                throw new NotSupportedException("ZIP-Datei konnte nicht korrekt erstellt werden (ungültige Anzahl von Elementen)!");
            }
        }

        public Stream unzipToStream(ref string dateiNameInZip)
        {
            // Locking on the instance serializes concurrent extractions from this archive.
            lock (this)
            {
                MemoryStream outStream = new MemoryStream();
                ArchiveItem item;

                // With no name given, the first entry is extracted, and its name is written back
                // through the ref parameter.
                if (String.IsNullOrEmpty(dateiNameInZip))
                {
                    item = (ArchiveItem)this.actZip.Items[0];
                    dateiNameInZip = item.Name;
                }
                else
                {
                    item = this.getArchivEintrag(dateiNameInZip);
                }
                item.Unzip(outStream);

                // The position is rewound so the caller, who owns the returned MemoryStream, reads
                // from the start.
                outStream.Position = 0;
                return outStream;
            }
        }

        public Byte[] unzipToBytes(ref string dateiNameInZip)
        {
            Byte[] bytes;
            using (Stream s = this.unzipToStream(ref dateiNameInZip))
            {
                // The buffer is sized from the MemoryStream's full length.
                bytes = new Byte[s.Length];
                s.Read(bytes, 0, bytes.Length);
            }
            return bytes;
        }

        private ArchiveItem getArchivEintrag(string pfad)
        {
            // Lookup ignores case and accepts backslashes. "Ordner\Datei.TXT" becomes
            // "ordner/datei.txt" and is compared with each entry's lowercased Path + Name. The
            // exception reports this normalized form.
            pfad = pfad.Replace('\\', '/').ToLower();
            foreach (ArchiveItem item in this.actZip.Items)
            {
                string s = (item.Path + item.Name).ToLower();
                if (pfad == s)
                {
                    return item;
                }
            }
            throw new FileNotFoundException("Die Datei '" + pfad + "' wurde im ZIP-Archiv nicht gefunden.", pfad);
        }

        public void unzipAll(string zielPfad, bool verzeichnisStrukturErhalten = false, bool überschreiben = true)
        {
            // PreservePath and Overwrite remain set on the archive after this call.
            this.actZip.PreservePath = verzeichnisStrukturErhalten;
            if (überschreiben)
                this.actZip.Overwrite = Overwrite.Always;
            else
                this.actZip.Overwrite = Overwrite.Never;
            this.actZip.Unzip(zielPfad);
        }

        /// <summary>
        /// After close, actZip is null, so any further member call on this instance fails.
        /// </summary>
        public void close()
        {
            this.actZip.Progress -= ActZip_Progress;
            this.actZip.Clear();
            this.actZip.Dispose();
            this.actZip = null;
        }

        public int count()
        {
            return this.actZip.Count;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls run close only once.
            if (!disposedValue && disposing)
            {
                disposedValue = true;
                this.close();
            }
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);            
        }

        public void setFortschritt(ClassFortschritt fortschritt)
        {
            this.actFortschritt = fortschritt;
        }
    }
}
