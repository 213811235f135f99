/*
 * Extends the base service with background jobs, all wired through the base class's start, close
 * and settings-change events: an auto-updater, a dynamic DNS updater, a Let's Encrypt certificate
 * client with its own web endpoint for ACME challenges, a periodic user and object sync of open
 * data folders, and a login report for each new session. On start the DNS updater is created
 * before the certificate client. When both are enabled, the first certificate run is held back
 * until the DNS updater reports a current IP address. A settings change reads a restart level
 * whose flags choose which of the three jobs are stopped and rebuilt. Results and failures of
 * these jobs go out as system messages, and exceptions in event handlers go to handleException.
 */
using Certes;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Timers;

namespace garmeTo {
    /// <summary>
    /// Adds the optional jobs to the base service; each field holds a running instance and is null
    /// before its job is created and again after close.
    /// </summary>
    public class ClassServiceEx : ClassService {
        /// <summary>
        /// Web host for the .well-known/acme-challenge path on port le_port; letsEncryptStarten
        /// starts the certificate client only while this field is not null.
        /// </summary>
        private ServiceHost actChannelLetsEncrypt = null;
        private ClassLetsEncryptClient actLetsEncrypt = null;
        private ClassDynDNS actDynDns = null;
        private ClassAutoUpdate actAutoUpdate = null;
        /// <summary>
        /// One-shot timer (AutoReset off) that is started again after each sync run, so the next
        /// timer run begins one minute after the previous one ends.
        /// </summary>
        private Timer actDorbenexSyncTimer = null;

        /// <summary>
        /// Created on first use by a session login and reused for later sessions.
        /// </summary>
        private ClassValranorClient valranorClient = null;

        /// <summary>
        /// Only hooks handlers into the base events; the jobs themselves are created when the base
        /// raises onStart.
        /// </summary>
        public ClassServiceEx(ClassParameter lizenz) : base(lizenz) {
            onClose += fktOnClose;
            onStart += fktOnStart;
            onChangeEinstellungen += fktOnChangeEinstellungen;
            SitzungCreated += ClassServiceEx_SitzungCreated;
        }

        /// <summary>
        /// DNS is set up before Let's Encrypt so that letsEncryptStarten can already see whether
        /// the IP address is current.
        /// </summary>
        private void fktOnStart() {
            actDatenordnerList.onDatenordnerGeöffnet += ClassServiceEx_onDatenordnerGeöffnet;

            initDynDns();
            initLetsEncrypt();
            initAutoUpdate();
            // The timer exists only when db_agentaautosyncdisabled is false; otherwise it stays
            // null and only opening a data folder triggers a sync.
            if (!(bool)actSystemPreferences.getPreference("db_agentaautosyncdisabled")) {
                actDorbenexSyncTimer = new Timer(60000.0); //1 Minute
                actDorbenexSyncTimer.AutoReset = false;
                actDorbenexSyncTimer.Elapsed += ActDorbenexSyncTimer_Elapsed;
                // Runs the first sync at once on the calling thread; the handler's finally block
                // then starts the timer, which begins the one-minute cycle.
                ActDorbenexSyncTimer_Elapsed(null, null);
            }
        }

        /// <summary>
        /// Closes each job and clears its field; the null-conditional calls let close run even for
        /// jobs that were never created. Clearing the timer field also keeps the timer handler from
        /// starting it again.
        /// </summary>
        private void fktOnClose() {
            actAutoUpdate?.close();
            actAutoUpdate = null;

            actDynDns?.close();
            actDynDns = null;

            actDorbenexSyncTimer?.Close();
            actDorbenexSyncTimer = null;

            actLetsEncrypt?.close();
            actLetsEncrypt = null;

            actChannelLetsEncrypt?.Close();
            actChannelLetsEncrypt = null;
        }

        /// <summary>
        /// Rebuilds only the jobs whose flag is set; for example, a level holding just
        /// DynDnsNeustart stops the DNS updater and builds a new one, while the updater and
        /// certificate client keep running.
        /// </summary>
        private void fktOnChangeEinstellungen() {
            ServiceNeustartLevel neustartLevel = actSystemPreferences.getCurrentNeustartLevel();
            // Each test checks that one bit is set, so a combined level restarts several jobs in
            // the order updater, DNS, Let's Encrypt.
            bool neustartAutoUpdater = (neustartLevel & ServiceNeustartLevel.AutoUpdaterNeustart) == ServiceNeustartLevel.AutoUpdaterNeustart;
            bool neustartDynDNS = (neustartLevel & ServiceNeustartLevel.DynDnsNeustart) == ServiceNeustartLevel.DynDnsNeustart;
            bool neustartLetsEncrypt = (neustartLevel & ServiceNeustartLevel.LetsEncryptNeustart) == ServiceNeustartLevel.LetsEncryptNeustart;
            if (neustartAutoUpdater) {
                actAutoUpdate?.stop();
                initAutoUpdate();
            }
            if (neustartDynDNS) {
                actDynDns?.stop();
                initDynDns();
            }
            if (neustartLetsEncrypt) {
                // The old client and its challenge web host are closed before initLetsEncrypt
                // builds new ones from the current settings; if le_aktiv is now false, both stay
                // closed.
                actLetsEncrypt?.close();
                actChannelLetsEncrypt?.Close();
                initLetsEncrypt();
            }
        }

        /// <summary>
        /// Creates the updater once; after that it only refreshes the numbers and the schedule. The
        /// updater is started in both cases.
        /// </summary>
        public void initAutoUpdate() {
            // neustartNach is true when auto update is off or the process file is not
            // garmeToServiceWindowsDienst.exe; it is passed only on first creation and is not
            // refreshed later.
            bool neustartNach = !(bool)actSystemPreferences.getPreference("autoupdate_aktiv") ||
                ModulDatei.getName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, "\\") != "garmeToServiceWindowsDienst.exe";
            // Die Exe des Launchers darf keinen anderen Namen erhalten
            string kundennummer = ModulDatenordner.getKundennummer(actLizenz);
            string seriennummer = ModulDatenordner.getSeriennummer(actLizenz);
            // Read as nullable, but .Value is used below, so autoupdate_uhrzeit must hold a time;
            // otherwise an InvalidOperationException is thrown.
            DateTime? updateUhrzeit = (DateTime?)actSystemPreferences.getPreference("autoupdate_uhrzeit");
            // The integer is cast straight to DayOfWeek, so 0 means Sunday and 1 means Monday.
            DayOfWeek updateWoTag = (DayOfWeek)ModulDatentypen.nzInt(actSystemPreferences.getPreference("autoupdate_wochentag"));
            if (actAutoUpdate == null) {
                actAutoUpdate = new ClassAutoUpdate(updateUhrzeit.Value, updateWoTag, kundennummer, seriennummer, neustartNach);
                actAutoUpdate.UpdateStartMeldung += ActAutoUpdate_UpdateStartMeldung;
            } else {
                actAutoUpdate.kundennummer = kundennummer;
                actAutoUpdate.seriennummer = seriennummer;
                actAutoUpdate.updateUhrzeit = updateUhrzeit.Value;
                actAutoUpdate.wochentag = updateWoTag;
            }
            actAutoUpdate.start();
        }

        /// <summary>
        /// Forwards updater messages as system messages; exceptions from sending go to
        /// handleException rather than back into the updater.
        /// </summary>
        private void ActAutoUpdate_UpdateStartMeldung(string meldung, string kurzmeldung, bool? erfolg = null) {
            try {
                if ((erfolg == null) || (erfolg != true)) {//Bei Erfolg startet der Service neu und damit die DB-Metafilesynchronisation. Eine EMail kann daher nicht versendet werden.
                    ModulServiceEx.systemNachrichtSenden(actSystemPreferences, meldung, kurzmeldung, erfolg);
                }
            } catch (Exception ex) {
                handleException(ex);
            }
        }

        /// <summary>
        /// Does nothing when dyndns_aktiv is false. Otherwise any previous updater is closed before
        /// the new one is built.
        /// </summary>
        public void initDynDns() {
            if ((bool)actSystemPreferences.getPreference("dyndns_aktiv")) {
                actDynDns?.close();
                actDynDns = new ClassDynDnsUrlUpdater((string)actSystemPreferences.getPreference("dyndns_url"),
                    (string)actSystemPreferences.getPreference("dyndns_user"),
                    (string)actSystemPreferences.getPreference("dyndns_password"),
                    (string)actSystemPreferences.getPreference("dyndns_domain"));
                // The IP-updated handler is attached only when Let's Encrypt is enabled; it starts
                // a certificate run that letsEncryptStarten held back while the IP was not
                // current.
                if ((bool)actSystemPreferences.getPreference("le_aktiv")) {
                    actDynDns.IpUpdated += ActDynDns_IpUpdated_LetsEncryptStart;
                }
                actDynDns.IpUpdateFailed += ActDynDns_IpUpdateFailed;
                actDynDns.start();
            }
        }

        private void ActDynDns_IpUpdated_LetsEncryptStart(string ipAddr) {
            try {
                // Unsubscribes first, so only the first successful IP update of this updater calls
                // letsEncryptStarten.
                actDynDns.IpUpdated -= ActDynDns_IpUpdated_LetsEncryptStart;
                letsEncryptStarten();
            } catch (Exception ex) {
                handleException(ex);
            }
        }

        /// <summary>
        /// Reports the failed IP update with success false and a subject that begins with the
        /// machine name.
        /// </summary>
        private void ActDynDns_IpUpdateFailed(string error) {
            try {
                ModulServiceEx.systemNachrichtSenden(actSystemPreferences, "Das Aktualisieren der IP-Adresse bei Ihrem DynDNS-Anbieter ist fehlgeschlagen.\r\n" +
                    "Fehlermeldung: " + error,
                    Environment.MachineName + ": DynDNS-Update fehlgeschlagen", false);
            } catch (Exception ex) {
                handleException(ex);
            }
        }

        /// <summary>
        /// Without elevated rights this throws UnauthorizedAccessException, and the exception
        /// reaches the caller, which is onStart or a settings change.
        /// </summary>
        public void initLetsEncrypt() {
            if ((bool)actSystemPreferences.getPreference("le_aktiv")) {
                if (!ModulSystem.hatProzessErhöhteRechte()) {
                    throw new UnauthorizedAccessException("Der Let's Encrypt Client benötigt erhöhte Rechte um Zertifikate importieren zu können. Starten Sie den Service als Administrator.");
                }
                actLetsEncrypt?.close();
                // Builds the client from the le_ preferences, the HTTPS port and the web touch
                // folder; the casts require these preferences to hold the matching types.
                actLetsEncrypt = new ClassLetsEncryptClient((string)actSystemPreferences.getPreference("le_email"), (string)actSystemPreferences.getPreference("le_p12password"),
                    (string)actSystemPreferences.getPreference("le_domain"), (DateTime?)actSystemPreferences.getPreference("le_uhrzeit"), (bool)actSystemPreferences.getPreference("le_test"),
                    (int)actSystemPreferences.getPreference("porthttps"), ModulServerInterfaceHtml.getWebTouchOrdner(actIsDebug), (bool)actSystemPreferences.getPreference("le_tos"));
                actLetsEncrypt.ZertifikatErhalten += ActLetsEncrypt_ZertifikatErhalten;
                actLetsEncrypt.ZertifikatAbrufFailed += ActLetsEncrypt_ZertifikatAbrufFailed;
                actLetsEncrypt.ZertifikatCheckFailed += ActLetsEncrypt_ZertifikatCheckFailed;
                actLetsEncrypt.NewAcmeChallenge += ActLetsEncrypt_NewAcmeChallenge;
                // Starts a separate web host on le_port, bound to hostintern, for the
                // .well-known/acme-challenge path.
                actChannelLetsEncrypt = ModulService.startWebServer((int)actSystemPreferences.getPreference("le_port"), false, typeof(ClassApiBasis),
                    typeof(InterfaceApiBasis), ".well-known/acme-challenge", (string)actSystemPreferences.getPreference("hostintern"), false);
                // Registers a test resource at .well-known\acme-challenge\test. A lambda fills it
                // with the current local time in the pattern dd.MM.yyyy HH:mm:ss as UTF-8 bytes.
                setCachFile((".well-known/acme-challenge" + @"/test").Replace('/', '\\'), new ClassProvideFileLambda(() => {
                    return ModulString.stringToBytes(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), System.Text.Encoding.UTF8);
                }));
                showInfo("Kanal geöffnet: " + ModulService.getKanalInfo(actChannelLetsEncrypt, false));
                actChannelLetsEncrypt.Closed += channel_Closed;
                // Asks for the first certificate run; it is held back if a DNS updater exists
                // whose IP is not yet current.
                letsEncryptStarten();
            }
        }

        /// <summary>
        /// Caches each challenge answer as UTF-8 bytes; slashes become backslashes, which gives the
        /// same key form as the test resource.
        /// </summary>
        private void ActLetsEncrypt_NewAcmeChallenge(string relResourceName, string content) {
            relResourceName = relResourceName.Replace('/', '\\');
            setCachFile(relResourceName, ModulString.stringToBytes(content, System.Text.Encoding.UTF8));
        }

        /// <summary>
        /// Starts the client only if it exists and is not running, the challenge host is open, and
        /// there is either no DNS updater or its IP is current.
        /// </summary>
        private void letsEncryptStarten() {
            if (actLetsEncrypt != null) {  // nicht parallel starten.
                // Locking on the client makes the running check and the start one step for the two
                // callers, initLetsEncrypt and the IP-updated handler.
                lock (actLetsEncrypt) {
                    if (!actLetsEncrypt.running) {
                        if ((actDynDns?.actIpUpToDate ?? true) && (actChannelLetsEncrypt != null)) {
                            actLetsEncrypt.start();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Attaches LetsEncrypt.log from the install folder when that file exists; otherwise the
        /// same message is sent without an attachment.
        /// </summary>
        private void ActLetsEncrypt_ZertifikatAbrufFailed(string error) {
#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
            string fileLetsEncryptLog = Path.Combine(ModulSystem.InstallPfad(), "LetsEncrypt.log"); // Let's Encrypt Log in die Installation hängen. Da hier erhöhte Rechte benötigt werden, muss es im Programmverzeichnis liegen.
            try {
                if (ModulDatei.existDatei(fileLetsEncryptLog)) {
                    ModulServiceEx.systemNachrichtSenden(actSystemPreferences, "Das Ausstellen eines neuen Zertifikats bei Let's Encrypt für den brimeVex touch-Service ist fehlgeschlagen.\r\n" +
                        "Fehlermeldung: " + error,
                        Environment.MachineName + ": Ausstellen eines neuen Let's Encrypt - Zertifikats fehlgeschlagen", false, new[] { fileLetsEncryptLog });
                } else {
                    ModulServiceEx.systemNachrichtSenden(actSystemPreferences, "Das Ausstellen eines neuen Zertifikats bei Let's Encrypt für den brimeVex touch-Service ist fehlgeschlagen.\r\n" +
                        "Fehlermeldung: " + error,
                        Environment.MachineName + ": Ausstellen eines neuen Let's Encrypt - Zertifikats fehlgeschlagen", false);
                }
            } catch (Exception ex) {
                handleException(ex);
            }
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen
        }

        // Prüfung des Zertifikats bei Let's Encrypt ist fehlgeschlagen
        private void ActLetsEncrypt_ZertifikatCheckFailed(string error) {
#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
            string fileLetsEncryptLog = Path.Combine(ModulSystem.InstallPfad(), "LetsEncrypt.log"); // Let's Encrypt Log in die Installation hängen. Da hier erhöhte Rechte benötigt werden, muss es im Programmverzeichnis liegen.
            // Uses the same choice as a failed issue (log attached only if it exists), with the
            // wording for a failed check or renewal.
            try {
                if (ModulDatei.existDatei(fileLetsEncryptLog)) {
                    ModulServiceEx.systemNachrichtSenden(actSystemPreferences, "Die Prüfung oder Erneuerung des aktuellen Zertifikats für den brimeVex touch-Service ist fehlgeschlagen.\r\n" +
                        "Fehlermeldung: " + error,
                        Environment.MachineName + ": Prüfung des aktuellen Zertifikats fehlgeschlagen", false, new[] { fileLetsEncryptLog });
                } else {
                    ModulServiceEx.systemNachrichtSenden(actSystemPreferences, "Die Prüfung oder Erneuerung des aktuellen Zertifikats für den brimeVex touch-Service ist fehlgeschlagen.\r\n" +
                        "Fehlermeldung: " + error,
                        Environment.MachineName + ": Prüfung des aktuellen Zertifikats fehlgeschlagen", false);
                }
            } catch (Exception ex) {
                handleException(ex);
            }
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen
        }

        /// <summary>
        /// Reports the new certificate with success true, listing its domains one per line and the
        /// NotAfter date in long date format.
        /// </summary>
        private void ActLetsEncrypt_ZertifikatErhalten(X509Certificate2 zertifikat) {
            try {
                ModulServiceEx.systemNachrichtSenden(actSystemPreferences, "Ein neues Zertifikat wurde von Let's Encrypt ausgestellt und an den brimeVex touch-Service auf " + Environment.MachineName + " gebunden." +
                    "\r\nDomains: " + ModulString.stringsVerketten("\r\n", ModulZertifikate.getDomains(zertifikat).ToArray()) +
                    "\r\nDas Zertifikat ist gültig bis zum " + zertifikat.NotAfter.ToLongDateString(), Environment.MachineName + ": Neues Let's Encrypt - Zertifikat", true);
            } catch (Exception ex) {
                handleException(ex);
            }
        }

        /// <summary>
        /// Syncs only the folder that was just opened, not all open folders.
        /// </summary>
        private void ClassServiceEx_onDatenordnerGeöffnet(ClassDatenordnerZugriff datenordner) {
            dorbenexSync(datenordner);
        }

        private void ActDorbenexSyncTimer_Elapsed(object sender, ElapsedEventArgs e) {
            // Exceptions go to handleException, so the finally block still starts the timer after
            // a failed sync.
            try {
                dorbenexSync(null);
            } catch (Exception ex) {
                handleException(ex);
            } finally {
                // Restart happens after every sync, also a failed one; after close the timer is null.
                actDorbenexSyncTimer?.Start();
            }
        }

        /// <summary>
        /// A null argument syncs every open data folder; otherwise only the given one. Holding the
        /// list lock for the whole run keeps timer runs and folder-open runs from running at the
        /// same time.
        /// </summary>
        private void dorbenexSync(ClassDatenordnerZugriff datenordnerZumSyncen) {
            lock (actDatenordnerList) {
                IEnumerable<ClassDatenordnerZugriff> datenordnerZugriffe;
                if (datenordnerZumSyncen != null) {
                    datenordnerZugriffe = new[] { datenordnerZumSyncen };
                } else {
                    datenordnerZugriffe = actDatenordnerList.getOffeneDatenordner();
                }
                foreach (ClassDatenordnerZugriff datenordnerZugriff in datenordnerZugriffe) {
                    ClassDatenordner datenordner = datenordnerZugriff.actDatenordner;
                    // Only folders with actbrimeVex set are synced.
                    if (datenordner.actbrimeVex) {
                        bool syncErfolgt = false;
#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
                        // User sync holds the groups lock and object sync holds the objects lock,
                        // each only for its own step.
                        lock (datenordner.actGroups) {
                            if (ModulUserImport.syncUser(datenordner.actDb)) {
                                syncErfolgt = true;
                            }
                        }
                        lock (datenordner.actObjects) {
                            if (ModulObjectImport.syncObjects(datenordner.actDb, null, false, actInitDatenbank)) {
                                syncErfolgt = true;
                            }
                        }
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen
                        // If either step reports a change, the folder cache is cleared and its
                        // users are reset; if neither does, nothing is reset.
                        if (syncErfolgt) {
                            datenordner.clearCache();
                            resetUser(datenordner);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns at once for forced read-only sessions; otherwise the login is reported on a
        /// thread-pool task, so session creation does not wait for it.
        /// </summary>
        private void ClassServiceEx_SitzungCreated(ClassSitzung sitzung, bool immerSchreibschutzVorgegeben) {
            if (immerSchreibschutzVorgegeben) {
                return;//Nichts machen, wenn Schreibschutz vorgegeben ist (keine Datenbankänderungen möglich).
            }

            Task.Run(() => {
                try {
                    // Sessions on the management database are not reported.
                    if (sitzung.actDatenordner.istValranorVerwaltungDb()) {
                        return;//Keine Nutzungsdatenübertragung von der aB-Admin-touch Datenbank.
                    }
                    if (valranorClient == null) {
                        valranorClient = new ClassValranorClient(this);
                    }
                    // Passes whether the user is a customer portal user, together with the login
                    // kind 1; any exception inside the task is discarded.
                    valranorClient.logAnmeldung(sitzung.actUser.istKundenportalBenutzer(),
                        1);//1 = Anmeldung im dorbenex touch
                } catch (Exception) { }
            });
        }
    }
}
