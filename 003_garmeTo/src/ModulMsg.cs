using System;
using System.Collections.Generic;
using System.IO;

namespace garmeTo
{
    /// <summary>
    /// Meldungen und Protokollierung in Log-Dateien
    /// </summary>
    public static class ModulMsg
    {
        // ein Logger je Log-Datei, damit gleichzeitige Einträge nicht kollidieren
        private static readonly Dictionary<string, ClassLogger> actLogger = new Dictionary<string, ClassLogger>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Meldungstext eines Fehlers inkl. der inneren Fehler
        /// </summary>
        /// <param name="details">Fehlertyp und Stacktrace mit ausgeben</param>
        public static string msg(Exception ex, bool details)
        {
            string text = "";
            for (Exception fehler = ex; fehler != null; fehler = fehler.InnerException)
            {
                if (text != "") text += Environment.NewLine;
                text += (details ? fehler.GetType().FullName + ": " : "") + fehler.Message;
                if (details && fehler.StackTrace != null) text += Environment.NewLine + fehler.StackTrace;
            }
            return text;
        }

        /// <summary>
        /// Schreibt einen Fehler in die Log-Datei
        /// </summary>
        /// <param name="anzeigen">Meldung zusätzlich anzeigen</param>
        /// <param name="details">Fehlertyp und Stacktrace mitprotokollieren</param>
        public static void insertLog(Exception ex, string logFile, bool anzeigen, bool details)
        {
            if (anzeigen) meldungAnzeigen(msg(ex, false));
            insertLog(msg(ex, details), logFile, false);
        }

        /// <summary>
        /// Schreibt einen Text mit Zeitstempel in die Log-Datei. Ein Dateiname ohne Pfad liegt im Programmordner.
        /// Ohne Log-Datei wird nichts geschrieben.
        /// </summary>
        /// <param name="anzeigen">Text zusätzlich anzeigen</param>
        public static void insertLog(string text, string logFile, bool anzeigen = false)
        {
            if (anzeigen) meldungAnzeigen(text);
            if (string.IsNullOrEmpty(logFile)) return;

            if (!Path.IsPathRooted(logFile) && !ModulDatei.istAbsoluterPfad(logFile)) logFile = Path.Combine(ModulSystem.InstallPfad(), logFile);
            ClassLogger logger;
            lock (actLogger)
            {
                if (!actLogger.TryGetValue(logFile, out logger))
                {
                    logger = new ClassLogger(logFile);
                    actLogger.Add(logFile, logger);
                }
            }
            logger.write(DateTime.Now.ToString() + "\t" + text);
        }

        // eigene Methode: WPF wird erst beim Anzeigen geladen (ein Dienst protokolliert ohne Oberfläche)
        private static void meldungAnzeigen(string text)
        {
            System.Windows.MessageBox.Show(text);
        }
    }
}
