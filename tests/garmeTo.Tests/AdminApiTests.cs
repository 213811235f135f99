using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmeTo.Tests
{
    // Administrations-API am laufenden Service: Sitzungen, Einstellungen, Einstellungstests, Wartung, Hintergrundaufgaben
    [Collection("Service")]
    public class AdminApiTests
    {
        private const BindingFlags Privat = BindingFlags.Instance | BindingFlags.NonPublic;
        private readonly ServiceFixture s;

        public AdminApiTests(ServiceFixture fixture)
        {
            s = fixture;
        }

        private HttpResponseMessage admin(string pfad) => s.get("administration/" + pfad);

        private HttpResponseMessage post(string operation, string sitzung, JObject settings) => s.client.PostAsync("administration/" + operation,
            new StringContent(new JObject { ["IDSitzung"] = sitzung, ["settings"] = settings.ToString() }.ToString(), Encoding.UTF8, "application/json")).Result;

        // wartet, bis reinitAsync/restartAsync (nach 500 ms) durch ist und die Administration wieder antwortet
        private void warteAufService(Func<bool> fertig = null)
        {
            Thread.Sleep(700);
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                try
                {
                    if (s.service.actSystemPreferences?.getCurrentNeustartLevel() == ServiceNeustartLevel.KeinNeustart &&
                        admin("isLoginPossible").StatusCode == HttpStatusCode.OK && (fertig == null || fertig())) return;
                }
                catch (Exception) { }
            }
            throw new TimeoutException("Service antwortet nicht");
        }

        private object kanal(string feld) => typeof(ClassService).GetField(feld, Privat).GetValue(s.service);

        private static string logDatei(string name) => Path.Combine(ModulSystem.InstallPfad(), name);

        private static string neuerLogText(string name, long ab) => Encoding.UTF8.GetString(File.ReadAllBytes(logDatei(name)).Skip((int)ab).ToArray());

        [Fact]
        public void closeSitzung_schliesstBenutzersitzungAberNichtAdministratorsitzung()
        {
            string benutzer = s.benutzerSitzung(), sitzung = s.adminSitzung();
            Assert.Equal(HttpStatusCode.OK, admin($"closeSitzung?IDSitzung={sitzung}&IDSitzungClosed={s.service.actSitzungen[benutzer].actExterneID}").StatusCode);
            Assert.Equal(HttpStatusCode.Gone, s.get("getSitzungsRecord?IDSitzung=" + benutzer).StatusCode);

            Assert.Contains("Sitzung 'unbekannt' nicht gefunden", ServiceFixture.fehler(admin($"closeSitzung?IDSitzung={sitzung}&IDSitzungClosed=unbekannt")));
            Assert.Contains("Melden Sie sich ab", ServiceFixture.fehler(admin($"closeSitzung?IDSitzung={sitzung}&IDSitzungClosed={ClassApiAdmin.externalIDAdminSitzung}")));
        }

        [Fact]
        public void setServiceSettings_speichertUndStartetNachNeustartstufeNeu()
        {
            s.service.reinit();   // offene Änderungen anderer Tests übernehmen (createDatabase merkt TouchKanäleNeustart vor)
            string sitzung = s.adminSitzung();
            var prefs = s.service.actSystemPreferences;
            var alt = new JObject { ["email_absender"] = (string)prefs.getPreference("email_absender"), ["autoupdate_wochentag"] = (int)prefs.getPreference("autoupdate_wochentag") };
            try
            {
                // KeinNeustart und AutoUpdaterNeustart: 200, reinit startet nur den Updater neu
                long logLaenge = new FileInfo(logDatei("velveMex.log")).Length;
                var antwort = post("setServiceSettings", sitzung, new JObject { ["email_absender"] = "neu@service.example", ["autoupdate_wochentag"] = ((int)alt["autoupdate_wochentag"] + 1) % 7 });
                Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
                Assert.Equal(ServiceNeustartLevel.AutoUpdaterNeustart, prefs.getCurrentNeustartLevel());
                Assert.Equal("neu@service.example", prefs.getPreference("email_absender"));
                warteAufService();
                Assert.Contains("Updater gestoppt", neuerLogText("velveMex.log", logLaenge));

                // AdminKanäleNeustart: 202, reinit öffnet nur die Administrationskanäle neu (nun auch über HTTPS), die Sitzung bleibt
                object web = kanal("actChannelWebLocalNet"), adminLokal = kanal("actChannelAdminLocalNet");
                Assert.Null(kanal("actChannelAdmin"));
                antwort = post("setServiceSettings", sitzung, new JObject { ["admin_zugangextern"] = true });
                Assert.Equal(HttpStatusCode.Accepted, antwort.StatusCode);
                Assert.StartsWith("Die Einstellungen werden ", antwort.ReasonPhrase);
                warteAufService();
                Assert.NotNull(kanal("actChannelAdmin"));
                Assert.NotSame(adminLokal, kanal("actChannelAdminLocalNet"));
                Assert.Same(web, kanal("actChannelWebLocalNet"));
                Assert.Equal(HttpStatusCode.OK, admin("getSitzungen?IDSitzung=" + sitzung).StatusCode);
            }
            finally
            {
                alt["admin_zugangextern"] = false;
                post("setServiceSettings", sitzung, alt);
                warteAufService();
            }
        }

        [Fact]
        public void testSettingDatabase_meldetHauptbestand()
        {
            s.datenordner();
            string sitzung = s.adminSitzung(), ordner = ModulSystem.InstallPfad() + @"\Datenordner\" + ServiceFixture.Datenordner;
            Assert.True((bool)JObject.Parse(ServiceFixture.text(admin($"testSettingDatabase?IDSitzung={sitzung}&datenordner={Uri.EscapeDataString(ordner)}")))["hauptbestand"]);
            Assert.Contains("existiert nicht", ServiceFixture.fehler(admin($"testSettingDatabase?IDSitzung={sitzung}&datenordner={Uri.EscapeDataString(ordner + "fehlt")}")));
        }

        [Fact]
        public void testSettingSmtp_sendetTestmailMitDenUebergebenenEinstellungen()
        {
            string sitzung = s.adminSitzung();
            using (var smtp = new SmtpEmpfaenger())
            {
                var einstellungen = new JObject { ["email_smtpserver"] = "127.0.0.1", ["email_smtpport"] = smtp.port, ["email_smtpssl"] = false,
                    ["email_absender"] = "test@service.example", ["smtp_testEmpfaenger"] = "admin@kunde.example" };
                Assert.Equal(HttpStatusCode.OK, post("testSettingSmtp", sitzung, einstellungen).StatusCode);
                string mail = smtp.warteAufMail();
                Assert.Contains("To: admin@kunde.example", mail);
                Assert.Contains("Funktionstest der SMTP-Einstellungen", mail);

                einstellungen["smtp_testEmpfaenger"] = "kein-empfaenger";
                Assert.Contains("Ungültige E-Mail Adresse", ServiceFixture.fehler(post("testSettingSmtp", sitzung, einstellungen)));

                // mit setServiceSettings gespeichert (die Zahl kommt aus JSON als Int64): der Test liest die Einstellungen des Service
                var prefs = s.service.actSystemPreferences;
                var alt = new[] { "email_smtpserver", "email_smtpport", "email_smtpssl", "email_absender" }.ToDictionary(k => k, k => prefs.getPreference(k));
                try
                {
                    einstellungen.Remove("smtp_testEmpfaenger");
                    s.service.reinit();   // offene Änderungen anderer Tests übernehmen
                    Assert.Equal(HttpStatusCode.OK, post("setServiceSettings", sitzung, einstellungen).StatusCode);
                    warteAufService();
                    var antwort = post("testSettingSmtp", sitzung, new JObject { ["smtp_testEmpfaenger"] = "bert@kunde.example" });
                    Assert.True(antwort.StatusCode == HttpStatusCode.OK, ServiceFixture.fehler(antwort));
                    Assert.Contains("To: bert@kunde.example", smtp.warteAufMail(2));
                }
                finally { foreach (var e in alt) prefs.setPreference(e.Key, e.Value); }
            }
        }

        [Fact]
        public void testSettingDynDns_meldetExterneIpDemAnbieter()
        {
            // die externe IP kommt vom festen Dienst im Code (hier WebAbfang); der Anbieter ist ein HttpListener auf 127.0.0.1
            WebAbfang.antwortet("https://api.ipify.org", HttpStatusCode.OK, "203.0.113.7\n");
            var frei = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            frei.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)frei.LocalEndpoint).Port}/nic/";
            frei.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            try
            {
                string anfrage = null, anmeldung = null, letzte = null;
                var anbieter = Task.Run(() =>
                {
                    foreach (int status in new[] { 200, 401, 200 })
                    {
                        var kontext = listener.GetContext();
                        anfrage = anfrage ?? kontext.Request.Url.Query;
                        letzte = kontext.Request.RawUrl;
                        anmeldung = anmeldung ?? kontext.Request.Headers["Authorization"];
                        kontext.Response.StatusCode = status;
                        kontext.Response.OutputStream.Write(Encoding.UTF8.GetBytes("good 203.0.113.7"), 0, 16);
                        kontext.Response.Close();
                    }
                });
                // Domain localhost: Dns.GetHostEntry löst sie ohne Netz auf
                string sitzung = s.adminSitzung();
                var einstellungen = new JObject { ["dyndns_domain"] = "localhost", ["dyndns_user"] = "nutzer", ["dyndns_password_sec"] = "geheim",
                    ["dyndns_url"] = url + "update?hostname={domain}&myip={ipaddr}" };
                Assert.Equal("\"203.0.113.7\"", ServiceFixture.text(post("testSettingDynDns", sitzung, einstellungen)));
                Assert.Equal("?hostname=localhost&myip=203.0.113.7", anfrage);
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("nutzer:geheim")), anmeldung);

                // Kennwort in der URL: der Anbieter weist ab (401), das Protokoll nennt die URL ohne Kennwort
                einstellungen["dyndns_url"] = url + "update?u={user}&p={password}";
                Assert.Contains("(401) Unauthorized", ServiceFixture.fehler(post("testSettingDynDns", sitzung, einstellungen)));
                // ein Kennwort mit '&' und '#' kommt vollständig an
                einstellungen["dyndns_password_sec"] = "ge&heim#1";
                Assert.Equal("\"203.0.113.7\"", ServiceFixture.text(post("testSettingDynDns", sitzung, einstellungen)));
                Assert.True(anbieter.Wait(5000));
                Assert.EndsWith("update?u=nutzer&p=ge%26heim%231", letzte);
                Assert.Contains("update?u=nutzer&p=******", File.ReadAllText(logDatei(ClassDynDNS.logFile)));
            }
            finally
            {
                listener.Close();
            }
        }

        private const string UpdateServer = "https://downloads.example/touch_setup/";

        [Fact]
        public void currentUpdateVersion_liestDieVersionsdateiDesUpdateServers()
        {
            string sitzung = s.adminSitzung();
            var server = WebAbfang.antwortet(UpdateServer, HttpStatusCode.OK, "3.2.1.17\r\n");
            Assert.Equal("\"3.2.1.17\"", ServiceFixture.text(admin("currentUpdateVersion?IDSitzung=" + sitzung)));
            Assert.Equal(UpdateServer + "version", server.anfrage.AbsoluteUri);
            // ohne Versionsdatei (404) ist die Version leer
            WebAbfang.antwortet(UpdateServer, HttpStatusCode.NotFound);
            Assert.Equal("\"\"", ServiceFixture.text(admin("currentUpdateVersion?IDSitzung=" + sitzung)));
        }

        [Fact]
        public void doOnlineUpdate_laedtDasSetupUndScheitertVorVelveMexAmZipbaustein()
        {
            string pfad = "doOnlineUpdate?delaySecs=0&IDSitzung=" + s.adminSitzung(), setup = Path.Combine(Path.GetTempPath(), "abtouch_setup.exe");
            WebAbfang.antwortet(UpdateServer, HttpStatusCode.NotFound);
            Assert.Contains("(404) NotFound", ServiceFixture.fehler(admin(pfad)));
            try
            {
                // das Setup wird geladen; das Entpacken vor dem Start von velveMex.exe prüft die Lizenz des ZIP-Bausteins
                var server = WebAbfang.antwortet(UpdateServer, HttpStatusCode.OK, "Setup");
                Assert.Contains("'Briderix.CalriTo.Zip.Archive, Briderix.CalriTo.Zip'", ServiceFixture.fehler(admin(pfad)));
                Assert.Equal(UpdateServer + "abtouch_setup.exe", server.anfrage.AbsoluteUri);
                Assert.Equal("Setup", File.ReadAllText(setup));
            }
            finally
            {
                File.Delete(setup);
            }
        }

        [Fact]
        public void setServiceSettings_neueLizenzScheitertAmLizenzserverOhneZuSpeichern()
        {
            // ein Lizenzserver im Test weist immer ab
            var server = WebAbfang.antwortet("https://downloads.example/programm/lizenzen/", HttpStatusCode.NotFound);
            var prefs = s.service.actSystemPreferences;
            object absender = prefs.getPreference("email_absender");
            var antwort = post("setServiceSettings", s.adminSitzung(),
                new JObject { ["lizenz_kundennummer"] = "4712", ["lizenz_seriennummer"] = "TEST-0002", ["email_absender"] = "lizenz@service.example" });
            Assert.Contains("(404) NotFound", ServiceFixture.fehler(antwort));
            Assert.Equal("https://downloads.example/programm/lizenzen/Liz2/4712_TEST-0002.liz", server.anfrage.AbsoluteUri);
            Assert.Equal(absender, prefs.getPreference("email_absender"));
            Assert.Equal("4711", s.service.getLizenzKundennummer());
        }

        [Fact]
        public void getLogFile_liefertJeDateitypSeineDatei()
        {
            string sitzung = s.adminSitzung(), marke = Guid.NewGuid().ToString("N");
            string[] dateien = { "garmeToService.log", "velveMex.log", ClassDynDNS.logFile, "LetsEncrypt.log" };
            for (int typ = 0; typ < dateien.Length; typ++)
            {
                ModulMsg.insertLog(marke + typ, dateien[typ]);
                Assert.Contains(marke + typ + "\n", ServiceFixture.text(admin($"getLogFile?IDSitzung={sitzung}&fileType={typ}")));
            }
            Assert.Contains("Unbekannter Log-Dateityp: '4'", ServiceFixture.fehler(admin($"getLogFile?IDSitzung={sitzung}&fileType=4")));
        }

        [Fact]
        public void getDirectoryListUndGetFileList_zeigenOrdnerDesServers()
        {
            string sitzung = s.adminSitzung(), d = s.datenordner();
            var ordner = JArray.Parse(ServiceFixture.text(admin($"getDirectoryList?IDSitzung={sitzung}&pfad=Datenordner"))).Values<string>().ToArray();
            Assert.Equal(Path.Combine(ModulSystem.InstallPfad(), "Datenordner"), ordner[0]);   // relativ zum Programmordner
            Assert.Contains(d, ordner);

            var dateien = JArray.Parse(ServiceFixture.text(admin($"getFileList?IDSitzung={sitzung}&pfad={Uri.EscapeDataString(ModulSystem.InstallPfad())}")));
            Assert.Contains("garmeTo.dll", dateien.Values<string>());
            Assert.Contains("Pfad 'fehlt' nicht gefunden", ServiceFixture.fehler(admin($"getFileList?IDSitzung={sitzung}&pfad=fehlt")));
        }

        [Fact]
        public void datenordnerReinitialisieren_nurFuerBrimeVexDatenordner()
        {
            s.datenordner();   // SQLite-Datenordner aus createDatabase, ohne aBOptions.ini
            Assert.Contains("ist kein brimeVex Datenordner", ServiceFixture.fehler(admin("datenordnerReinitialisieren?IDSitzung=" + s.adminSitzung())));
        }

        [Fact]
        public void restartService_startetNeuUndBeendetDieSitzungen()
        {
            string sitzung = s.adminSitzung();
            var antwort = admin("restartService?IDSitzung=" + sitzung);
            Assert.Equal(HttpStatusCode.Accepted, antwort.StatusCode);
            Assert.Equal("Der Service wird neugestartet.", antwort.ReasonPhrase);
            warteAufService(() => admin("getSitzungen?IDSitzung=" + sitzung).StatusCode == HttpStatusCode.Gone);
            Assert.Equal(HttpStatusCode.OK, admin("getSitzungen?IDSitzung=" + s.adminSitzung()).StatusCode);
        }

        [Fact]
        public void autoUpdate_ohneLizenznummernMeldetFehlschlagPerSystemnachricht()
        {
            var update = (ClassAutoUpdate)typeof(ClassServiceEx).GetField("actAutoUpdate", Privat).GetValue(s.service);
            Assert.True(update.nurLizenz);   // unter Mono ist der Prozess nicht garmeToServiceWindowsDienst.exe: nur die Lizenz wird geladen
            var prefs = s.service.actSystemPreferences;
            var alt = new[] { "email_smtpserver", "email_smtpport", "email_smtpssl", "email_absender", "email_systemabsender", "email_systemempfaenger" }
                .ToDictionary(k => k, k => prefs.getPreference(k));
            string kundennummer = update.kundennummer;
            long logLaenge = new FileInfo(logDatei("velveMex.log")).Length;
            try
            {
                using (var smtp = new SmtpEmpfaenger())
                {
                    smtp.einstellen(prefs);
                    prefs.setPreference("email_systemempfaenger", "admin@kunde.example");
                    update.kundennummer = "";   // installiereLizenz bricht ohne Kundennummer vor dem Lizenzserver ab
                    update.stop();   // wie nach dem Ablauf des Timers (ohne AutoReset)
                    typeof(ClassAutoUpdate).GetMethod("UpdateTimer_Elapsed", Privat).Invoke(update, new object[] { null, null });
                    string mail = smtp.warteAufMail();
                    Assert.Contains("To: admin@kunde.example", mail);
                    Assert.Contains("[FEHLER]", mail);   // Betreff einer Systemnachricht über einen Fehlschlag
                }
                Assert.Contains("konnte nicht gestartet werden: ", neuerLogText("velveMex.log", logLaenge));
                Assert.Contains("Nächste Update-Prüfung", neuerLogText("velveMex.log", logLaenge));   // auch nach dem Fehlschlag neu gestellt
            }
            finally
            {
                update.start();
                update.kundennummer = kundennummer;
                foreach (var e in alt) prefs.setPreference(e.Key, e.Value);
            }
        }

        [Fact]
        public void sitzungenTimer_schliesstUntaetigeSitzungen()
        {
            string benutzer = s.benutzerSitzung(), sitzung = s.adminSitzung();
            s.service.actSitzungen[benutzer].actLastZugriff = DateTime.Now.AddMinutes(-46);   // Leerlaufzeit 45 Minuten
            typeof(ClassService).GetMethod("ActSitzungenTimer_Elapsed", Privat).Invoke(s.service, new object[] { null, null });
            Assert.Equal(HttpStatusCode.Gone, s.get("getSitzungsRecord?IDSitzung=" + benutzer).StatusCode);
            Assert.Equal(HttpStatusCode.OK, admin("getSitzungen?IDSitzung=" + sitzung).StatusCode);
        }
    }
}
