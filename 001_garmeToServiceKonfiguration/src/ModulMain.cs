/*
 * Shared helpers for the configuration tool. handleException shows an error message and appends
 * the error to a log file. startUpdate gathers the customer and serial numbers, from the license
 * file or else from the last setup values, and passes them with the install path to the setup
 * updater.
 */
using System;
using System.Diagnostics;
using System.Windows;
using garmeTo;
using System.ServiceProcess;

namespace garmeToServiceKonfiguration
{
    public static class ModulMain
    {
        /// <summary>
        /// Log file used by insertLog for every handled exception.
        /// </summary>
        public const string logFile = "garmeToServiceKonfiguration.log";

        /// <summary>
        /// Zeigt eine Fehlmeldung an und protokolliert den Fehler.
        /// </summary>
        /// <param name="ex">Der aufgetretene Fehler.</param>
        public static void handleException(Exception ex)
        {
         
            // Service timeouts raised by WaitForStatus get a yes/no prompt that can open the
            // service's log file; every other error shows its message text. The exception is
            // logged in both cases.
            if (ex is System.ServiceProcess.TimeoutException)
            {
                if (MessageBox.Show("Der Dienst konnte nicht beendet/gestartet werden. Wollen Sie die Log-Datei auf Fehler prüfen?", "", MessageBoxButton.YesNo, MessageBoxImage.Stop) == MessageBoxResult.Yes)
                    Process.Start("garmeToService.log");
            }
            else
                MessageBox.Show(ModulMsg.msg(ex, false), "", MessageBoxButton.OK, MessageBoxImage.Stop);

            ModulMsg.insertLog(ex, logFile, false, true);

        }

        public static void startUpdate(ClassFortschritt fortschritt)
        {
            string version;
            ClassParameter lizenz = null;
            string currentKundennummer = "";
            string currentSeriennummer = "";

            // fortschritt may be null, and each progress update is then skipped.
            fortschritt?.update(0, 0, "Prüfe auf neue Updates...");
            version = ModulSystem.getAppVersion(true);
            // The user can cancel at two prompts: first when the installed version equals the
            // available one, then before the window is closed.
            if (ModulSetup.getCurrentVersion() == version)
                if (MessageBox.Show("Es ist keine neuere Version verfügbar. Update trotzdem durchführen?", "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;

            if (MessageBox.Show("Möchten Sie wirklich dieses Fenster schließen und ein Online-Update durchführen? Der Service wird beendet und alle Sitzungen geschlossen.", "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            fortschritt?.update(0, 0, "Lade Updater herunter...");

            var lastAgbAkzeptiert = ModulSetup.getLastAgbAkzeptiertRegistry();

            // Vorsorglich die Lizenzdaten aus der aktuellen Lizenzdatei holen
            try
            {
                // A missing or unreadable license is ignored and lizenz stays null.
                lizenz = loadLizenz();
            }
            catch
            {
                // Keine Einschränkung
                // Wenn keine Lizenz da ist, wird vermutlich nicht akzeptiert und eingegeben
            }
            currentKundennummer = ModulDatenordner.getKundennummer(lizenz);
            currentSeriennummer = ModulDatenordner.getSeriennummer(lizenz);
            // An empty customer or serial number falls back to the value stored by the last setup
            // run.
            if (string.IsNullOrEmpty(currentKundennummer))
                currentKundennummer = ModulSetup.getLastKundennummer();
            if (string.IsNullOrEmpty(currentSeriennummer))
                currentSeriennummer = ModulSetup.getLastSeriennummer();

            // The path of the running executable is passed to the updater.
            ModulSetup.startUpdate(ModulSystem.InstallPfad(), currentKundennummer, currentSeriennummer, lastAgbAkzeptiert, lastAgbAkzeptiert,  false, false, false, Process.GetCurrentProcess().MainModule.FileName, "");
        }

        public static ClassParameter loadLizenz()
        {
      
            // Returns null when the file text is empty; otherwise the text is parsed into a
            // ClassParameter.
            string lizenz = ModulDatei.loadText(ModulSystem.InstallPfad() + @"\aBLicence.liz", "LIZENZ_KENNWORT_PLATZHALTER");
            if (string.IsNullOrEmpty(lizenz))
                return null;
            return new ClassParameter(lizenz);
        }


    }
}
