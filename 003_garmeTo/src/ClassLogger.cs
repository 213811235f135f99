/*
 * Appends text entries to a log file, each followed by a line of dashes. The file is opened lazily
 * in write and, unless the keep-open flag is set, closed again after every entry; close, Dispose
 * and the finalizer release it otherwise. Writes are serialized through a private lock.
 * createPrefix assembles an optional tab-separated header (time, host, program file name, thread
 * id) from the flags given to the constructor.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace garmeTo
{
    public class ClassLogger : IDisposable
    {
        /// <summary>
        /// Null while the file is closed; write creates it on demand and close sets it back to null
        /// so the next write reopens the file.
        /// </summary>
        private StreamWriter mFile;

        private string mLogfilePath;

        private bool actZeitstempel;

        private bool actHostname;

        private bool actProgrammName;

        private bool actThreadNummer;

        /// <summary>
        /// When false, write closes the file after each entry, so no handle stays open between
        /// calls.
        /// </summary>
        private bool actKeepOpen;

        /// <summary>
        /// Held by write so concurrent writes do not interleave lines or open the file twice.
        /// </summary>
        private object logLock = new object();

        /// <summary>
        /// Initialisiert einen neuen Logger.
        /// </summary>
        /// <param name="logfilePath">Pfad zum Logfile.</param>
        /// <param name="zeitstempel">Zeitpunkt der Speicherung: ja/nein.</param>
        /// <param name="programmName">Programm von dem aus der Log-Eintrag angelegt wurde:ja/nein</param>
        /// <param name="hostname">Name des PC auf den der Eintrag gespeichert wird:ja/nein</param>
        /// <param name="threadNummer">Thread auf dem der Eintrag gespeichert wird:ja/nein</param>
        /// <param name="dateiGeöffnetLassen">Datei soll nicht bei jeder Aktion geschlossen werden</param>
        public ClassLogger(string logfilePath, bool zeitstempel = true, bool programmName = true,
            bool hostname = false, bool threadNummer = false, bool dateiGeöffnetLassen = false) {
            mLogfilePath = logfilePath;
            this.actZeitstempel = zeitstempel;
            this.actHostname = hostname;
            this.actProgrammName = programmName;
            this.actThreadNummer = threadNummer;
            this.actKeepOpen = dateiGeöffnetLassen;
        }

        /// <summary>
        /// Each enabled part is followed by a tab. With the defaults (timestamp and program name)
        /// the result is "&lt;time&gt;\t&lt;program&gt;\t"; with every flag off it is an empty
        /// string.
        /// </summary>
        protected virtual string createPrefix() {
            System.Text.StringBuilder logEintragTitel = new System.Text.StringBuilder();
            if (actZeitstempel) {
                logEintragTitel.Append(DateTime.Now.ToString() + "\t");
            }
            if (actHostname) {
                logEintragTitel.Append(ModulSystem.getPcName() + "\t");
            }

            if (actProgrammName) {
                // Passes the entry assembly's path with a backslash separator to
                // ModulDatei.getName.
                logEintragTitel.Append(ModulDatei.getName(Assembly.GetEntryAssembly().Location, "\\") + "\t");
            }

            if (actThreadNummer) {
                logEintragTitel.Append("Thread " + Thread.CurrentThread.ManagedThreadId.ToString() + "\t");
            }
            return logEintragTitel.ToString();
        }

        public void write(string logEntry) {
            lock (logLock) {
                try {
                    if (mFile == null) {
                        // FileMode.Append creates the file if it is missing and positions at its
                        // end, so existing entries are kept.
                        mFile = new StreamWriter(new FileStream(mLogfilePath, FileMode.Append), System.Text.Encoding.UTF8);
                    }
                    // The entry is followed by a dash line as long as its last non-empty line. For
                    // "a\nabc" the separator is "---"; an empty entry, or one made only of line
                    // breaks, gives an empty separator line.
                    mFile.WriteLine(logEntry);

                    //Auffallende Trenner:
                    mFile.WriteLine(string.Empty.PadLeft(logEntry.Split(new[] { "\r\n", "\n" },
                        StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Length ?? 0, '-'));
                    // Flushes so the entry reaches the file even when keep-open leaves the writer
                    // open.
                    mFile.Flush();
                } finally {
                    // Runs in finally, so the file is released even when opening or writing
                    // throws.
                    if (!actKeepOpen) {
                        close();
                    }
                }
            }
        }

        /// <summary>
        /// Can be called repeatedly: the null-conditional call skips an already closed writer.
        /// </summary>
        public void close() {
            mFile?.Close();
            mFile = null;
        }

        public void Dispose() {
            close();
        }

        ~ClassLogger() {
            close();
        }

    }
}
