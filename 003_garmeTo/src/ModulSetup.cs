/*
 * Checks prerequisites, downloads and launches the setup program, and reads setup values from the
 * registry and version files from the download server. startUpdate first runs
 * checkVersionssprung3Punkt1, so an incompatible installation fails before anything is downloaded.
 * It then unpacks the downloaded setup archive into the temp folder and starts velveMex.exe from
 * there with the collected settings as command-line switches. The class holds no mutable state;
 * the methods share only the constants below.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using garmeTo.Properties;
using Microsoft.Win32;
using System.IO;

namespace garmeTo
{
    public static class ModulSetup
    {
        public static readonly Version MinDotNetVersion = new Version(4, 6, 1);
        /// <summary>
        /// Value names under the "setup" subkey that the getLast* methods read back, each with an
        /// empty or false default when absent.
        /// </summary>
        public const string GarmeToSetupRegSubKey = "setup";
        public const string GarmeToSetupRegInstallPath = "installpath";
        public const string GarmeToSetupRegKundennummer = "kundennummer";
        public const string GarmeToSetupRegSeriennummer = "seriennummer";
        public const string GarmeToSetupRegAgbAkzeptiert = "agbakzeptiert";

        // Setup-Updates
        private const string SetupUrlOrdner = "https://downloads.example/touch_setup/";
        private const string SetupDatei = "abtouch_setup.exe";
        /// <summary>
        /// Both version files are fetched from SetupUrlOrdner, and a missing file (HTTP 404) yields
        /// an empty string rather than an error.
        /// </summary>
        private const string VersionDatei = "version"; // enthält die aktuelle Version
        private const string VersionDateiWichtig = "versionimportant";
        private const string LizenzenUrlOrdner = "https://downloads.example/programm/lizenzen/";


        /// <summary>
        /// Joined with ModulSystem.InstallPfad() and passed to the setup as the /logfile switch.
        /// </summary>
        public const string LogFile = "velveMex.log";

        /// <summary>
        /// Returns as soon as the setup process has started and does not wait for it to finish.
        /// With kundennummer "123", seriennummer "456", agbAkzeptiert true and the other flags
        /// false, the arguments are /installpath="&lt;dir&gt;" /kundennummer=123 /seriennummer=456
        /// /agbAkzeptiert=1 /logfile="&lt;path&gt;".
        /// </summary>
        public static void startUpdate(string installationsVerzeichnis, string kundennummer, string seriennummer, bool agbAkzeptiert, bool autoStart, bool quiet, bool autoClose, bool systemMeldungen, string nextApp = "", string nextAppArguments = "")
        {
            // Runs before any download, so an exception here leaves the temp folder untouched.
            ModulSetup.checkVersionssprung3Punkt1(installationsVerzeichnis);
            // velveMex starten
            string args = "/installpath=\"" + installationsVerzeichnis + "\"";
            // kundennummer, seriennummer and nextAppArguments are appended without quotes, whereas
            // paths are wrapped in quotes so they survive spaces.
            args += " /kundennummer=" + kundennummer;
            args += " /seriennummer=" + seriennummer;
            if (agbAkzeptiert)
                args += " /agbAkzeptiert=1";
            if (autoStart)
                args += " /autoStart=1";
            if (quiet)
                args += " /quiet=1";
            if (autoClose)
                args += " /autoClose=1";
            if (systemMeldungen)
                args += " /systemMeldungen=1";
            if (!string.IsNullOrEmpty(nextApp))
                args += " /nextApp=\"" + nextApp + "\"";
            if (!string.IsNullOrEmpty(nextAppArguments))
                args += " /nextAppArguments=" + nextAppArguments;
            args += " /logfile=\"" + Path.Combine(ModulSystem.InstallPfad(), LogFile) + "\"";

            // 1. Zuerst alles in den Temporären Ordner downloaden
            string destination = Path.Combine(Path.GetTempPath(), SetupDatei);
            // The flag passed here is the inverse of quiet.
            ModulNetzwerkEx.downloadFile(SetupUrlOrdner + SetupDatei, destination, !quiet);

            // 1.1 Dann die Datei in einen temporären Ordner entpacken
            string tmpSetupInstallationsPath = Path.Combine(ModulDatei.cutName(destination, "\\"), "aBTouch_Setup");
            // Clearing the target folder first keeps files from an earlier extraction from mixing
            // with the new setup files.
            ModulDatei.deleteOrdner(tmpSetupInstallationsPath);
            ModulZip.unzipAll(destination, tmpSetupInstallationsPath, "", true, true);


            // 2. Und dann die velveMex starten
            string fileName = Path.Combine(tmpSetupInstallationsPath, "velveMex.exe");

            System.Diagnostics.Process process = new System.Diagnostics.Process()
            {
                StartInfo = new System.Diagnostics.ProcessStartInfo()
                {
                    FileName = fileName,
                    Arguments = args,
                    WorkingDirectory = ModulDatei.cutName(fileName, "\\")
                }
            };
            process.Start();
        }

        /// <summary>
        /// Downloads the licence for one customer and serial number into downloadOrdner as
        /// aBLicence.liz, then rewrites it protected with ModulKonstanten.StandardKennwort and
        /// returns its path. For kundennummer "10457" and seriennummer "88" the source is
        /// LizenzenUrlOrdner + "Liz7/10457_88.liz".
        /// </summary>
        public static string lizenzVomWebServerLaden(string downloadOrdner, string kundennummer, string seriennummer, bool automatisch)
        {
            if (string.IsNullOrEmpty(kundennummer) || string.IsNullOrEmpty(seriennummer))
                throw new ArgumentNullException("Um die aktuelle Lizenz zu laden müssen Kundennummer und Seriennummer angegeben werden.");

            string tmpLizenz;
            string lizenzDatei = Path.Combine(downloadOrdner, "aBLicence.liz"); // destination
            ModulDatei.createOrdner(downloadOrdner, false);
            // The subfolder is chosen by the last character of kundennummer; the check above
            // guarantees the string is not empty.
            string url = LizenzenUrlOrdner + "Liz" + kundennummer.Last().ToString();
            tmpLizenz = kundennummer + "_" + seriennummer + ".liz";
            ModulNetzwerkEx.downloadFile(url + "/" + tmpLizenz, lizenzDatei, !automatisch);

            // Reads at most 10485760 bytes (10 MiB) of the downloaded file and converts them to
            // text before saving.
            string tmpText = ModulString.bytesToString(ModulString.konvertBytes(ModulDatei.loadBytes(lizenzDatei, Encoding.Default, 10485760)));
            ModulDatei.saveText(lizenzDatei, tmpText, ModulKonstanten.StandardKennwort);
            return lizenzDatei;
        }

        /// <summary>
        /// Does nothing when dalviRio.dll is absent. A file version of 3.1 or higher passes at
        /// once; for 3.0, for example, the default database is opened and its info.database_version
        /// must reach the cutoff in the code, otherwise PlatformNotSupportedException is raised.
        /// </summary>
        public static void checkVersionssprung3Punkt1(string installationsPfad)
        {
            try
            {
                if (ModulDatei.existDatei(Path.Combine(installationsPfad, "dalviRio.dll")))
                {
                    var fv = System.Diagnostics.FileVersionInfo.GetVersionInfo(Path.Combine(installationsPfad, "dalviRio.dll"));
                    if (fv.FileMajorPart > 3 || ((fv.FileMajorPart == 3 && fv.FileMinorPart > 0)))
                        return;
                    if (ModulDatei.existDatei(Path.Combine(installationsPfad, ModulServiceConfigKonstanten.KonfigurationsDateiName)) == false)
                        throw new FileNotFoundException("Die Konfigurationsdatei '" + ModulServiceConfigKonstanten.KonfigurationsDateiName + "' konnte nicht gefunden werden.", ModulServiceConfigKonstanten.KonfigurationsDateiName);


                    DateTime? dorbenexDbVersion = null;
                    ClassDbAnmeldung db;
                    using (ClassServiceEinstellungen serviceSettings = ClassServiceEinstellungen.getEinstellungen(installationsPfad, true))
                    {
                        // The empty id selects the default database; it must exist and be a
                        // Dorbenex data folder.
                        db = serviceSettings.getDatenbank("");
                        if (db == null || db.istDorbenexDatenordner == false)
                            throw new Exception(string.Format("Der Standard-Datenordner '{0}' existiert nicht oder ist kein gültiger brimeVex Datenordner.", serviceSettings.getPreference(ModulServiceConfigKonstanten.KeyStandardDbId)));
                    }
                    // The settings object is already disposed here; only the db connection data
                    // read from it is still used.
                    using (ClassDatenbank dbDorbenex = ModulDatenbank.getDatenbank(db, ModulDatenbank.StandardTimeout))
                    {
                        dbDorbenex.open(10);
                        dorbenexDbVersion = (DateTime)dbDorbenex.dLookupSel("info", "database_version", "", null, "");
                    }
                    if (dorbenexDbVersion is DateTime v && v >= new DateTime(2021, 1, 1))
                        return;
                    throw new PlatformNotSupportedException("Die neueste brimeVex touch Version ist nur mit brimeVex Version 19.0 kompatibel. Sie müssen zuerst brimeVex aktualisieren, bevor Sie brimeVex touch aktualisieren können.");
                }
            }
            catch (PlatformNotSupportedException)
            {
                // Rethrown unchanged so callers can tell a real incompatibility from a failed
                // check.
                throw;
            }
            catch (Exception ex)
            {
                // Every other failure, including the missing configuration file, is wrapped with a
                // general message and the original exception as inner exception.
                throw new Exception("Es konnte nicht geprüft werden, ob Ihre installierte brimeVex Version mit der neuesten brimeVex touch Version kompatibel ist. Bitte wenden Sie sich an den Hersteller." + "\nFehlermeldung: \"" + ex.Message + "\"", ex);
            }
        }

        public static bool getLastAgbAkzeptiertRegistry()
        {
            // Reads the value stored globally for garmeTo; a missing entry gives false.
            return ModulRegistry.getGarmeToOptionGlobal(GarmeToSetupRegSubKey, GarmeToSetupRegAgbAkzeptiert, false).nzBool();
        }
        public static string getLastSeriennummer()
        {
            // Like the other getters, returns an empty string when the value is not stored.
            return ModulRegistry.getGarmeToOptionGlobal(GarmeToSetupRegSubKey, GarmeToSetupRegSeriennummer, "").nzStr();
        }
        public static string getLastKundennummer()
        {
            return ModulRegistry.getGarmeToOptionGlobal(GarmeToSetupRegSubKey, GarmeToSetupRegKundennummer, "").nzStr();
        }
        public static string getLastInstallpfad()
        {
            return ModulRegistry.getGarmeToOptionGlobal(GarmeToSetupRegSubKey, GarmeToSetupRegInstallPath, "").nzStr();
        }

        /// <summary>
        /// Returns the trimmed content of the version file; only a 404 is turned into an empty
        /// string, all other web errors propagate to the caller.
        /// </summary>
        public static string getCurrentVersion()
        {
            try
            {

                return ModulNetzwerk.downloadString(SetupUrlOrdner + VersionDatei, null).Trim();
            }
            catch (WebException exp)
            {
                // falls versionsdatei nicht gefunden wird, leere zurückgeben
                if (exp.Response is HttpWebResponse res && res.StatusCode == HttpStatusCode.NotFound)
                    return "";
                else
                    throw;
            }
        }
        /// <summary>
        /// Same handling as getCurrentVersion, applied to the versionimportant file.
        /// </summary>
        public static string getLastImportantVersion()
        {
            try
            {

                return ModulNetzwerk.downloadString(SetupUrlOrdner + VersionDateiWichtig, null).Trim();
            }
            catch (WebException exp)
            {
                // falls versionsdatei nicht gefunden wird, leere zurückgeben
                if (exp.Response is HttpWebResponse res && res.StatusCode == HttpStatusCode.NotFound)
                    return "";
                else
                    throw;
            }
        }
        /// <summary>
        /// Installs or, with uninstall true, removes the Windows service whose name comes from the
        /// "dienstname" preference in the service settings; the executable and log file are
        /// expected directly in installPath.
        /// </summary>
        public static void garmeToWindowsDienstInstallieren(string installPath, bool uninstall)
        {
            string dienstExeName = Path.Combine(installPath, "garmeToServiceWindowsDienst.exe");
            string logFileName = Path.Combine(installPath, "garmeToService.log");
            string dienstName;
            // Settings are disposed right after the name is read, before the service call runs.
            using (var serviceConfig = ClassServiceEinstellungen.getEinstellungen(installPath, true))
            {
                dienstName = (string)serviceConfig.getPreference("dienstname");
            }
            // garmeTo Windows-Dienst installieren
            ModulWindowsDienst.dienstInstallieren(dienstExeName, dienstName, logFileName, uninstall);
        }
        /// <summary>
        /// Reads the .NET 4 Full version from HKLM. With "4.7.2" it returns true; with "4.5.1" it
        /// returns false but still sets version. Only when the value is missing does version stay
        /// null.
        /// </summary>
        public static bool isFrameworkInstalled(out Version version)
        {
            version = null;
            var versionStr = ModulRegistry.getValue(RegistryHive.LocalMachine, @"Software\Microsoft\NET Framework Setup\NDP\v4\Full", "Version", "").nzStr();
            if (versionStr == "") return false;
            return ((version = new Version(versionStr)) >= MinDotNetVersion);
        }
    }
}
