using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Xml.Serialization;

namespace garmeTo
{
    public static class ModulSystem
    {


        public static string newGUID()
        {
            return Guid.NewGuid().ToString();
        }


        public static string getPcName()
        {
            return Environment.MachineName;
        }


        public static string getCmdLine()
        {
            return Environment.CommandLine;
        }


        /// <summary>
        /// Gibt alle Argumente im CommandLine TEIL der Ausführungsdatei zurück.
        /// 
        /// Gibt den gesamten Teil nach dem Dateinamen (inkl. Path) in der CommandLine zurück.
        /// </summary>
        /// <remarks>
        /// <code>
        /// CommandLine:
        /// VB:   C:\Users\user\Desktop\meinePseudoExe.exe --install c:\meinVerzeichnis
        /// C#:   "C:\Users\user\Desktop\meinePseudoExe.exe --install c:\meinVerzeichnis"
        /// 
        /// Die Argumente im CommandLine Teil der Exe sind demnach:
        /// --install c:\meinVerzeichnis
        /// </code></remarks>
        public static string getArgsFromCmdLine()
        {
            string fileName;
            string cmdLine;
            string args = "";


            cmdLine = getCmdLine();


            // The command line may begin with the exe path either bare or in quotes, so both forms
            // are tried as prefixes. If neither matches, for instance because the path is written
            // differently, "" is returned.
            fileName = Process.GetCurrentProcess().MainModule.FileName;
            string[] paths = new string[] { fileName, "\"" + fileName + "\"" };
            foreach(string s in paths)
            {
                if(cmdLine.StartsWith(s))
                {
                    args = cmdLine.Substring(s.Length).Trim();
                    break;
                }
            }


            return args;
        }


        /// <summary>
        /// Gibt eine Angegebene (evtl. auch die erste) Datei innerhalb von getArgsFromCmdLine() zurück.
        /// </summary>
        /// <returns></returns>
        public static string getFileFromCmdLine()
        {
            string args = getArgsFromCmdLine();
            // A fully quoted argument is returned without its quotes, but only if it holds no
            // further quotes. An unquoted argument containing a space is treated as several
            // arguments, and "" is returned.
            if(args.StartsWith("\"") && args.EndsWith("\""))
            {
                args = args.Trim('\"');
                if(args.Contains("\""))
                {
                    return "";
                }
                return args;
            }
            else
            {
                if(args.Contains(" "))
                {
                    return "";
                }
                return args;
            }
        }


        public static string InstallPfad()
        {
            string mInstallPfad = null;


            // Ordner der eigenen Programmdateien (unter mono-service ist MainModule das mono-Programm)
            mInstallPfad = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The trailing backslash is removed, for example for a drive root "C:\" which becomes
            // "C:", so callers can always append "\" themselves.
            if (mInstallPfad.Substring(mInstallPfad.Length - 1).Equals(@"\", StringComparison.OrdinalIgnoreCase))
            {
                mInstallPfad = mInstallPfad.Substring(0, mInstallPfad.Length - 1);
            }


            return mInstallPfad;
        }


        /// <summary>
        /// Gibt die AppVersion zurück.
        /// </summary>
        /// <param name="komplett">Wenn True wird die komplette AppVersion (auch die Revision) zurückgegeben.</param>
        /// <returns>Die AppVersion. Beispiel:
        /// 1.8.9 (Wenn komplett false ist)
        /// 1.8.9.755 (Wenn komplett true ist)</returns>
        public static string getAppVersion(string datei, bool komplett = false)
        {
            string appVersion;


            System.Diagnostics.FileVersionInfo fvi;      //.ProductVersion kann man auch verwenden


            fvi = FileVersionInfo.GetVersionInfo(datei);


            // The result is built from the file version fields, not ProductVersion. The private
            // part appears only when komplett is set.
            appVersion = fvi.FileMajorPart.ToString() + "." + fvi.FileMinorPart.ToString() + "." + fvi.FileBuildPart.ToString();


            if (komplett)
            {
                appVersion = appVersion + "." + fvi.FilePrivatePart.ToString();
            }


            return appVersion;
        }


        /// <summary>
        /// Gibt die AppVersion zurück.
        /// </summary>
        /// <param name="komplett">Wenn True wird die komplette AppVersion (auch die Revision) zurückgegeben.</param>
        /// <returns>Die AppVersion. Beispiel:
        /// 1.8.9 (Wenn komplett false ist)
        /// 1.8.9.755 (Wenn komplett true ist)</returns>
        public static string getAppVersion(bool komplett = false)
        {
            // This reads the version of the assembly containing this code, which is not
            // necessarily the entry executable.
            return getAppVersion(Assembly.GetExecutingAssembly().Location, komplett);
        }


        /// <summary>
        /// Vergleicht zwei Versionsangaben.
        /// </summary>
        /// <param name="version1"></param>
        /// <param name="version2"></param>
        /// <returns>Zahl (int). Positiv wenn version1 neuer ist, 0 wenn gleich, negativ wenn version1 älter ist.</returns>
        public static int compareAppVersion(string version1, string version2, bool leererStringIstNeuer = false)
        {
            string[] parts1, parts2;
            int part2;


            int result = 0;


            // Both empty counts as equal. If only one is empty, by default it is the older one;
            // leererStringIstNeuer reverses this.
            if (string.IsNullOrEmpty(version1) && string.IsNullOrEmpty(version2))
            {
                return 0;
            }
            //version2 sei die neuere version
            else if (string.IsNullOrEmpty(version1))
            {
                if (!leererStringIstNeuer)
                {
                    return -1;
                }
                else
                {
                    return 1;
                }
            }
            else if (string.IsNullOrEmpty(version2))
            {
                if (!leererStringIstNeuer)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }


            parts1 = version1.Split('.');
            parts2 = version2.Split('.');


            // Missing parts count as 0. So "1.2" and "1.2.0" compare equal, and "1.10" against
            // "1.9" gives 1 because the parts are numbers, not text. A part that is not an integer
            // makes int.Parse throw FormatException.
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                var part1 = parts1.Length > i ? int.Parse(parts1[i]) : 0;
                part2 = parts2.Length > i ? int.Parse(parts2[i]) : 0;
                // The result is the difference of the first unequal parts, not just -1 or 1. For
                // example, "3.0" against "1.0" gives 2.
                result = part1 - part2;


                if (result != 0)
                {
                    return result;
                }
            }


            //kein unterschied gefunden
            return result;
        }


        public static string getTempOrdnerSystem()
        {
            string TempOrdnerSystem = Path.GetTempPath();

            // Path.GetTempPath ends with a backslash, which is removed here to match InstallPfad.
            if (TempOrdnerSystem.Substring(TempOrdnerSystem.Length - 1).Equals(@"\", StringComparison.OrdinalIgnoreCase))
            {
                TempOrdnerSystem = TempOrdnerSystem.Substring(0, TempOrdnerSystem.Length - 1);
            }

            return TempOrdnerSystem;
        }

        public static MemoryStream getMemoryStream(Stream stream)
        {
            byte[] buffer = new byte[32768];
            MemoryStream ms = new MemoryStream();
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                ms.Write(buffer, 0, read);
            }
            // The stream is rewound so the caller reads from the start. The source stream is read
            // to its end but is neither rewound nor closed.
            ms.Position = 0;
            return ms;
        }

        public static MemoryStream getMemoryStream(string text)
        {
            return new MemoryStream(ModulString.stringToBytes(text), false);
        }


        public static string getHttpBasicAuthHeader(string userName, string userPassword, bool inklHeaderName = true)
        {
            string authentifizierungTemp;
            string credentials;


            credentials = userName + ":" + userPassword;


            //Set credentials
            credentials = Convert.ToBase64String(Encoding.Default.GetBytes(credentials));
            authentifizierungTemp = "Basic " + credentials;
            if(inklHeaderName)
            {
                authentifizierungTemp = "Authorization: " + authentifizierungTemp;
            }


            return authentifizierungTemp;
        }


        /// <summary>
        /// Prüft ob der aktuelle Prozess als Admin läuft.
        /// </summary>
        /// <returns>true wenn Prozess als Admin läuft.</returns>
        public static bool hatProzessErhöhteRechte()
        {
            return (new WindowsPrincipal(WindowsIdentity.GetCurrent())).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static string getEnumName<T>(T value) where T : Enum
        {
            return Enum.GetName(typeof(T), value);
        }


        /// <summary>
        /// Diese Methode beendet alle Prozesse mit dem gleichen Dateipfad wie der übergebene.
        /// </summary>
        /// <param name="exePfad">Dateipfad als string</param>
        public static void prozessKillen(string exePfad)
        {
            int schleifenDurchlauf = 1;
            int wartezeitMs = 500;


            // A path that does not exist as a file ends the call without looking for processes.
            if (!ModulDatei.existDatei(exePfad)) { return; }

            foreach(var p in getProzesseVonPfad(exePfad, false))
            {
                // Each process gets at most three Kill attempts. The wait doubles after every
                // timeout: 500, then 1000, then 2000 ms. A process still alive after that throws.
                while(!p.HasExited && schleifenDurchlauf <= 3)
                {
                    p.Kill();
                    if (!p.WaitForExit(wartezeitMs))
                    {
                        schleifenDurchlauf++;
                        wartezeitMs = wartezeitMs * 2;
                    }
                }
                if (!p.HasExited)
                {
                    throw new Exception(string.Format("Der Prozess '{0}' konnte nicht beendet werden", p.Id));
                }
            }
        }


        /// <summary>
        /// Sucht und gibt alle (auch mehrere) Prozesse die den gleichen Anwendungspfad
        /// (wie der übergebene) haben.
        /// </summary>
        /// <param name="anwendungsPfad">Anwendungspfad des gesuchten Prozesses.</param>
        /// <param name="inklEigenerProzess">Wenn false, dann wird der eigene Prozess (wo diese Funktion ausgeführt wird) nicht zurückgegeben.</param>
        /// <returns></returns>
        public static List<Process> getProzesseVonPfad(string anwendungsPfad, bool inklEigenerProzess)
        {
            List<Process> prozesse = new List<Process>();
            Process[] aProzesseVonName;
            string anwendungsName;


            // Processes are found by file name without extension and then filtered by exact full
            // path. The path comparison is an ordinal, case-sensitive string comparison.
            anwendungsName = ModulDatei.getName(ModulDatei.cutExtension(anwendungsPfad), @"\");
            aProzesseVonName = Process.GetProcessesByName(anwendungsName);
            if(aProzesseVonName.Length > 0)
            {
                foreach(Process prozess in aProzesseVonName)
                {
                    //Eigener Prozess, überspringen
                    //Wenn inklEigenerProzess false ist, wird der eigene Prozess ignoriert
                    if (prozess.Id == Process.GetCurrentProcess().Id && !inklEigenerProzess) { continue; }


                    //Anwendung mit passendem Dateipfad und Name gefunden?
                    if (prozess.MainModule.FileName != anwendungsPfad) { continue; }

                    prozesse.Add(prozess);

                }
            }


            return prozesse;
        }


        /// <summary>
        /// Erstellt eine Verknüpfung zu einer angegebenen Datei
        /// </summary>
        /// <param name="quelle">Der Dateipfad der Datei auf die die Verknüpfung zeigen soll.</param>
        /// <param name="zielOrdner">Der Dateipfad des Ordners in dem die Verknüpfung abgelegt werden soll.</param>
        /// <param name="verknüpfungName">Name der die verlinkten Datei bekommen soll. Kann leer sein, dann wird der Name der Datei verwendet.</param>
        public static void verknüpfungAnlegen(string quelle, string zielOrdner, string verknüpfungName = "")
        {
            if (string.IsNullOrEmpty(verknüpfungName))
            {
                // Without a given name, the shortcut takes the source's file name with its
                // extension replaced. For example, "C:\app\tool.exe" gives "tool.lnk". A name
                // given without ".lnk" gets it appended; this check is case-sensitive.
                verknüpfungName = ModulDatei.cutExtension(ModulDatei.getName(quelle)) + ".lnk";
            }
            else if (!verknüpfungName.EndsWith(".lnk"))
            {
                verknüpfungName = verknüpfungName + ".lnk";
            }

            // The WshShell COM object is created from its CLSID at run time. The shortcut file is
            // written only when Save is called below.
            IWshRuntimeLibrary.WshShell shell = (IWshRuntimeLibrary.WshShell)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8")));
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(Path.Combine(zielOrdner, verknüpfungName));

            shortcut.TargetPath = quelle;
            shortcut.Save();

        }
    }


    public static class ModulWindowsDienst
    {
        public static System.ServiceProcess.ServiceController getService(string dienstname)
        {
            var hService = new System.ServiceProcess.ServiceController(dienstname, Environment.MachineName);
            try
            {
                // Reading DisplayName is what makes the service lookup happen. A service that does
                // not exist throws here and null is returned.
                hService.DisplayName.Clone();
            }
            catch (Exception)
            {
                return null;
            }
            return hService;
        }

        /// <summary>
        /// Prüft ob ein angegebener Dienst auf dem Zielrechner installiert ist.
        /// </summary>
        /// <param name="dienstname">Internen Dienstnamen angeben, nicht den Anzeigenamen! zB <code>IhreApp.Dienst</code></param>
        /// <returns>True wenn der Dienst existiert, false wenn er nicht gefunden wird</returns>
        public static bool existiertService(string dienstname)
        {
            return getService(dienstname) != null;
        }

        /// <summary>
        /// Prüft ob der Dienst gerade aktiv ist.
        /// </summary>
        /// <param name="dienstname">Internen Dienstnamen angeben, nicht den Anzeigenamen! zB <code>IhreApp.Dienst</code></param>
        /// <returns>True wenn der Dienst aktiv oder dabei zu starten ist. Ansonsten false.</returns>
        public static bool istAktiv(string dienstname)
        {
            var svc = getService(dienstname);
            if (svc == null) throw new ArgumentException($"Der Windows-Dienst '{dienstname}' wurde nicht gefunden.", nameof(dienstname));
            return istAktiv(svc);
        }

        public static bool istAktiv(System.ServiceProcess.ServiceController dienst)
        {
            var status = dienst.Status;
            // Paused and the pending states other than StopPending count as active.
            if (status == System.ServiceProcess.ServiceControllerStatus.Stopped ||
                status == System.ServiceProcess.ServiceControllerStatus.StopPending)
                return false;
            return true;
        }

        /// <summary>
        /// Startet einen Dienst falls er gestoppt ist.
        /// </summary>
        /// <param name="dienstname">Internen Dienstnamen angeben, nicht den Anzeigenamen! zB <code>IhreApp.Dienst</code></param>
        public static void dienstStarten(string dienstname)
        {
            var svc = getService(dienstname);
            if (svc == null) throw new ArgumentException($"Der Windows-Dienst '{dienstname}' wurde nicht gefunden.", nameof(dienstname));
            dienstStarten(svc);
        }

        public static void dienstStarten(System.ServiceProcess.ServiceController dienst)
        {
            // Every wait is limited to one minute. WaitForStatus throws on timeout, so no further
            // Start or Stop runs after that. A service that is already running is left untouched.
            switch (dienst.Status)
            {
                case System.ServiceProcess.ServiceControllerStatus.Stopped:
                    dienst.Start();
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    break;

                case System.ServiceProcess.ServiceControllerStatus.StopPending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    dienst.Start();
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    break;

                case System.ServiceProcess.ServiceControllerStatus.PausePending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Paused, TimeSpan.FromMinutes(1));
                    goto case System.ServiceProcess.ServiceControllerStatus.Paused;

                case System.ServiceProcess.ServiceControllerStatus.Paused:
                    dienst.Continue();
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    break;

                case System.ServiceProcess.ServiceControllerStatus.ContinuePending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    break;

                case System.ServiceProcess.ServiceControllerStatus.StartPending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    break;
            }
        }

        /// <summary>
        /// Hält einen Dienst an falls er gestartet ist.
        /// </summary>
        /// <param name="dienstname">Internen Dienstnamen angeben, nicht den Anzeigenamen! zB <code>IhreApp.Dienst</code></param>
        public static void dienstBeenden(string dienstname)
        {
            var svc = getService(dienstname);
            if (svc == null) throw new ArgumentException($"Der Windows-Dienst '{dienstname}' wurde nicht gefunden.", nameof(dienstname));
            dienstBeenden(svc);
        }

        public static void dienstBeenden(System.ServiceProcess.ServiceController dienst)
        {
            // A service that is already stopped is left untouched. Pending states are waited out
            // before Stop is called, because calling Stop during a transition can fail.
            switch (dienst.Status)
            {
                case System.ServiceProcess.ServiceControllerStatus.StopPending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    break;

                case System.ServiceProcess.ServiceControllerStatus.PausePending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Paused, TimeSpan.FromMinutes(1));
                    goto case System.ServiceProcess.ServiceControllerStatus.Paused;

                case System.ServiceProcess.ServiceControllerStatus.Paused:
                    dienst.Stop();
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    break;

                case System.ServiceProcess.ServiceControllerStatus.ContinuePending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    goto case System.ServiceProcess.ServiceControllerStatus.Running;

                case System.ServiceProcess.ServiceControllerStatus.StartPending:
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    goto case System.ServiceProcess.ServiceControllerStatus.Running;

                case System.ServiceProcess.ServiceControllerStatus.Running:
                    dienst.Stop();
                    dienst.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    break;
            }
        }

        /// <summary>
        /// Installiert einen WindowsDienst
        /// </summary>
        /// <param name="exePath">Dateipfad zur *.exe der Anwendung, die als Dienst läuft.</param>
        /// <param name="dienstName">Name des Windows-Dienstes, wie er im Dienstmanager von Windows angezeigt wird. zB <code>ApplicationName</code></param>
        /// <param name="logPath">Dateipfad für die Log-Datei bei Installation und Deinstallation</param>
        /// <param name="uninstall">Wenn <code>false</code>, wird der Service installiert, wenn <code>true</code> wird der Service deinstalliert.</param>
        /// <exception cref="Exception">
        /// <code>"Der Dienst '" + dienstName + "' existiert bereits"</code>
        /// Wird geworfen wenn der Dienst installiert werden aber bereits installiert ist.
        /// <code>"Der Dienst konnte nicht installiert werden."</code>
        /// Fehler bei der Installation. Für die Ursache die Log-Datei angeben und prüfen.
        /// </exception>
        public static void dienstInstallieren(string exePath, string dienstName, string logPath, bool uninstall)
        {
            var dienst = getService(dienstName);

            // An existing service blocks installing. An uninstall request for a service that does
            // not exist does nothing.
            if (dienst != null && !uninstall)
            {
                throw new Exception("Der Dienst '" + dienstName + "' existiert bereits");
            }
            // The installer receives the log file and the service name as command-line style
            // options. The executable must contain an installer that reads "servicename".
            var ai = new System.Configuration.Install.AssemblyInstaller(exePath, new[] { "/logfile=" + logPath, "/servicename=" + dienstName });
            if (dienst == null && !uninstall)
            {
                ai.Install(null);
                ai.Commit(null);

                // The service is checked again after Commit, because Install can finish without
                // the service being registered.
                if(getService(dienstName) == null)
                {
                    throw new Exception("Der Dienst konnte nicht installiert werden.");
                }
            }
            else if(dienst != null && uninstall)
            {
                ai.Uninstall(null);
            }
        }
    }


    public static class ModulZertifikate
    {
        public const string AppId = "a97dbd10-3494-4e3e-ade4-dcc928ea47c0";

        /// <summary>
        /// gibt das Zertifikat mit <see cref="X509Certificate2.NotAfter"/>  am weitestens in der Zukunft 
        /// aus den mit findType und findValue gefundenen Zertifikaten des Zertifikatspeichers 
        /// zurück oder null, wenn keines gefunden wird.
        /// 
        /// Benutzen Sie die Methode <see cref="X509Certificate2.Verify"/> um zu prüfen ob das Zertifikat gültig ist
        /// </summary>
        /// <returns>höchstens eines</returns>
        public static X509Certificate2 findeAktuellesZertifikat(
                X509FindType findType,
                object findValue,
                bool inklPrivateKey = false,
                bool validOnly = true,
                X509Store store = null
            )
        {
            // The store is closed only if this method opened it. A store passed in by the caller
            // stays open for the caller.
            bool isIndependentStore = false;
            try
            {
                if (store == null)
                {
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    isIndependentStore = true;
                }
                // store.Certificates.Find with validOnly true returns only certificates that pass
                // chain validation.
                return getAktuellesZertifikat(store.Certificates.Find(findType, findValue, validOnly), inklPrivateKey);
            }
            finally
            {
                if (isIndependentStore) store?.Close();
            }
        }

        /// <summary>
        /// gibt das Zertifikat mit <see cref="X509Certificate2.NotAfter"/>  am weitestens in der Zukunft 
        /// aus dem Zertifikatspeicher zurück, das für die übergebene Domain gilt, 
        /// oder null, wenn keines gefunden wird.
        /// 
        /// Benutzen Sie die Methode <see cref="X509Certificate2.Verify"/> um zu prüfen ob das Zertifikat gültig ist
        /// </summary>
        /// <returns>höchstens eines</returns>
        public static X509Certificate2 findeAktuellesZertifikat(
                string domain,
                bool inklPrivateKey = false,
                bool validOnly = true,
                X509Store store = null
            )
        {
            bool isIndependentStore = false;
            X509Certificate2Collection certsByDomain;
            try
            {
                // An empty or null domain gives null before any store is opened.
                if (string.IsNullOrEmpty(domain))
                {
                    return null;
                }
                if (store == null)
                {
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    isIndependentStore = true;
                }
                certsByDomain = new X509Certificate2Collection();
                foreach (var cert in store.Certificates)
                {
                    if (giltFürDomain(cert, domain))
                    {
                        // When validOnly is set, each domain candidate is searched again by
                        // thumbprint with validOnly true, so only chain-valid certificates are
                        // kept. The open store is passed along so it is not reopened.
                        if (!validOnly || findeAktuellesZertifikat(X509FindType.FindByThumbprint, cert.Thumbprint, inklPrivateKey, true, store) != null)
                        {
                            certsByDomain.Add(cert);
                        }
                    }
                }

                return getAktuellesZertifikat(certsByDomain, inklPrivateKey);
            }
            finally
            {
                if (isIndependentStore) store?.Close();
            }
        }


        /// <summary>
        /// Gibt aus einer Zertifikatscollection dasjenige zurück, das am längsten gültig ist
        /// </summary>
        private static X509Certificate2 getAktuellesZertifikat(X509Certificate2Collection certs, bool inklPrivateKey)
        {
            // An empty collection gives null.
            X509Certificate2 aktuellstesZert = null;
            foreach (X509Certificate2 cert in certs)
            {
                // Subtracting DateTime.Now on both sides cancels out, so this picks the largest
                // NotAfter. When NotAfter ties, the earlier certificate stays.
                if (aktuellstesZert == null || aktuellstesZert.NotAfter - DateTime.Now < cert.NotAfter - DateTime.Now)
                {
                    // With inklPrivateKey, a later-expiring certificate that has no private key is
                    // passed over and does not displace the current pick.
                    if (cert.HasPrivateKey || !inklPrivateKey)
                    {
                        aktuellstesZert = cert;
                    }
                }
            }

            return aktuellstesZert;
        }


        /// <summary>
        /// gibt das am Port gebundene Zertifikat oder das Zertifikat mit <see cref="X509Certificate2.NotAfter"/> am weitestens 
        /// in der Zukunft, das für die Domain gilt, aus dem Zertifikatspeicher zurück 
        /// oder null, wenn keines gefunden wird.
        /// </summary>
        /// <param name="port">zu prüfender Port, an den das Zertifikat gebunden sein kann</param>
        /// <param name="domain">zu prüfende Domain, für die das Zertifikat gelten soll</param>
        /// <param name="isValid">Sagt aus, ob das zurüczugebende Zertifikat gültig ist</param>
        /// <param name="gebunden">Sagt aus, ob das zurüczugebende Zertifikat an dem übergebenen Port gebunden ist</param>
        /// <param name="domainPasst">Sagt aus, ob das zurüczugebende Zertifikat für die übergebene Domain gilt</param>
        /// <param name="bevorzugePassendeDomain">True bedeutet, dass auch wenn ein an den Port gebundenes Zertifikat existiert, das nicht für die Domain gilt, ein Zertifikat für die Domain benutzt wird</param>
        public static X509Certificate2 getAktuellesZertifikat(
                        int port,
                        string domain,

                        out bool isValid,
                        out bool gebunden,
                        out bool domainPasst,

                        bool bevorzugePassendeDomain = true,
                        X509Store store = null
            )
        {
            bool isIndependentStore = false;

            X509Certificate2 certGebunden = null, certByDomain = null;
            string thumbprintPortbasiert = "";

            isValid = false;
            gebunden = false;

            // The bound thumbprint is read only for a port that ModulNetzwerk.isValidPort accepts.
            // Otherwise thumbprintPortbasiert stays "" and only the domain search runs.
            if (ModulNetzwerk.isValidPort(port))
            {
                thumbprintPortbasiert = zertifikatBindungAbrufen(port);
            }

            try
            {
                if (store == null)
                {
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadOnly);
                    isIndependentStore = true;
                }

                // The bound certificate is looked up first as valid and with a private key. If
                // that finds nothing, it is looked up again without the validity filter, so an
                // expired bound certificate is still returned with isValid false.
                if (!string.IsNullOrEmpty(thumbprintPortbasiert))
                {
                    certGebunden = findeAktuellesZertifikat(X509FindType.FindByThumbprint, thumbprintPortbasiert, true, true, store);
                    if (certGebunden != null)
                    {
                        isValid = true;
                    }
                    else
                    {
                        certGebunden = findeAktuellesZertifikat(X509FindType.FindByThumbprint, thumbprintPortbasiert, true, false, store);
                    }
                    // gebunden is true only if the bound thumbprint is actually present in the
                    // store.
                    gebunden = (certGebunden != null);
                }
                if (!string.IsNullOrEmpty(domain))
                {
                    // The domain search runs when nothing is bound, or when
                    // bevorzugePassendeDomain is set and the bound certificate does not cover the
                    // domain.
                    if (certGebunden == null || (bevorzugePassendeDomain && !giltFürDomain(certGebunden, domain)))
                    {
                        certByDomain = findeAktuellesZertifikat(domain, true, true, store);
                        if (certByDomain != null)
                        {
                            isValid = true;
                        }
                        else
                        {
                            certByDomain = findeAktuellesZertifikat(domain, true, false, store);
                            // Ein ungültiges Zertifikat der Domain ersetzt unten das gebundene: isValid gilt dann für dieses
                            if (certByDomain != null)
                            {
                                isValid = false;
                            }
                        }

                        // A domain certificate found here replaces the bound one. gebunden then
                        // becomes false because this certificate is not yet bound to the port.
                        if (certByDomain != null)
                        {
                            certGebunden = certByDomain;
                            gebunden = false;
                        }
                    }
                }
                // domainPasst is computed for whichever certificate is finally returned, and it is
                // false when domain is empty.
                domainPasst = (certGebunden != null) && !string.IsNullOrEmpty(domain) && giltFürDomain(certGebunden, domain);

                return certGebunden;
            }
            finally
            {
                if (isIndependentStore) store?.Close();
            }
        }


        /// <summary>
        /// ermittelt ob der aktuelle Port an das aktuelle SSL-Zertifikat gebunden ist. Ist das nicht der Fall, 
        /// wird dessen Fingerabdruck an den Port gebunden.
        /// </summary>
        public static void checkCertificate(int port, string domain)
        {
            bool isValid, isBound, domainPasst;

            X509Certificate2 cert;

            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);

                // null is passed here, so the lookup opens its own store rather than using the one
                // opened above.
                cert = getAktuellesZertifikat(port, domain, out isValid, out isBound, out domainPasst, true, null);
            }
            finally
            {
                store?.Dispose();
            }

            // Binding happens only when the chosen certificate is not already the one bound to the
            // port. That chosen certificate prefers a certificate matching the domain.
            if (cert != null && !isBound && ModulNetzwerk.isValidPort(port))
            {
                zertifikatBinden(cert.Thumbprint, port);
            }
        }

        public static TimeSpan getVerbleibendeZeitZertifikat(X509Certificate2 cert)
        {
            if (cert == null)
            {
                // A null certificate gives a negative span, int.MinValue ticks, so callers see it
                // as already expired.
                return new TimeSpan(int.MinValue);
            }

            return cert.NotAfter - DateTime.Now;
        }


        /// <summary>
        /// entfernt alle Zertifikate mit der Seriennummer aus dem Zertifikatspeicher
        /// </summary>
        public static void zertifikatEntfernen(string seriennummer, X509Store store = null)
        {
            bool isIndependentStore = false;

            if (string.IsNullOrEmpty(seriennummer))
            {
                return;
            }

            try
            {
                if (store == null)
                {
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    isIndependentStore = true;
                }

                // The serial search uses validOnly false, so expired or untrusted certificates
                // with that serial are removed too. Every match is removed, not just the first.
                foreach (X509Certificate2 cert in store.Certificates.Find(X509FindType.FindBySerialNumber, seriennummer, false))
                {
                    store.Remove(cert);
                }
            }
            finally
            {
                if (isIndependentStore) store?.Close();
            }
        }

        /// <summary>
        /// importiert ein im File pfxDateiPfad befindliches Zertifikat in den Zertifikatspeicher.
        /// </summary>
        public static X509Certificate2 zertifikatImportieren(string pfxDateiPfad, string pfxPassword)
        {
            try
            {
                // MachineKeySet with PersistKeySet keeps the private key in the machine key store
                // after import, so services can use it.
                var cert = new X509Certificate2(pfxDateiPfad, pfxPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                zertifikatImportieren(cert);
                return cert;
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                // The hint is added by matching the message text in both the German and the
                // English wording. The original exception is rethrown either way.
                if (ex.Message.Contains("Objekt wurde nicht gefunden") || ex.Message.Contains("Object was not found"))
                {
                    ex.Data.Add("zusatzinfo", $"'{ModulDatei.getName(pfxDateiPfad)}' ist keine gültige PFX-Datei");
                }
                throw;
            }
            
        }


        /// <summary>
        /// Installiert ein X509 Zertifikat im persönlichen Zertifikatspeicher des Computers
        /// </summary>
        /// <param name="zertifikat"></param>
        public static void zertifikatImportieren(X509Certificate2 zertifikat, X509Store store = null)
        {
            bool isIndependentStore = false;

            try
            {
                if (store == null)
                {
                    store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                    store.Open(OpenFlags.ReadWrite);
                    isIndependentStore = true;
                }
                // An equal certificate already in the store is removed first, so Add stores the
                // newly supplied instance.
                if (store.Certificates.Contains(zertifikat))
                {
                    store.Remove(zertifikat);
                }

                store.Add(zertifikat);

                // Mono legt mit store.Add nur das Zertifikat ab und liest den privaten Schlüssel beim Öffnen des
                // Speichers aus seinem Schlüsselspeicher, unter dem Hash des Zertifikats: dort wird er abgelegt.
                var monoZertifikat = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security");
                if (monoZertifikat != null && zertifikat.HasPrivateKey && zertifikat.PublicKey.Oid.FriendlyName == "RSA")
                {
                    var hash = (byte[])monoZertifikat.GetProperty("Hash").GetValue(Activator.CreateInstance(monoZertifikat, zertifikat.RawData));
                    var schlüssel = new RSACryptoServiceProvider(new CspParameters { KeyContainerName = BitConverter.ToString(hash).Replace("-", ""), Flags = CspProviderFlags.UseMachineKeyStore });
                    schlüssel.ImportParameters(zertifikat.GetRSAPrivateKey().ExportParameters(true));
                    schlüssel.PersistKeyInCsp = true;
                }
            }
            finally
            {
                if (isIndependentStore) store?.Close();
            }
        }


        /// <summary>
        /// Bindet ein Zertifikat an einen bestimmten Port (und löscht ggf. vorhandene Bindungen vorher)
        /// </summary>
        /// <param name="fingerabdruck">Fingerabdruk - auch Thumbprint genannt</param>
        /// <param name="port"></param>
        public static void zertifikatBinden(string fingerabdruck, int port)
        {
            SslCertBinding.Net.CertificateBindingConfiguration CFG;
            SslCertBinding.Net.CertificateBinding BND;

            // Any existing binding on the port is deleted first, so Bind never meets an occupied
            // endpoint.
            zertifikatBindungLöschen(port);

            CFG = new SslCertBinding.Net.CertificateBindingConfiguration();

            BND = new SslCertBinding.Net.CertificateBinding(fingerabdruck,
                StoreName.My,
                new System.Net.IPEndPoint(IPAddress.Any, port),
                new Guid(AppId), null);

            CFG.Bind(BND);
        }


        /// <summary>
        /// gibt den Fingerabdruck des an den Port gebundenen Zertifikats zurück
        /// oder null, wenn keines gebunden ist
        /// </summary>
        public static string zertifikatBindungAbrufen(int port)
        {
            SslCertBinding.Net.CertificateBinding[] bindings;
            SslCertBinding.Net.CertificateBindingConfiguration CFG;

            CFG = new SslCertBinding.Net.CertificateBindingConfiguration();
            // Only bindings for the all-addresses endpoint of this port are queried. A binding on
            // a specific IP is not seen here.
            bindings = CFG.Query(new System.Net.IPEndPoint(IPAddress.Any, port));

            // No binding gives null. Otherwise the first binding's thumbprint is returned.
            if (bindings.Length == 0) { return null; }

            return bindings[0].Thumbprint;
        }


        /// <summary>
        /// löscht eine ggf. am Port vorhandene Bindung
        /// </summary>
        /// <param name="port"></param>
        public static void zertifikatBindungLöschen(int port)
        {
            SslCertBinding.Net.CertificateBindingConfiguration CFG;

            CFG = new SslCertBinding.Net.CertificateBindingConfiguration();

            // Delete is called only when a binding exists.
            if (string.IsNullOrEmpty(zertifikatBindungAbrufen(port))) { return; }
            CFG.Delete(new System.Net.IPEndPoint(IPAddress.Any, port));
        }


        /// <summary>
        /// zeigt das übergebene Zertifikat an
        /// </summary>
        public static void zertifikatAnzeigen(X509Certificate2 cert)
        {
            X509Certificate2UI.DisplayCertificate(cert);
        }


        /// <summary>
        /// gibt die Angaben des Zertifikats und ggf. seine Gültigkeit als Text zurück
        /// </summary>
        public static string getZertifikatInfoString(X509Certificate2 cert, bool? istGültig)
        {
            string returnString;

            returnString = string.Join("\n",
                $"Alias: {cert.FriendlyName}",
                $"Domain: {cert.GetNameInfo(X509NameType.DnsName, false)}",
                $"Zertifizierungsstelle: {cert.Issuer}",
                $"Ablaufdatum: {cert.GetExpirationDateString()}",
                $"Antragsteller: {cert.Subject}",
                $"Seriennummer: {cert.SerialNumber}",
                $"Fingerabdruck: {cert.Thumbprint}",
                $"Signaturalgorithmus: {cert.SignatureAlgorithm.FriendlyName}");

            // The private-key line is always appended. The validity line is appended only when
            // istGültig is not null.
            returnString += cert.HasPrivateKey ? "\nPrivater Schlüssel vorhanden" : "\nPrivater Schlüssel nicht vorhanden";

            if (istGültig != null)
            {
                returnString += istGültig.Value ? "\nZertifikat ist gültig" : "\nZertifikat ist ungültig";
            }

            return returnString;
        }

        public static Dictionary<string, string> getIssuerParts(string certIssuer)
        {
            Dictionary<string, string> issuerName = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(certIssuer))
            {
                // Each "key=value" pair of the issuer string becomes one entry, with the key in
                // lower case. For example, "CN=Test CA, O=Org" gives cn → "Test CA" and o → "Org".
                // A repeated key such as two OU parts keeps its first value.
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(certIssuer, @"([^,\s=]+)\s*=\s*([^,=]+)"))
                {
                    if (!issuerName.ContainsKey(m.Groups[1].Value.ToLower()))
                    {
                        issuerName.Add(m.Groups[1].Value.ToLower(), m.Groups[2].Value);
                    }
                }
            }
            return issuerName;
        }

        /// <summary>
        /// Results in true, if this certificate is valid for the specified domain.
        /// valid means, that the cerätificate is listed as suitable for that domain
        /// </summary>
        /// <param name="zertifikat">Certificate to test</param>
        /// <param name="domain">Domain to test against</param>
        /// <returns></returns>
        public static bool giltFürDomain(X509Certificate2 zertifikat, string domain)
        {
            List<string> domains = getDomains(zertifikat);
            foreach (string tdomain in domains)
            {
                if (checkDomain(domain, tdomain))
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// returns a list of domains, this certificate is valid for
        /// </summary>
        /// <param name="zertifikat"></param>
        /// <returns></returns>
        public static List<string> getDomains(X509Certificate2 zertifikat)
        {
            string tDomain;
            List<string> returnList = new List<string>();
            

            // Only the first CN in the subject is taken, up to the next space or comma.
            tDomain = System.Text.RegularExpressions.Regex.Match(zertifikat.Subject, @"CN\s*=\s*([^\s,]+)").Groups[1].Value;
            if (!string.IsNullOrEmpty(tDomain))
            {
                returnList.Add(tDomain);
            }

            if (zertifikat.Extensions != null)
            {
                foreach (X509Extension xtension in zertifikat.Extensions)
                {
                    System.Text.RegularExpressions.MatchCollection matches;
                    // The extension is formatted multi-line so that alternative names appear as
                    // "DNS Name=..." or "IP Address=..." (German Windows: "DNS-Name=..." or
                    // "IP-Adresse=..."). Group 4 holds the value after "=".
                    matches = System.Text.RegularExpressions.Regex.Matches(
                                new AsnEncodedData(xtension.Oid, xtension.RawData).Format(true),
                                @"((dns[- ]name)|(ip[- ]ad{1,2}resse?))\s*?=\s*?([^\s=]+)",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (matches == null)
                    {
                        continue;
                    }

                    foreach (System.Text.RegularExpressions.Match match in matches)
                    {
                        // Names already taken from the CN or an earlier extension are not added
                        // twice.
                        if (returnList.Contains(match.Groups[4].Value))
                        {
                            continue;
                        }
                        returnList.Add(match.Groups[4].Value);
                    }
                }
            }

            return returnList;
        }

        /// <summary>
        /// This compares labels from the right end. A "*" in the certificate name matches every
        /// remaining label of the domain. For example, cert "*.example.com" and domain
        /// "a.b.example.com" reverse to "com,example,*" and "com,example,b,a", and the match
        /// returns true at the third label. Labels are compared case-sensitively.
        /// </summary>
        private static bool checkDomain(string domain, string certDomain)
        {
            // A certificate entry that is empty never matches anything.
            if (string.IsNullOrEmpty(certDomain))
            {
                return false;
            }

            var certDomainParts = certDomain.Split('.').Reverse();
            var tempDomainParts = domain.Split('.').Reverse();

            for (int i = 0; i < tempDomainParts.Count(); i++)
            {
                // The certificate name has fewer labels than the domain and no "*" has been
                // reached yet, so there is no match.
                if (certDomainParts.Count() - 1 < i)
                {
                    return false;
                }

                var tPart = certDomainParts.ElementAt(i);
                if (tPart == "*")
                {
                    return true;
                }
                else if (tempDomainParts.ElementAt(i) != tPart)
                {
                    return false;
                }
            }

            // All labels of the domain match: the certificate name must not have more labels.
            return certDomainParts.Count() == tempDomainParts.Count();
        }
    }
}
