/*
 * Checks that a folder is a brimeVex program folder, reads its version and copies touch-service
 * settings into a Dorbenex database. checkProgrammOrdner is the shared gate: a folder counts only
 * if it holds aBProgram.mdb. The settings loader and the version check call it first and throw
 * when it fails.
 */
using System;
using System.Data.Common;
using System.IO;
using System.Text;
using Microsoft.Win32;
using System.Diagnostics;

namespace garmeTo
{
    public static class ModulServiceImport
    {
        /// <summary>
        /// Name of the service settings file, looked up directly inside the program folder.
        /// </summary>
        public const string brimeVexServiceIniName = "aBServerServiceFX.ini";

        private static ClassParameter loadbrimeVexServiceEinstellungen(string brimeVexProgrammordner)
        {
            if (!checkProgrammOrdner(brimeVexProgrammordner))
                throw new Exception("'" + brimeVexProgrammordner + "' ist kein brimeVex Programmordner");

            string path = Path.Combine(brimeVexProgrammordner, brimeVexServiceIniName);
            // A missing settings file is not an error; it yields a parameter object built from an
            // empty string.
            if (!ModulDatei.existDatei(path))
                return new ClassParameter("");

            // The file is read with the system default code page, then passed through konvertBytes
            // and bytesToString before parsing.
            return new ClassParameter(ModulString.bytesToString(ModulString.konvertBytes(ModulDatei.loadBytes(path, Encoding.Default))));
        }

        public static bool checkProgrammOrdner(string brimeVexProgrammOrdner)
        {
            if (string.IsNullOrWhiteSpace(brimeVexProgrammOrdner))
                return false;

            return ModulDatei.existDatei(Path.Combine(brimeVexProgrammOrdner, "aBProgram.mdb"));
        }

        public static string getLetztenSetupProgrammOrdnerAusRegistry()
        {
            // Reads a per-user registry branch; if the key is absent, the empty string is
            // returned.
            RegistryKey regKey = Registry.CurrentUser.OpenSubKey(@"Software\VB and VBA Program Settings\valranor14\Options\Setup");

            if (regKey != null)
                return ModulDatentypen.nzStr(regKey.GetValue("Programm-Verzeichnis"));

            return "";
        }

        public static bool checkDorbenexProgrammVersion(string brimeVexProgrammOrdner)
        {
            if (!checkProgrammOrdner(brimeVexProgrammOrdner))
                throw new ArgumentException("'" + brimeVexProgrammOrdner + "' ist kein brimeVex Programmordner");

            string dllPath = Path.Combine(brimeVexProgrammOrdner, "aBObjectServerFX.dll");
            // The version is read from the object server DLL in the program folder; for example
            // 18.0.7093 passes and 18.0.7092 fails.
            FileVersionInfo fInfo = FileVersionInfo.GetVersionInfo(dllPath);
            // The build counts only for major 18: e.g. major 19 with build 100 passes.
            return (fInfo.FileMajorPart > 18 || (fInfo.FileMajorPart == 18 && fInfo.FileBuildPart >= 7093));
        }

        public static void touchSettingsToDorbenex(ClassServiceEinstellungen serviceEinstellungen, int timeoutSekunden)
        {
            ClassDbAnmeldung dbAnmeldung = serviceEinstellungen.getDatenbank();
            // Nothing is written when no database login is configured or it is not a Dorbenex data
            // folder; the using block disposes the database afterwards.
            if (dbAnmeldung != null)
                if (dbAnmeldung.istDorbenexDatenordner)
                    using (ClassDatenbank db = ModulDatenbank.getDatenbank(dbAnmeldung, timeoutSekunden))
                    {
                        // open receives the fixed value 10, while timeoutSekunden only went to
                        // getDatenbank.
                        db.open(10);

                        // Six options are stored under the section aBTouchService, and the option
                        // names differ from the preference keys, e.g. externeIP comes from
                        // domainextern.
                        ModulImport.setOption(db, "aBTouchService", "externeIP", serviceEinstellungen.getPreference("domainextern"));
                        ModulImport.setOption(db, "aBTouchService", "hostname", serviceEinstellungen.getPreference("hostintern"));
                        ModulImport.setOption(db, "aBTouchService", "portExtern", serviceEinstellungen.getPreference("domainexternport"));
                        ModulImport.setOption(db, "aBTouchService", "portHTTPS", serviceEinstellungen.getPreference("porthttps"));
                        ModulImport.setOption(db, "aBTouchService", "portHTTP", serviceEinstellungen.getPreference("porthttp"));
                        ModulImport.setOption(db, "aBTouchService", "dienstname", serviceEinstellungen.getPreference("dienstname"));
                    }
        }
    }
}
