using System;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmeTo.Tests
{
    // Dokumente, Kundenportal-Verwaltung, Push und Hersteller-Support über HTTP am laufenden Service
    [Collection("Service")]
    public class DokumentPortalPushTests : IDisposable
    {
        private readonly ServiceFixture s;
        private readonly string archiv, lizenzHash = ModulString.sha512HashBerechnen("4711_TEST-0001");
        private const string Zipbaustein = "'Briderix.CalriTo.Zip.Archive, Briderix.CalriTo.Zip'";

        public DokumentPortalPushTests(ServiceFixture fixture)
        {
            s = fixture;
            archiv = Path.Combine(ModulSystem.InstallPfad(), "Datenordner", s.datenordner(), "archiv");
        }

        private string letzteSitzung;

        // Sitzung des Testbenutzers, nach dem Test wieder abgemeldet
        private string anmelden() => letzteSitzung = s.benutzerSitzung();

        public void Dispose() => s.get("logout?IDSitzung=" + letzteSitzung);

        // Inhalt einer erfolgreichen Antwort
        private static string ok(HttpResponseMessage antwort)
        {
            Assert.True(antwort.StatusCode == HttpStatusCode.OK, ServiceFixture.fehler(antwort));
            return ServiceFixture.text(antwort);
        }

        private string ok(string pfad) => ok(s.get(pfad));

        private static void fehler(string meldung, HttpResponseMessage antwort, HttpStatusCode code = HttpStatusCode.InternalServerError)
        {
            Assert.Equal(code, antwort.StatusCode);
            Assert.Contains(meldung, ServiceFixture.fehler(antwort));
        }

        // Prüfung am Testordner; danach sind Lizenzart, Kennungen und Daten wie zuvor (Testdatensätze: "dpp...")
        private void mitDatenordner(Action<ClassDatenordner> pruefung)
        {
            var typ = s.service.actTypTouch;
            using (var z = s.service.getDatenordnerZugriff(s.datenordner()))
            {
                var dn = z.actDatenordner;
                string idData = dn.actIDData, applikation = dn.actIDApplikation;
                try { pruefung(dn); }
                finally
                {
                    s.service.actTypTouch = typ;
                    dn.actIDData = idData;
                    dn.actIDApplikation = applikation;
                    var db = dn.actDb;
                    db.execute("UPDATE apigroups SET kundenportalBenutzerAnlegenSperren=0", false);
                    db.deleteRecords("apigroups", "system_id LIKE 'dpp%' OR IDAdresse LIKE 'dpp%'");
                    foreach (string tabelle in new[] { "data_adressen", "data_dokumente", "apidevices", "data_produkte" })
                        db.deleteRecords(tabelle, "system_id LIKE 'dpp%'");
                    Directory.Delete(archiv, true);
                    Directory.CreateDirectory(archiv);   // leer, wie createDatabase es anlegt
                }
            }
        }

        private static void anlegen(ClassDatenordner dn, string tabelle, params object[] felder)
        {
            var satz = new ClassDbRecord();
            for (int i = 0; i < felder.Length; i += 2) satz.setValue((string)felder[i], felder[i + 1]);
            ModulData.saveRecordIntern(dn.actDb, tabelle, satz, true);
        }

        private HttpResponseMessage hochladen(string operation, string sitzung, string dateiName, byte[] inhalt)
        {
            var anfrage = new HttpRequestMessage(HttpMethod.Post, operation) { Content = new ByteArrayContent(inhalt) };
            anfrage.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            anfrage.Headers.Add("IDSitzung", sitzung);
            anfrage.Headers.Add("Filename", Uri.EscapeDataString(dateiName));
            anfrage.Headers.Add("changeDate", "2025-03-01 10:00:00");
            return s.client.SendAsync(anfrage).Result;
        }

        [Fact]
        public void uploadFile_speichertInUserdataUndLehntPfadAusserhalbAb()
        {
            // ein absoluter Web-Ordner wie mit /developerFolder: ohne /appDebug der Ordner neben dem Programm
            string id = anmelden(), ziel = Path.Combine(ModulServerInterfaceHtml.getWebTouchOrdner(false), "userdata");
            Directory.CreateDirectory(ziel);   // legt das Setup an (velveMex)
            s.service.actIsDebug = false;
            try
            {
                Assert.Equal("\"userdata\\\\dpp.txt\"", ok(hochladen("uploadFile", id, "dpp.txt", new byte[] { 1, 2, 3 })));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(ziel, "dpp.txt")));
                fehler("Ungültiger Dateiname.", hochladen("uploadFile", id, "../dpp.txt", new byte[] { 1 }), HttpStatusCode.BadRequest);
            }
            finally { s.service.actIsDebug = true; File.Delete(Path.Combine(ziel, "dpp.txt")); }
        }

        [Fact]
        public void saveDocu_gehtBisZurLizenzpruefungDesZipBausteins() => mitDatenordner(dn =>
        {
            string id = anmelden();
            // das Dokument wird als ZIP im Archiv abgelegt, das createDatabase angelegt hat: new Archive() prüft die Lizenz des Bausteins
            fehler(Zipbaustein, hochladen("saveDocu", id, "Angebot.txt", new byte[] { 65 }));
            Assert.Equal(0, dn.actDb.loadRecords("data_dokumente", "orgFilename='Angebot.txt'").Count);
            fehler("exe-Dateien dürfen nicht hochgeladen werden", hochladen("saveDocu", id, "setup.exe", new byte[] { 65 }), HttpStatusCode.Forbidden);
        });

        [Fact]
        public void getDocument_verkleinertBildUndOeffnetZipNurMitLizenz() => mitDatenordner(dn =>
        {
            string id = anmelden();
            using (var bild = new System.Drawing.Bitmap(40, 20))
                bild.Save(Path.Combine(archiv, "dpp.png"), System.Drawing.Imaging.ImageFormat.Png);
            // ältere Einträge liegen ohne ZIP im Archiv (datenInfo ist dann die Datei selbst)
            anlegen(dn, "data_dokumente", "system_id", "dppBild", "system_idobject", "-8", "datenInfo", "dpp.png", "orgFilename", "Foto.png");
            anlegen(dn, "data_dokumente", "system_id", "dppZip", "system_idobject", "-8", "datenInfo", @"202510\dpp.zip", "orgFilename", "Brief.pdf");

            var antwort = s.get($"getDocument?IDSitzung={id}&IDDocument=dppBild&maxDx=10");
            Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
            Assert.Equal("image/png", antwort.Content.Headers.ContentType.MediaType);
            using (var bild = System.Drawing.Image.FromStream(antwort.Content.ReadAsStreamAsync().Result))
                Assert.Equal(new System.Drawing.Size(10, 5), bild.Size);
            // die Bilddatei ist nach dem Verkleinern wieder frei
            using (File.Open(Path.Combine(archiv, "dpp.png"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
            fehler(Zipbaustein, s.get($"getDocument?IDSitzung={id}&IDDocument=dppZip&maxDx=0"));
            Assert.Equal(HttpStatusCode.Gone, s.get("getDocument?IDSitzung=unbekannt&IDDocument=dppBild&maxDx=0").StatusCode);
        });

        [Fact]
        public void hatKundenportalLizenz_nurBeiDenKundenportalLizenzen() => mitDatenordner(dn =>
        {
            foreach (ModulDatenordner.typTouch lizenz in Enum.GetValues(typeof(ModulDatenordner.typTouch)))
            {
                s.service.actTypTouch = lizenz;
                Assert.Equal(ModulDatenordner.getTouchTypBezeichnung(lizenz).StartsWith("Kundenportal"), s.service.hatKundenportalLizenz());
            }
        });

        [Fact]
        public void kupoBenutzerAnlegenSperren_schaltetKundenFreiUndSperrtIhn() => mitDatenordner(dn =>
        {
            anlegen(dn, "data_adressen", "system_id", "dppAgentur", "system_idobject", "366304453", "name", "Agentur");
            anlegen(dn, "data_adressen", "system_id", "dppKunde", "system_idobject", "96357322", "name", "Muster", "IDAgentur", "dppAgentur", "webUser", "kunde@dpp.example");
            Func<string> pfad = () => $"kupoBenutzerAnlegenSperren?IDSitzung={anmelden()}&IDAdresse=dppKunde&sperren=";
            string anfrage = pfad();
            // die Testlizenz ist eine Vollversion ohne Kundenportal
            fehler("Das Kundenportal ist nicht freigeschaltet.", s.get(anfrage + "false"), HttpStatusCode.ServiceUnavailable);
            s.service.actTypTouch = ModulDatenordner.typTouch.kundenportalStandard;
            fehler("Sie besitzen nicht die notwendigen Rechte", s.get(anfrage + "false"));

            dn.actDb.execute("UPDATE apigroups SET kundenportalBenutzerAnlegenSperren=1 WHERE email='" + ServiceFixture.BenutzerEMail + "'", false);
            anfrage = pfad();   // neu angemeldet: darf jetzt Zugänge verwalten
            using (var smtp = new SmtpEmpfaenger())
            {
                smtp.einstellen(s.service.actSystemPreferences);
                Assert.Equal("\"kunde@dpp.example\"", ok(anfrage + "false"));
                Assert.Contains("To: kunde@dpp.example", smtp.warteAufMail());
            }
            var kunde = dn.actDb.loadRecordSel("apigroups", "IDAdresse='dppKunde'");
            Assert.Equal("kundenportal 2", $"{kunde.getValue("IDparent_user_group")} {kunde.getValue("status")}");   // offen

            ok(anfrage + "true");
            kunde = dn.actDb.loadRecordSel("apigroups", "IDAdresse='dppKunde'");
            Assert.Equal(0, ModulDatentypen.nzInt(kunde.getValue("status")));   // gesperrt
            Assert.NotNull(kunde.getValue("system_delete_at"));
        });

        [Fact]
        public void istGesperrt_undSperrungAufheben() => mitDatenordner(dn =>
        {
            string pfad = $"IDSitzung={anmelden()}&IDAdresse=dppMitarbeiter";
            // eine Gruppe mit derselben Adresse zählt nicht als Benutzer
            anlegen(dn, "apigroups", "system_id", "dppAdressGruppe", "system_idobject", "groups", "name", "Gruppe", "IDAdresse", "dppMitarbeiter");
            anlegen(dn, "apigroups", "system_id", "dppGesperrt", "system_idobject", "users", "email", "gesperrt@dpp.example", "IDAdresse", "dppMitarbeiter", "status", 0);
            Assert.Equal("true", ok("istGesperrt?" + pfad));
            ok("sperrungAufheben?" + pfad);
            Assert.Equal((int)ModulDatenordner.typUserStatus.freigeschaltet, ModulDatentypen.nzInt(dn.actDb.dLookup("apigroups", "status", "dppGesperrt")));
            Assert.Equal("false", ok("istGesperrt?" + pfad));
            fehler("Der Benutzer ist nicht gesperrt!", s.get("sperrungAufheben?" + pfad));
        });

        [Fact]
        public void kupoTempLogin_oeffnetSchreibgeschuetzteKundenportalSimulation() => mitDatenordner(dn =>
        {
            string id = anmelden();
            anlegen(dn, "data_adressen", "system_id", "dppKunde2", "system_idobject", "96357322", "name", "Muster", "vorname", "Erika", "webUser", "erika@dpp.example");
            var sitzung = JObject.Parse(ok($"kupoTempLogin?IDSitzung={id}&IDAdresse=dppKunde2"));
            Assert.Equal("kupo_dppKunde2 Erika Muster True Kundenportal-Simulation", $"{sitzung["iduser"]} {sitzung["name"]} {sitzung["schreibschutz"]} {sitzung["schreibschutzinfo"]}");
            s.get("logout?IDSitzung=" + sitzung["idsitzung"]);
            fehler("Sie besitzen nicht die notwendigen Rechte, um den Kundenportal-Login anzulegen", s.get($"kupoTempLogin?IDSitzung={id}&IDAdresse=fehlt"));
        });

        [Fact]
        public void subscribe_checkSubscription_unsubscribe_amGeraet()
        {
            string pfad = $"IDSitzung={anmelden()}&subscription={Uri.EscapeDataString(ModulWebPushTests.abonnement("http://127.0.0.1:1/push"))}";
            Assert.Equal("false", ok($"checkSubscription?{pfad}&IDDevice=Testgeraet"));
            ok($"subscribe?{pfad}&IDDevice=Testgeraet");
            Assert.Equal("true", ok($"checkSubscription?{pfad}&IDDevice=Testgeraet"));
            ok($"unsubscribe?{pfad}");
            Assert.Equal("false", ok($"checkSubscription?{pfad}&IDDevice=Testgeraet"));
            fehler("Erwarte Geräte-Definition", s.get($"checkSubscription?{pfad}&IDDevice=unbekannt"));
        }

        [Fact]
        public void sendPushNotification_scheitertMitDenVerborgenenVapidSchluesselnVorDemNetz() => mitDatenordner(dn =>
        {
            string id = anmelden(), abo = ModulWebPushTests.abonnement("http://127.0.0.1:1/push");
            anlegen(dn, "apigroups", "system_id", "dppPush", "system_idobject", "users", "email", "push@dpp.example", "IDAdresse", "dppPushAdresse");
            anlegen(dn, "apidevices", "system_id", "dppHandy", "system_idobject", "devices", "IDUser", "dppPush", "IDDevice", "Handy", "subscription", abo);
            // mit den Platzhalter-Schlüsseln scheitert die Signatur, bevor gesendet wird; das Abonnement bleibt
            fehler("Vapid public key must be 65 characters long when decoded", s.get($"sendPushNotification?IDSitzung={id}&IDAdresse=dppPushAdresse&message=Hallo&title=Hallo"));
            Assert.Equal(abo, dn.actDb.dLookup("apidevices", "subscription", "dppHandy"));
        });

        [Fact]
        public void createSupportIDSitzung_nurInDerHerstellerDatenbank() => mitDatenordner(dn =>
        {
            fehler("Zugriff wird nicht unterstützt.", s.get($"createSupportIDSitzung?IDDatabase={s.datenordner()}&email=x@dpp.example&KDNR_SeriennummerHash=x"), HttpStatusCode.Forbidden);
            // der Testordner als Herstellerdatenbank: Kunde, Benutzer, Produkt (Tabelle data_produkte und Gastbenutzer supportUser aus der Init-Datenbank)
            dn.actIDData = "a20126d0-7108-4d26-a8b0-0bc6edaaee23";
            dn.actDb.execute("INSERT INTO data_produkte(system_id, system_idobject, IDAdresse, seriennummer) VALUES ('dppProdukt', '-5', 'dppLizenznehmer', 'TEST-0001')", false);
            anlegen(dn, "data_adressen", "system_id", "dppLizenznehmer", "system_idobject", "96357322", "name", "Lizenznehmer", "Kundennummer", "4711");
            anlegen(dn, "apigroups", "system_id", "dppSupportKunde", "system_idobject", "users", "email", "support@dpp.example", "IDAdresse", "dppLizenznehmer", "status", 3);
            // ein falscher Hash ist ein Fehlversuch des Kunden
            fehler("Ungültiger Benutzer oder ungültiges Kennwort. (Noch 4 Versuche)", s.get($"createSupportIDSitzung?IDDatabase={s.datenordner()}&email=support@dpp.example&KDNR_SeriennummerHash=falsch"), HttpStatusCode.Unauthorized);

            var sitzung = JObject.Parse(ok($"createSupportIDSitzung?IDDatabase={s.datenordner()}&email=support@dpp.example&KDNR_SeriennummerHash={lizenzHash}"));
            Assert.Equal("supportUser dppLizenznehmer", $"{sitzung["iduser"]} {sitzung["idadresse"]}");
            s.get("logout?IDSitzung=" + sitzung["idsitzung"]);
        });

        [Fact]
        public void sendSupportRequest_fragtDasHerstellerportalMitDenLizenzdaten()
        {
            // die Adresse des Portals steht fest im Code: kein Aufruf nach außen, nur bis zur Anfrage
            var portal = WebAbfang.antwortet("https://portal.vendor.example/", 0);
            fehler("portal.vendor.example ist im Test nicht erreichbar", s.get("sendSupportRequest?IDSitzung=" + anmelden()));
            Assert.Equal("https://portal.vendor.example/createSupportIDSitzung?IDDatabase=&email=&KDNR_SeriennummerHash=" + lizenzHash, portal.anfrage.AbsoluteUri);
        }
    }
}
