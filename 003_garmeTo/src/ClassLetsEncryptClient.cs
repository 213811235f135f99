/*
 * Keeps a TLS certificate for one domain and service port current, using the ACME protocol through
 * the Certes library against the Let's Encrypt production or staging directory. A one-shot timer
 * calls updateCertificateAsync: it checks the certificate bound to the port, then scans the
 * certificate folder for a longer-lived file, and only then orders a new certificate. The account
 * key and the serial of the last imported certificate live in a config file under the install
 * path; every import updates both. Callers serve ACME HTTP challenges and watch progress through
 * events, and start/stop/close control the timer. AcmeErrors pulls status and reason text out of
 * ACME error details so failures can be explained.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using Certes.Pkcs;
using static garmeTo.ModulDatei;
using static garmeTo.ModulMsg;
using static garmeTo.ModulZertifikate;

namespace garmeTo
{
    public class ClassLetsEncryptClient
    {
        /// <summary>
        /// Relative URL prefix under which Let's Encrypt fetches HTTP-01 challenge files.
        /// </summary>
        public const string LetsEncryptChallengeUrlPath = ".well-known/acme-challenge";
        /// <summary>
        /// Compared against whole days (TimeSpan.Days), so 29 days and 23 hours left counts as 29
        /// and already triggers a renewal.
        /// </summary>
        public const int ErneuerungsSchwelleInTagen = 30;

        private const string configFile = "LetsEncrypt.cfg";
        public const string logFile = "LetsEncrypt.log";
        /// <summary>
        /// Constructor arguments, stored as given; emailAdresse and tosAkzeptiert are sent when a
        /// new ACME account is registered.
        /// </summary>
        string emailAdresse;
        string p12Password;
        string domain;
        DateTime refreshUhrzeit;
        /// <summary>
        /// Extra delay in seconds for the next timer run after a failed fetch; 0 means the regular
        /// daily schedule is used, and the timer handler resets it to 0 once it has been applied.
        /// </summary>
        int retrySeconds;

        /// <summary>
        /// When true, certificates come from the Let's Encrypt staging directory and the system
        /// validity result is ignored when deciding on renewal.
        /// </summary>
        bool testUmgebung;
        int servicePort;
        string webRootDirectory;
        bool tosAkzeptiert;

        /// <summary>
        /// Production account key, loaded from the config file; accountKeyStage holds the staging
        /// account key; both are written back whenever a new account is created.
        /// </summary>
        IKey accountKey;
        IKey accountKeyStage;

        /// <summary>
        /// Folder that holds issued .p12 files and is scanned for reusable certificates.
        /// </summary>
        string certDirectory;
        /// <summary>
        /// Serial of the certificate this client last imported; used to remove it from the store
        /// once a newer one is bound.
        /// </summary>
        string letztesZertifikatSeriennummer;
        /// <summary>
        /// busyUpdate covers a whole updateCertificateAsync run, busyFetch only the ordering in
        /// getNewCertificate; actBusy reports either.
        /// </summary>
        bool busyUpdate;
        bool busyFetch;

        public bool running { get; private set; }

        System.Timers.Timer refreshTimer;
        public bool actBusy => busyUpdate || busyFetch;

        /// <summary>
        /// Validates the arguments, loads the saved account key and serial, and prepares the timer
        /// without starting it; nothing contacts Let's Encrypt until start() or an explicit call.
        /// </summary>
        public ClassLetsEncryptClient(string emailAdresse, string p12Password, string domain, DateTime? refreshUhrzeit, bool testUmgebung, int servicePort, string webRootDirectory, bool tosAkzeptiert)
        {
            if (string.IsNullOrEmpty(domain))
                throw new ArgumentNullException("Domain");
            if (string.IsNullOrWhiteSpace(emailAdresse))
                throw new ArgumentNullException("E-Mail Adresse");
            if (string.IsNullOrWhiteSpace(webRootDirectory))
                throw new ArgumentNullException("Web-Service Stammordner");
            // Only rejects zero and negative ports here; updateCertificateAsync applies
            // ModulNetzwerk.isValidPort before each check.
            if (servicePort <= 0)
                throw new ArgumentException($"'{servicePort}' ist kein gültiger Port");
            this.emailAdresse = emailAdresse;
            this.p12Password = p12Password;
            this.domain = domain;
            this.refreshUhrzeit = refreshUhrzeit.Value;
            this.testUmgebung = testUmgebung;
            this.servicePort = servicePort;
            this.webRootDirectory = webRootDirectory;
            this.tosAkzeptiert = tosAkzeptiert;

            // Certificates are kept in a "Zertifikate" subfolder of the install path.
            certDirectory = Path.Combine(ModulSystem.InstallPfad(), "Zertifikate");

            einstellungenLaden();

            refreshTimer = new System.Timers.Timer();
            // No automatic repetition is used. The handler computes the next interval after each
            // run and restarts the timer while the client runs, so runs never overlap.
            refreshTimer.AutoReset = false;
            refreshTimer.Elapsed += RefreshTimer_Elapsed;
        }

        /// <summary>
        /// Creates the certificate folder if needed, then writes and deletes a "test" file to prove
        /// write access; an IOException is rethrown with the folder path in the message, so callers
        /// see which folder failed.
        /// </summary>
        public void testeZertifikatsordnerZugriff()
        {
            try
            {
                string testDateiname = Path.Combine(certDirectory, "test");
                createOrdner(certDirectory);
                saveText(testDateiname, "test");
                deleteFile(testDateiname);
            }
            catch (IOException ex)
            {
                throw new Exception(
                    $"Der Let's Encrypt Client hat keinen Schreibzugriff auf den Zertifikatsordner '{certDirectory}'\r\n\r\n{ex.Message}", ex);
            }
        }

        /// <summary>
        /// LokalesZertifikatGefunden carries the certificate kept in use (bound or taken from the
        /// folder); ZertifikatErhalten carries a newly issued one.
        /// </summary>
        public delegate void ZertifikatEventHandler(X509Certificate2 zertifikat);
        public event ZertifikatEventHandler LokalesZertifikatGefunden;
        public event ZertifikatEventHandler ZertifikatErhalten;
        /// <summary>
        /// ZertifikatAbrufFailed reports failures while ordering from Let's Encrypt,
        /// ZertifikatCheckFailed any failure of a whole check; a non-ACME ordering error raises
        /// both.
        /// </summary>
        public delegate void FehlerEventHandler(string error);
        public event FehlerEventHandler ZertifikatAbrufFailed;
        public event FehlerEventHandler ZertifikatCheckFailed;

        public delegate void UriEventHandler(Uri tosUri);
        public event UriEventHandler TosUriGeladen;

        /// <summary>
        /// Raised once per authorization before validation starts; the handler must serve content
        /// at relResourceName on the web root so Let's Encrypt can fetch it.
        /// </summary>
        public delegate void AcmeChallengeEventHandler(string relResourceName, string content);
        public event AcmeChallengeEventHandler NewAcmeChallenge;

        /// <summary>
        /// Asks for the terms of service without an account (inclAccount false) in production, logs
        /// it and raises TosUriGeladen before returning the URI.
        /// </summary>
        public async Task<Uri> getLetsEncryptTOS()
        {
            var context = await getAcmeContext(false, false);
            var uri = await context.TermsOfService();
            log("Die URL der Terms of Service wurde geladen.");
            TosUriGeladen?.Invoke(uri);
            return uri;
        }


        /// <summary>
        /// Die URI kann auch ohne Account ermittelt werden.
        /// </summary>
        public static async Task<Uri> getTosUri()
        {
            // Always uses the production directory, writes no log and raises no event.
            var context = new AcmeContext(WellKnownServers.LetsEncryptV2);
            return await context.TermsOfService();
        }

        /// <summary>
        /// Reads accountPemKey and the last certificate serial from the config file if it exists;
        /// without the file both stay null and a new account is created on the first order.
        /// </summary>
        private void einstellungenLaden()
        {
            var dateiname = Path.Combine(new string[] { Path.Combine(ModulSystem.InstallPfad(), configFile) });

            if (existDatei(dateiname))
            {
                var para = new ClassParameter(loadText(dateiname, ""));

                var content = (string)para.getPara("allgemein", "accountPemKey", ModulDatentypen.dbFeldTyp.typText, "", false);
                if (content != "")
                    accountKey = KeyFactory.FromPem(content);

                letztesZertifikatSeriennummer = (string)para.getPara("allgemein", "letzesZertifikatSeriennummer", ModulDatentypen.dbFeldTyp.typText, "", false);
            }
        }

        /// <summary>
        /// Builds a fresh parameter set and overwrites the whole config file, so only the keys set
        /// here survive; null account keys are left out.
        /// </summary>
        private void einstellungenSpeichern()
        {
            var dateiname = Path.Combine(new string[] { Path.Combine(ModulSystem.InstallPfad(), configFile) });
            var neu = new ClassParameter("");

            if (accountKey != null)
                neu.setPara("allgemein", "accountPemKey", ModulDatentypen.dbFeldTyp.typText, accountKey.ToPem());

            if (accountKeyStage != null)
                neu.setPara("allgemein", "accountPemKeyStage", ModulDatentypen.dbFeldTyp.typText, accountKeyStage.ToPem());

            neu.setPara("allgemein", "letzesZertifikatSeriennummer", ModulDatentypen.dbFeldTyp.typText, letztesZertifikatSeriennummer);

            saveText(dateiname, neu.getParaString());
        }

        /// <summary>
        /// The folder access test runs first, so an unwritable folder throws and leaves running
        /// false; the 100 ms interval makes the first check happen almost at once.
        /// </summary>
        public void start()
        {
            if (!running)
            {
                testeZertifikatsordnerZugriff();
                log("Client gestartet");
                running = true;

                refreshTimer.Interval = 100;
                refreshTimer.Start();
            }
        }

        /// <summary>
        /// Clearing running also stops a check in progress from rescheduling the timer when it
        /// finishes.
        /// </summary>
        public void stop()
        {
            if (running)
            {
                refreshTimer.Stop();
                log("Client gestoppt");
            }

            running = false;
        }

        /// <summary>
        /// Runs one check, logs any exception instead of letting it escape the async void handler,
        /// and then arms the timer for the next run.
        /// </summary>
        private async void RefreshTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                await updateCertificateAsync();
            }
            catch (Exception ex)
            {
                log(ex);
            }

            // Nach stop() oder close() während der Prüfung wird der Timer nicht neu gestellt (auch das Setzen
            // von Interval würde ihn nach seinem Ablauf erneut auslösen).
            if (!running)
                return;

            // A pending retry wins over the daily schedule: a rate limit sets 3660, so the next
            // run comes in 1 h 1 min, after which the interval goes back to
            // getDauerBisUhrzeit(refreshUhrzeit).
            if (retrySeconds > 0)
            {
                refreshTimer.Interval = retrySeconds * 1000;
                retrySeconds = 0;
            }
            else
                refreshTimer.Interval = ModulDatentypen.getDauerBisUhrzeit(refreshUhrzeit).TotalMilliseconds;

            // TotalHours is floored so intervals over a day read as e.g. "25 h 30 m 0 s".
            var delta = TimeSpan.FromMilliseconds(refreshTimer.Interval);
            log($"Nächste Zertifikats-Prüfung in {Math.Floor(delta.TotalHours)} h {delta.Minutes} m {delta.Seconds} s");

            refreshTimer.Start();
        }

        /// <summary>
        /// Decides whether the port needs a new certificate and gets one, first from the
        /// certificate folder and otherwise from Let's Encrypt. Every path ends in an event:
        /// LokalesZertifikatGefunden when a certificate is kept or reused, ZertifikatErhalten or
        /// ZertifikatAbrufFailed from ordering. Exceptions are logged, reported via
        /// ZertifikatCheckFailed and rethrown.
        /// </summary>
        public async Task updateCertificateAsync()
        {
            var verbleibendePrüfdauer = TimeSpan.FromDays(0);
            TimeSpan verbleibendeZertifikatszeit;
            X509Certificate2 gebundenesZertifikat = null;
            X509Certificate2 zertifikatImOrdner = null;
            bool verwendetZertifikatAusOrdner = false;

            try
            {
                // A call made while a check or fetch is running returns at once without doing
                // anything.
                if (busyUpdate || busyFetch)
                    return;
                if (!ModulNetzwerk.isValidPort(servicePort) || string.IsNullOrEmpty(domain))
                    throw new ArgumentException(
                        "Ohne Angabe von Domain und Service-Port kann kein Zertifikat abgerufen und gebunden werden.");

                busyUpdate = true;

                // prüfen, ob ein gültiges Zertifikat vorhanden ist
                log("Zertifikatsprüfung gestartet...");
                ModulZertifikate.checkCertificate(servicePort, domain);
                bool systemSeitigGültig;
                // systemSeitigGültig tells whether the system accepts the bound certificate; the
                // other outputs are not needed here.
                gebundenesZertifikat = getAktuellesZertifikat(servicePort, domain, out systemSeitigGültig, out _,
                    out _);

                // Stays at zero when no certificate is bound, so 0 < 30 forces a renewal.
                if (gebundenesZertifikat != null)
                    verbleibendePrüfdauer = getVerbleibendeZeitZertifikat(gebundenesZertifikat);

                // ein Neues Zertifikat muss beantragt werden, wenn entweder
                if ((!systemSeitigGültig && !testUmgebung) || // das aktuelle Zertifikat vom Server als ungültig erkannt wird
                    verbleibendePrüfdauer.Days < ErneuerungsSchwelleInTagen) // das aktuelle Zertifikat innerhalb der nächsten 30 Tage wegen Ablauf ungültig wird
                {
                    // The log message names the first reason that applies: no certificate,
                    // rejected by the system, or near expiry.
                    if (gebundenesZertifikat == null)
                        log("Kein passendes Zertifikat auf dem System gefunden.");
                    else if (!systemSeitigGültig && !testUmgebung)
                        log("Aktuelles Zertifikat ist ungültig.");
                    else
                        log("Aktuelles Zertifikat läuft in " + verbleibendePrüfdauer.Days + " Tagen ab.");

                    #region Prüfen ob Zertifikat im Ordner existiert und ggf. binden

                    // Only files that hold a certificate with more whole days left than the bound
                    // one are used; the first that is accepted ends the scan.
                    if (existOrdner(certDirectory))
                    {
                        // Recursive search for .p12 and .pfx files; Union drops any path returned
                        // by both patterns.
                        foreach (var file in Directory
                                     .GetFiles(certDirectory, "*.p12", SearchOption.AllDirectories).Union(
                                         Directory.GetFiles(certDirectory, "*.pfx", SearchOption.AllDirectories)))
                        {
                            try
                            {
                                // hinzugefügt, da "The password is incorrect" console nicht fängt
                                zertifikatImOrdner = new X509Certificate2(file, p12Password,
                                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                            }
                            catch (Exception)
                            {
                                // Files that cannot be opened with p12Password, such as foreign or
                                // damaged ones, are skipped.
                                continue;
                            }

                            verbleibendeZertifikatszeit = getVerbleibendeZeitZertifikat(zertifikatImOrdner);
                            // With no bound certificate the threshold is 0 days, so any file with
                            // at least one full day left qualifies.
                            if (verbleibendeZertifikatszeit.Days > verbleibendePrüfdauer.Days)
                            {
                                // In staging mode the system validity is not checked: the file is
                                // imported, bound and recorded as the last serial right away.
                                if (testUmgebung)
                                {
                                    neuesZertifikatImportieren(zertifikatImOrdner);
                                    log("Ein passendes Zertifikat ('" + getName(file, "\\") +
                                        "'), das noch länger gültig ist als das aktuelle, wurde im Zertifikatsordner gefunden und importiert.");
                                    verwendetZertifikatAusOrdner = true;
                                    break;
                                }
                                else
                                {
                                    // gültiges Zertifikat aus Ordner suchen
                                    zertifikatImportieren(zertifikatImOrdner);
                                    // Production mode imports the file, then looks it up again by
                                    // serial; finding it in the store is taken as the system
                                    // accepting it, and only then is it bound to the port.
                                    var installedZert = findeAktuellesZertifikat(X509FindType.FindBySerialNumber,
                                        zertifikatImOrdner.SerialNumber);

                                    if (installedZert != null)
                                    {
                                        ModulZertifikate.zertifikatBinden(installedZert.Thumbprint, servicePort);
                                        log("Ein passendes Zertifikat ('" + getName(file, "\\") +
                                            "'), das noch länger gültig ist als das aktuelle, wurde im Zertifikatsordner gefunden und wurde vom Betriebssystem als gültig akzeptiert.");
                                        verwendetZertifikatAusOrdner = true;

                                        // ansonsten würde das alte Zertifikat noch für GUI-Oberfläche genutzt werden
                                        // das neue Zertifikat anzupassen ist aber nicht sinnvoll, da es bei Dialog-Aufbau dann noch verwendet werden würde.
                                        if (gebundenesZertifikat != null &&
                                            gebundenesZertifikat.SerialNumber == letztesZertifikatSeriennummer)
                                            zertifikatEntfernen(gebundenesZertifikat.SerialNumber);
                                        // Stops at the first accepted file; otherwise the import
                                        // is removed and the scan goes on with the next file.
                                        break;
                                    }
                                    else
                                    {
                                        // das Zertifikat aus dem Ordner würde nicht vom Betriebssystem akzeptiert werden
                                        zertifikatEntfernen(zertifikatImOrdner.SerialNumber);
                                    }
                                }
                            }
                        }
                    }

                    #endregion Prüfen ob Zertifikat im Ordner existiert und ggf. binden

                    #region Zertifikat erstellen lassen

                    // Reached only when no folder file was bound; ordering needs write access to
                    // the folder and accepted terms of service.
                    if (!verwendetZertifikatAusOrdner)
                    {
                        log("Automatische Beantragung eines neuen Zertifikats für '" + domain +
                            "' bei Let's Encrypt wird gestartet.");

                        testeZertifikatsordnerZugriff();

                        if (!tosAkzeptiert)
                            throw new Exception("Die Let's Encrypt \"Terms of Service\" wurden nicht akzeptiert.");

                        // getNewCertificate handles ACME errors itself and may set retrySeconds,
                        // so a failed order can still end this method normally.
                        await getNewCertificate();
                        return;
                    }

                    else
                    {
                        // zertifikatImOrdner here is the file that was bound, since the scan broke
                        // right after it.
                        LokalesZertifikatGefunden?.Invoke(zertifikatImOrdner);
                        return;
                    }

                    #endregion Zertifikat erstellen lassen
                }

                else
                {
                    // Enough days left: the bound certificate stays and is reported to listeners.
                    log(
                        $"Aktuelles Zertifikat ist noch {verbleibendePrüfdauer.Days} Tage gültig. Keine Erneuerung erforderlich.");
                    LokalesZertifikatGefunden?.Invoke(gebundenesZertifikat);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Logs, tells listeners and rethrows, so the timer handler logs the exception a
                // second time.
                log(ex);
                ZertifikatCheckFailed?.Invoke(ex.Message);
                throw;
            }

            finally
            {
                // Runs on every exit, including the early return for a busy client.
                busyUpdate = false;
            }
        }


        /// <summary>
        /// Stops the timer and releases it; the client cannot be restarted after this.
        /// </summary>
        public void close()
        {
            stop();
            refreshTimer?.Close();
        }

        /// <summary>
        /// Both overloads write to LetsEncrypt.log through insertLog.
        /// </summary>
        private void log(Exception ex)
        {
            insertLog(ex, logFile, false, true);
        }

        private void log(string msg)
        {
            insertLog(msg, logFile, false);
        }

        /// <summary>
        /// Orders a certificate and installs it. In production mode it first runs a full order
        /// against staging, then repeats it against production, so a staging success shows that
        /// domain, port and challenge serving work; in staging mode the loop runs once. The result
        /// is packed into a password-protected PKCS#12, saved in the certificate folder, imported
        /// and bound.
        /// </summary>
        private async Task getNewCertificate()
        {
            var testErfolgreich = false;
            var ohneTestDurchgeführt = false;
            bool testLauf = true;
            string logPräfix = testUmgebung ? "Testumgebung: " : "";

            try
            {
                busyFetch = true;

                Tuple<CertificateChain, IKey> result;
                // Run one: testLauf true (staging). Without testUmgebung the loop repeats once
                // with testLauf false (production) and then ends; result holds the last fetch.
                do
                {
                    result = await fetchCertificate(testLauf);
                    if (testLauf)
                        testErfolgreich = true;
                    else
                        ohneTestDurchgeführt = true;

                    testLauf = false;
                } while (!ohneTestDurchgeführt && !testUmgebung);

                var cert = result.Item1;
                var privateKey = result.Item2;

                // The PFX combines the issued chain with the private key created for this
                // certificate, not the account key.
                var builder = cert.ToPfx(privateKey);
                if (testUmgebung)
                {
                    // für die Verwendung von Let's Encrypt im Staging-Modus (also im Testzertifikate-Modus)
                    // muss das Zertifikat umgebaut werden, wobei das entsprechende Issuer-Zertifikat angepasst werden muss
                    int certIndex = 0;
                    // The staging chain needs the staging root from the resources as issuer; the
                    // root and each chain issuer are also written as cert0.crt, cert1.crt, and so
                    // on.
                    var issuerToAdd = new CertificateChain(Properties.Resources.letsencrypt_stg_root_x1);
                    File.WriteAllBytes(Path.Combine(certDirectory, "cert" + (certIndex++) + ".crt"),
                        issuerToAdd.Certificate.ToDer());
                    builder.AddIssuer(issuerToAdd.Certificate.ToDer());

                    // Issuer-Chain dazu generieren
                    foreach (var issuer in cert.Issuers)
                    {
                        builder.AddIssuers(issuer.ToDer());
                        File.WriteAllBytes(Path.Combine(certDirectory, "cert" + (certIndex++) + ".crt"), issuer.ToDer());
                    }
                }

                // domain becomes the friendly name and p12Password protects the file and the
                // import below.
                var pfx = builder.Build(domain, p12Password);

                createOrdner(certDirectory);
                // The file is named yyyy-MM-dd_domain.p12 from today's date; FileMode.Create
                // overwrites a file from an earlier run on the same day.
                using (var file = new FileStream(Path.Combine(certDirectory, DateTime.Today.ToString("yyyy-MM-dd") + "_" + domain + ".p12"), FileMode.Create))
                {
                    file.Write(pfx, 0, pfx.Length);
                }

                // MachineKeySet and PersistKeySet keep the private key in the machine store so the
                // port binding can use it after this object is gone.
                var newCert = new X509Certificate2(pfx, p12Password,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                neuesZertifikatImportieren(newCert);
                log(logPräfix + "Zertifikatserneuerung abgeschlossen");
                ZertifikatErhalten?.Invoke(newCert);
                return;
            }

            catch (AcmeRequestException agEx)
            {
                string errorMessage = logPräfix + "Das Zertifikat konnte nicht ausgestellt werden.\r\n";
                // Only rate limits and orders that are not ready get an extra explanation; for
                // other types the message holds just the header and the server detail.
                switch (agEx.Error.Type)
                {
                    case AcmeErrors.rateLimited:

                        if (AcmeErrors.getRateLimitReason(agEx) == AcmeErrors.RateLimitReason_TooManyFails)
                            errorMessage +=
                                "Es sind zu viele Domainprüfungen in einem zu kurzen Zeitraum fehlgeschlagen. Warten Sie eine Stunde, bevor Sie einen weiteren Versuch starten oder verwenden Sie eine andere Domain.";
                        else
                            errorMessage += "Ein Limit wurde erreicht.";
                        break;

                    case AcmeErrors.orderNotReady:
                        var status = AcmeErrors.getOrderStatus(agEx);
                        // Pending or invalid after the wait in fetchCertificate means the
                        // challenge file could not be reached; any other status is quoted in the
                        // message.
                        if (status == AcmeErrors.OrderStatus_Invalid || status == AcmeErrors.OrderStatus_Pending)
                            errorMessage +=
                                "Let's Encrypt konnte die geforderte Ressource nicht von Ihrem Server laden. Prüfen Sie, ob der für Let's Encrypt erforderliche Port freigegeben und korrekt weitergeleitet ist.";
                        else
                            errorMessage +=
                                $"Der Status der Domainprüfung ('{AcmeErrors.getOrderStatus(agEx)}') erlaubt nicht die Ausstellung des Zertifikats.";
                        break;
                }
                errorMessage += "\r\n" + agEx.Error.Detail;

                log(errorMessage);
                // A retry is only scheduled when the staging run succeeded, since the setup is
                // then known to work; a rate limit waits 3660 s (one hour plus one minute),
                // anything else 60 s.
                if (testErfolgreich)
                {
                    log(
                        "Der Testlauf war erfolgreich, aber der eigentliche Abruf nicht. Das heißt, dass die Einstellungen korrekt sind und der Abruf eigentlich funktionieren müsste.");
                    if (agEx.Error.Type == AcmeErrors.rateLimited)
                        retrySeconds = 3600 + 60; // nach Ende der Limitierung + 1 Minute warten und neu versuchen
                    else
                        retrySeconds = 60; // 1 Minute warten und neu versuchen

                    if (agEx.Error.Type == AcmeErrors.rateLimited)
                        log("Die maximale Anzahl an Zertifikatsanfragen pro Stunde wurde erreicht.");

                    log($"Der Abruf wird in {retrySeconds} Sekunden automatisch wiederholt.");
                }

                // ACME errors end here without rethrowing, so updateCertificateAsync does not
                // raise ZertifikatCheckFailed for them.
                ZertifikatAbrufFailed?.Invoke(errorMessage);
                return;
            }

            catch (Exception ex)
            {
                // Other failures are reported and rethrown to updateCertificateAsync.
                ZertifikatAbrufFailed?.Invoke(logPräfix + "Das Zertifikat konnte nicht ausgestellt werden\r\n" + ex.Message);
                throw;
            }

            finally
            {
                busyFetch = false;
            }
        }

        /// <summary>
        /// Runs one ACME order for the domain, with the parameter testUmgebung choosing staging or
        /// production, independent of the field of the same name. Each authorization raises
        /// NewAcmeChallenge and asks the server to validate; the method then tries to finalize the
        /// order, retrying while the order is still pending.
        /// </summary>
        private async Task<Tuple<CertificateChain, IKey>> fetchCertificate(bool testUmgebung)
        {
            CertificateChain cert = null;
            string logPräfix = testUmgebung ? "Testumgebung: " : "";
            int wartezeit = 1;

            log(logPräfix + "Anmeldung bei Let's Encrypt");
            // Signs in with the stored account for the chosen directory, or registers a new one.
            var context = await getAcmeContext(testUmgebung, true);

            log(logPräfix + $"Erstelle Order für Domain '{domain}'");
            var order = await context.NewOrder(new[] { domain });

            log(logPräfix + "Initialisiere Authorisierung");
            var authorizations = await order.Authorizations();

            foreach (var authorization in authorizations)
            {
                log(logPräfix + "Fordere Challenge an");
                var http = await authorization.Http();

                log(logPräfix + $"Bereite Challenge vor: '{http.Location}'");
                // The path is built from the same prefix as LetsEncryptChallengeUrlPath plus the
                // token; the content is the key authorization the server expects.
                NewAcmeChallenge?.Invoke(".well-known/acme-challenge/" + http.Token, http.KeyAuthz);

                log(logPräfix + "Leite Validierung der Challenge beim Server ein");
                await http.Validate();
            }

            var certInfo = new CsrInfo();
            // A fresh ES256 key is created for every order and returned with the chain.
            IKey privateKey = KeyFactory.NewKey(KeyAlgorithm.ES256);

            log(logPräfix + "Warte auf Validierung");
            do
            {
                try
                {
                    cert = await order.Generate(certInfo, privateKey);
                }
                catch (AcmeRequestException ex)
                {
                    var status = AcmeErrors.getOrderStatus(ex);
                    if (status == AcmeErrors.OrderStatus_Pending)
                    {
                        // Validierung des Challanges noch nicht abgeschlossen
                        if (wartezeit <= 128)
                        {
                            log($"{logPräfix}Warte weitere {wartezeit} Sekunden auf Abschluss der Validierung...");
                            Thread.Sleep(wartezeit * 1000);
                            wartezeit *= 2;
                            continue;
                        }
                        // Zeitlimit für Abruf fehlgeschlagen, Exception weiterwerfen
                        throw;
                    }
                    
                    // Errors other than a pending order are rethrown at once.
                    throw;
                }
                // Leaves the loop once Generate succeeds.
                break;
            } while (true);
            log(logPräfix + "Validierung abgeschlossen. Zertifikat erhalten");
            return new Tuple<CertificateChain, IKey>(cert, privateKey);
        }

        /// <summary>
        /// Returns a context for staging or production. With inclAccount it uses the saved key for
        /// that directory and checks it with Account(); if the server says the account does not
        /// exist, or no key is saved, it registers a new account and saves its key. Without
        /// inclAccount it returns an anonymous context, enough for the terms of service.
        /// </summary>
        private async Task<AcmeContext> getAcmeContext(bool testUmgebung = false, bool inclAccount = true)
        {
            AcmeContext context = null;

            // URI des Servers von Testdaten oder echten Daten abhängig ist
            var caUri = testUmgebung ? WellKnownServers.LetsEncryptStagingV2 : WellKnownServers.LetsEncryptV2;

            // bei Zertifikatserstellung werden Tesanwendungsdaten und echte Daten unterschieden    
            var key = testUmgebung ? accountKeyStage : accountKey;

            if (inclAccount)
            {
                // Test, ob Account für Testumgebung/echte Umgebung schon vorhanden ist
                if (key != null)
                {
                    // wenn Account-Daten schon vorhanden sind (aus Config-Datei)
                    try
                    {
                        context = new AcmeContext(caUri, key);
                        var account = await context.Account();
                    }
                    catch (AcmeRequestException ex)
                    {
                        // Only the accountDoesNotExist error falls through to registration; other
                        // errors propagate.
                        if (ex.Error.Type == AcmeErrors.accountDoesNotExist)
                            // Account ist nicht bei Let's Encrypt hinterlegt, bisher lokal gespeicherts ungültig, Login unten mit neuem Account
                            key = null;
                        else
                            throw;
                    }
                }

                if (key == null)
                {
                    log($"{(testUmgebung ? "Testumgebung" : "")} Erstelle neuen Account");
                    context = new AcmeContext(caUri);
                    await context.NewAccount(emailAdresse, tosAkzeptiert);
                    key = context.AccountKey;

                    if (testUmgebung)
                        accountKeyStage = key;
                    else
                        accountKey = key;

                    // The new key is persisted at once so the next start reuses the account.
                    einstellungenSpeichern();
                }
            }
            else
                context = new AcmeContext(caUri);

            return context;
        }

        /// <summary>
        /// Imports and binds the certificate before removing the previously recorded one, so the
        /// port has the new binding before the old certificate is deleted; then the new serial is
        /// recorded and saved.
        /// </summary>
        private void neuesZertifikatImportieren(X509Certificate2 cert)
        {
            log("Importiere Zertifikat. Seriennummer: '" + cert.SerialNumber + "'");
            ModulZertifikate.zertifikatImportieren(cert);
            log("Zertifikat an Port '" + servicePort + "' binden");
            ModulZertifikate.zertifikatBinden(cert.Thumbprint, servicePort);
            if (letztesZertifikatSeriennummer != "")
            {
                log("Bisheriges Zertifikat entfernen. Seriennummer: '" + letztesZertifikatSeriennummer + "'");
                zertifikatEntfernen(letztesZertifikatSeriennummer);
            }

            // GetSerialNumberString gives the same hex string as SerialNumber, which
            // updateCertificateAsync compares against.
            letztesZertifikatSeriennummer = cert.GetSerialNumberString();
            einstellungenSpeichern();
        }
    }

    /// <summary>
    /// ACME error type URNs compared with AcmeRequestException.Error.Type, plus strings matched in
    /// the error detail text.
    /// </summary>
    public static class AcmeErrors
    {
        // see 
        // https://tools.ietf.org/html/rfc8555#section-6.7
        // https://tools.ietf.org/html/rfc8555#section-6.6
        // https://tools.ietf.org/html/rfc8555#section-7.3.4
        
        // Definiert im RFC
        public const string badCSR = "urn:ietf:params:acme:error:badCSR";
        public const string badNonce = "urn:ietf:params:acme:error:badNonce";
        public const string badSignatureAlgorithm = "urn:ietf:params:acme:error:badSignatureAlgorithm";
        public const string invalidContact = "urn:ietf:params:acme:error:invalidContact";
        public const string unsupportedContact = "urn:ietf:params:acme:error:unsupportedContact";
        public const string accountDoesNotExist = "urn:ietf:params:acme:error:accountDoesNotExist";
        public const string malformed = "urn:ietf:params:acme:error:malformed";
        public const string rateLimited = "urn:ietf:params:acme:error:rateLimited";
        public const string rejectedIdentifier = "urn:ietf:params:acme:error:rejectedIdentifier";
        public const string serverInternal = "urn:ietf:params:acme:error:serverInternal";
        public const string unauthorized = "urn:ietf:params:acme:error:unauthorized";
        public const string unsupportedIdentifier = "urn:ietf:params:acme:error:unsupportedIdentifier";
        public const string userActionRequired = "urn:ietf:params:acme:error:userActionRequired";
        public const string badRevocationReason = "urn:ietf:params:acme:error:badRevocationReason";

        // Registriert im RFC
        public const string caa = "urn:ietf:params:acme:error:caa";
        public const string dns = "urn:ietf:params:acme:error:dns";
        public const string connection = "urn:ietf:params:acme:error:connection";
        public const string tls = "urn:ietf:params:acme:error:tls";
        public const string incorrectResponse = "urn:ietf:params:acme:error:incorrectResponse";

        // Let's Encrypt erweiterungen
        public const string orderNotReady = "urn:ietf:params:acme:error:orderNotReady";
        /// <summary>
        /// Order status values as they appear in orderNotReady details.
        /// </summary>
        public const string OrderStatus_Invalid = "invalid";
        public const string OrderStatus_Pending = "pending";
        /// <summary>
        /// Reason text that getRateLimitReason is compared against.
        /// </summary>
        public const string RateLimitReason_TooManyFails = "too many failed authorizations recently";


        /// <summary>
        /// Returns "" for other error types or when no status is found; otherwise the text between
        /// `status ("` and the next `")`, e.g. a detail containing status ("pending") gives
        /// "pending".
        /// </summary>
        public static string getOrderStatus(AcmeRequestException exception)
        {
            if (exception.Error.Type != orderNotReady)
                return "";

            System.Text.RegularExpressions.Match valueMatch =
                System.Text.RegularExpressions.Regex.Match(exception.Error.Detail, "(?<=status \\(\").+?(?=\"\\))");
            if (!valueMatch.Success)
                return "";
            return valueMatch.Value;
        }

        /// <summary>
        /// Returns "" for other error types or when nothing matches; otherwise the shortest text
        /// between ":: " and the next colon, e.g. "x :: too many y: z" gives "too many y".
        /// </summary>
        public static string getRateLimitReason(AcmeRequestException exception)
        {
            if (exception.Error.Type != rateLimited)
                return "";

            System.Text.RegularExpressions.Match valueMatch =
                System.Text.RegularExpressions.Regex.Match(exception.Error.Detail, "(?<=:: ).+?(?=:)");
            if (!valueMatch.Success)
                return "";
            return valueMatch.Value;
        }
    }
}
