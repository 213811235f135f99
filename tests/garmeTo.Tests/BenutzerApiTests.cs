using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;
using static System.Net.HttpStatusCode;
using static garmeTo.Tests.ServiceFixture;
using Touch = garmeTo.ModulDatenordner.typTouch;

namespace garmeTo.Tests
{
    // Benutzer-API am laufenden Service, auf einem eigenen Datenordner mit Agentur und Textbaustein; Benutzer je Test
    [Collection("Service")]
    public class BenutzerApiTests : IDisposable
    {
        private const string Db = "BenutzerApi", Agentur = "887209845", Kennwort = "Mitarbeiter-1", Admin = "admin@benutzerapi.example";
        private static ServiceFixture angelegtFuer;
        private readonly ServiceFixture s;

        public BenutzerApiTests(ServiceFixture fixture)
        {
            s = fixture;
            lock (typeof(BenutzerApiTests))
            {
                if (angelegtFuer == s) return;
                var antwort = s.get($"administration/createDatabase?IDSitzung={s.adminSitzung()}&IDAdresse={Db}&EMail={Admin}&passwordHash={ModulString.sha512HashBerechnen(Kennwort)}");
                Assert.True(antwort.StatusCode == OK, fehler(antwort));
                // die Agentur-ID, die startRegistrationEx einträgt
                speichern("data_adressen", "system_id", Agentur, "system_idobject", "366304453", "name", "Agentur Süd", "touchstandard", true);
                speichern("APIVorlagen", "system_id", "gruss", "system_idobject", "vorlagen", "text", "Ihre {Agentur.name}");
                angelegtFuer = s;
            }
        }

        // die Sitzungen der Tests schließen (getSitzungen anderer Tests zählt sie)
        public void Dispose() => s.service.closeSitzungen(sitzung => sitzung.actDatenordner?.actID == Db);

        private static ClassDbRecord satz(params object[] feldWerte)
        {
            var record = new ClassDbRecord();
            for (int i = 0; i < feldWerte.Length; i += 2) record.setValue((string)feldWerte[i], feldWerte[i + 1]);
            return record;
        }

        private void speichern(string tabelle, params object[] feldWerte)
        {
            using (var zugriff = s.service.getDatenordnerZugriff(Db)) ModulData.saveRecordIntern(zugriff.actDatenordner.actDb, tabelle, satz(feldWerte), true);
        }

        // Benutzer mit Adresse (Mitarbeiter oder Kunde der Agentur); gibt seine E-Mail zurück
        private string benutzer(bool vollversion = false, string adressObjekt = "253453361", string gruppe = "standard", bool besitzerFilter = false)
        {
            string id = Guid.NewGuid().ToString("N"), eMail = id.Substring(0, 10) + "@kunde.example";
            speichern("data_adressen", "system_id", id, "system_idobject", adressObjekt, "briefanrede", "Sehr geehrter Herr Muster,", "email", eMail, "IDAgentur", Agentur);
            speichern("APIGroups", "system_id", id, "system_idobject", "users", "email", eMail, "password", ModulString.sha512HashBerechnen(Kennwort),
                "IDparent_user_group", gruppe, "IDAdresse", id, "useAdressFilter", gruppe == "kundenportal", "keinBenutzerFilter", !besitzerFilter,
                "status", ModulDatenordner.typUserStatus.freigeschaltet, "touchVollversion", vollversion);
            return eMail;
        }

        private HttpResponseMessage login(string eMail, string kennwort = Kennwort) => s.get($"login?IDDatabase={Db}&eMail={eMail}&password={kennwort}&IDDevice=Geraet1");

        private JObject sitzung(string eMail)
        {
            var antwort = login(eMail);
            Assert.True(antwort.StatusCode == OK, fehler(antwort));
            return JObject.Parse(text(antwort));
        }

        // SMTP-Empfänger für die Dauer der Aktion; die Einstellungen werden danach zurückgesetzt
        private void mitSmtp(Action<SmtpEmpfaenger> aktion)
        {
            var einstellungen = s.service.actSystemPreferences;
            var namen = new[] { "email_smtpserver", "email_smtpport", "email_smtpssl", "email_absender", "email_systemabsender" };
            var alt = namen.Select(einstellungen.getPreference).ToArray();
            using (var smtp = new SmtpEmpfaenger())
                try { smtp.einstellen(einstellungen); aktion(smtp); }
                finally { for (int i = 0; i < namen.Length; i++) einstellungen.setPreference(namen[i], alt[i]); }
        }

        // HTML-Teil der Mail ohne weiche Zeilenumbrüche (quoted-printable)
        private static string mailText(string mail) => Regex.Replace(mail, "=\r?\n", "").Replace("=3D", "=");

        [Fact]
        public void getHTMLFile_fuelltTextbausteinAusApiVorlagen_userdataKommtVonDerPlatte()
        {
            // wie im Fixture: Dateinamen mit '\' (File.Exists sucht sie unter Mono wörtlich); userdata als echter Ordner (FileStream)
            string ordner = ModulServerInterfaceHtml.getWebTouchOrdner(true);
            Directory.CreateDirectory(ordner + "/userdata");
            File.WriteAllText("baustein.neu", "<p><Textbaustein>gruss</Textbaustein>!</p>");
            File.Move("baustein.neu", ordner + @"\baustein.html");
            File.WriteAllText("notiz.neu", "Notiz");
            File.Move("notiz.neu", ordner + @"\userdata\notiz.txt");
            try
            {
                Assert.Equal("<p>Ihre Agentur Süd!</p>", (string)JToken.Parse(text(s.get("getHTMLFile?datei=baustein&IDDatabase=" + Db))));
                var antwort = s.get("userdata/notiz.txt");
                Assert.Equal("Notiz", text(antwort));
                Assert.Equal("attachment", antwort.Content.Headers.ContentDisposition.DispositionType);
            }
            finally { File.Delete(ordner + @"\baustein.html"); File.Delete(ordner + @"\userdata\notiz.txt"); }
        }

        [Fact]
        public void login_gibtSitzungsRecord_logoutBeendetSitzung()
        {
            var record = sitzung(benutzer());
            string id = (string)record["idsitzung"], benutzerId = (string)record["iduser"];
            Assert.Equal(Agentur, (string)record["idagentur"]);
            Assert.Equal("Benutzer nicht freigeschaltet", (string)record["schreibschutzinfo"]);
            Assert.Equal(record.ToString(), JObject.Parse(text(s.get("getSitzungsRecord?IDSitzung=" + id))).ToString());
            Assert.Equal(OK, s.get("logout?IDSitzung=" + id).StatusCode);
            Assert.Equal(Gone, s.get("getSitzungsRecord?IDSitzung=" + id).StatusCode);
            using (var zugriff = s.service.getDatenordnerZugriff(Db))
            {
                // über HTTP (ohne /checkDeviceHTTP=1) keine Geräteprüfung: das Gerät ist vermerkt, nicht verifiziert
                Assert.False(ModulDatenordner.deviceIstVerifiziert(zugriff.actDatenordner.findDevice(benutzerId, "Geraet1")));
                Assert.NotNull(zugriff.actDatenordner.actDb.loadRecordSel("user_logins", $"IDBenutzer='{benutzerId}'").getValue("bisUhrzeit"));
            }
            // die Anmeldemeldung an den Kundenportal-Server des Herstellers (ClassServiceEx, im Hintergrund, Fehler verschluckt)
            // endet ohne KundenportalBenutzer in der Lizenz (Testlizenz) im Konstruktor des Clients
            Assert.Equal("Kein KundenportalBenutzer in der Lizenz enthalten", Assert.Throws<Exception>(() => new ClassValranorClient(s.service)).Message);
        }

        [Fact]
        public void logAnmeldung_zaehltNachEinemFehlgeschlagenenSpeichernNurEinmal()
        {
            var lizenz = s.service.actLizenz;
            lizenz.setPara("Lizenzdaten", "KundenportalBenutzer", ModulDatentypen.dbFeldTyp.typText, "portal@lizenz.example");
            ClassValranorClient client;
            try { client = new ClassValranorClient(s.service); }
            finally { lizenz.setPara("Lizenzdaten", "KundenportalBenutzer", ModulDatentypen.dbFeldTyp.typText, ""); }
            // das Portal kennt heute 5 Anmeldungen; das erste saveRecord scheitert am Netz, das zweite wird gespeichert
            var gespeichert = new List<string>();
            int saveRecords = 0;
            WebAbfang.antwortet("https://kundenportal.example:443/", OK).antwortJeAnfrage = (uri, inhalt) =>
            {
                switch (uri.AbsolutePath)
                {
                    case "/createSupportIDSitzung": return "{\"idsitzung\":\"s1\",\"groups\":\"\",\"idadresse\":\"a1\"}";
                    case "/loadRecords": return "[{\"system_id\":\"r1\",\"daten4\":5}]";
                    case "/saveRecord":
                        if (saveRecords++ == 0) return null;
                        gespeichert.Add(inhalt);
                        return "{}";
                    default: return "{}";   // getSitzungsRecord
                }
            };
            client.logAnmeldung(false, 1);
            Assert.Equal(6, (int)JObject.Parse((string)JObject.Parse(gespeichert.Single())["changes"])["daten4"]);
        }

        [Fact]
        public void login_mitBesitzerfilter_zeigtNurAdressenSeinerBesitzerlistenUndOhneBesitzer()
        {
            // keinBenutzerFilter=0 wie voreingestellt: ohne Eintrag in BesitzerListeneinträge sieht er keine Adresse
            string eMail = benutzer(besitzerFilter: true), adressen = "loadRecords?IDObject=-6&felder=system_id&sel=&sort=&maxRecords=0&klartext=false&arcAuswahl=0&IDSitzung=";
            var record = sitzung(eMail);
            string IDBenutzer = (string)record["iduser"];
            Assert.Equal("[]", text(s.get(adressen + record["idsitzung"])));

            // Besitzerliste "team" für den Benutzer und showRecordsWithoutUser; wirkt ab der nächsten Anmeldung
            speichern("data_adressen", "system_id", "besTeam", "system_idobject", "96357322", "system_IDUserGroupOwner", "team");
            speichern("data_adressen", "system_id", "besFremd", "system_idobject", "96357322", "system_IDUserGroupOwner", "fremd");
            using (var zugriff = s.service.getDatenordnerZugriff(Db))
            {
                var db = zugriff.actDatenordner.actDb;
                db.update("BesitzerListeneinträge", "system_id", satz("system_id", "besEintrag", "IDBesitzerListe", "team", "IDBenutzerGruppe", IDBenutzer), true);
                ModulData.saveRecordIntern(db, "APIGroups", satz("system_id", IDBenutzer, "showRecordsWithoutUser", true), false);
            }
            var ids = JArray.Parse(text(s.get(adressen + sitzung(eMail)["idsitzung"]))).Select(a => (string)a["system_id"]).ToList();
            Assert.Contains("besTeam", ids);
            Assert.Contains(Agentur, ids);   // ohne Besitzer
            Assert.DoesNotContain("besFremd", ids);
        }

        [Fact]
        public void login_zaehltFehlversucheUndSperrtNachFuenf()
        {
            string eMail = benutzer();
            Assert.Contains("ungültiges Kennwort. (Noch 4 Versuche)", fehler(login(eMail, "falsch")));
            sitzung(eMail);   // setzt den Zähler zurück
            var meldungen = Enumerable.Range(0, 5).Select(i => fehler(login(eMail, "falsch"))).ToArray();
            Assert.Contains("(Noch 4 Versuche)", meldungen[0]);
            Assert.Contains("(Noch 1 Versuch)", meldungen[3]);
            Assert.Contains("(Der Account wurde gesperrt)", meldungen[4]);
            Assert.Contains("Der Account ist gesperrt", fehler(login(eMail)));
        }

        [Fact]
        public void createSitzung_lizenzRegelnUndSchreibschutzgruende()
        {
            string voll = benutzer(true), kunde = benutzer(false, "96357322", ModulGroups.kundenportalGroup);
            var dienst = s.service;
            // Lizenz über den Leser des Produkts, dann Anmeldung über HTTP: Schreibschutzgrund oder Fehler
            string grund(Touch? typ, int aps, string eMail)
            {
                var lizenz = typ == null ? null : new ClassParameter();
                lizenz?.setPara(ModulDatenordner.lizenzDatenAbschnitt, "ProgrammTyp", ModulDatentypen.dbFeldTyp.typGanzeZahl, (int)typ);
                lizenz?.setPara(ModulDatenordner.lizenzAPsAbschnitt + "1", "Anzahl", ModulDatentypen.dbFeldTyp.typGanzeZahl, aps);
                ModulDatenordner.getLizenzInfos(lizenz, out dienst.actArbeitsplatzLizenzen, out dienst.actTypTouch);
                var antwort = login(eMail);
                return antwort.StatusCode == OK ? (string)JObject.Parse(text(antwort))["schreibschutzinfo"]
                    : (int)antwort.StatusCode + " " + text(antwort);
            }
            try
            {
                Assert.Equal("503 \"Der Service verfügt über keine gültige Lizenz\"", grund(null, 0, voll));
                Assert.Equal("Nur-Ansehen Lizenz", grund(Touch.touchNurLesen, 5, voll));
                Assert.Equal("Keine Arbeitsplatz-Lizenzen", grund(Touch.touchVollversion, 0, voll));
                Assert.Equal("Zu viele Benutzer freigeschaltet", grund(Touch.touchVollversion, 1, voll));   // mit dem Administrator 2
                Assert.Equal("", grund(Touch.touchVollversion, 5, voll));
                Assert.Contains("Das Kundenportal ist deaktiviert", grund(Touch.touchVollversion, 5, kunde));
                Assert.Equal("Kundenportal light", grund(Touch.kundenportalLight, 5, kunde));
                Assert.Equal("Kundenportal (Schreibschutz)", grund(Touch.kundenportalPremium, 5, kunde));   // ohne webNachrichtenErlaubt
            }
            finally { ModulDatenordner.getLizenzInfos(dienst.actLizenz, out dienst.actArbeitsplatzLizenzen, out dienst.actTypTouch); }
        }

        [Fact]
        public void geraetRegistrieren_linkAusDerMailVerifiziertDasGeraet()
        {
            // der Benutzer des Fixture-Datenordners mit der Adresse, die createDatabase angelegt hat
            string db = s.datenordner(), eMail = BenutzerEMail, an = $"IDDatabase={db}&eMail={eMail}&password={BenutzerKennwort}&IDDevice=Handy1";
            // außerhalb von WCF ist das Protokoll nicht "http": die Geräteprüfung greift wie über HTTPS
            var api = new ClassAPI();
            Assert.Equal(false, api.checkDevice(db, eMail, BenutzerKennwort, "Handy1"));
            Assert.Equal("Zugriff von unbekanntem Gerät entdeckt. Das Gerät muss erst am Service registriert werden.", api.login(db, eMail, BenutzerKennwort, "Handy1"));
            Assert.Equal("true", text(s.get("checkDevice?" + an)));   // über HTTP gilt jedes Gerät als geprüft
            mitSmtp(smtp =>
            {
                var antwort = s.get("startRegisterDevice?" + an + "&info=Handy");
                Assert.True(antwort.StatusCode == OK, fehler(antwort));
                string mail = mailText(smtp.warteAufMail());
                Assert.Contains("To: " + eMail, mail);
                string link = Regex.Match(mail, "href=\"([^\"]*)\"").Groups[1].Value;
                Assert.StartsWith(s.service.getExternURL() + "/endRegisterDevice?IDDatabase=" + db + "&IDUser=", link);
                string pfad = link.Substring(link.IndexOf("endRegisterDevice"));
                Assert.Equal(Unauthorized, s.get(Regex.Replace(pfad, "key=\\w+", "key=falsch")).StatusCode);   // ein Fehlversuch
                antwort = s.get(pfad);
                Assert.Equal("text/html", antwort.Content.Headers.ContentType.MediaType);
                Assert.Contains("Das Gerät wurde erfolgreich registriert.", text(antwort));
            });
            Assert.Equal(true, api.checkDevice(db, eMail, BenutzerKennwort, "Handy1"));
        }

        [Fact]
        public void registrierungUndKennwortZuruecksetzen_codeAusDerMailSetztKennwort()
        {
            var antwort = s.client.PostAsync("startRegistration", new StringContent("{\"IDDatabase\":\"" + Db + "\",\"registrierungsDaten\":\"{}\"}", Encoding.UTF8, "application/json")).Result;
            Assert.Equal(Unauthorized, antwort.StatusCode);
            Assert.Contains("Funktion wird für diese Datenbank nicht unterstützt.", fehler(antwort));

            string eMail = Admin, kunde = Guid.NewGuid().ToString("N").Substring(0, 10) + "@kunde.example";
            mitSmtp(smtp =>
            {
                Assert.Equal(OK, s.get($"startChangePassword?IDDatabase={Db}&eMail={eMail}").StatusCode);
                string code = Regex.Match(mailText(smtp.warteAufMail()), "<b>(\\w+)</b>").Groups[1].Value;
                string ende = $"endChangePassword?IDDatabase={Db}&eMail={eMail}&password=Neu-1&IDDevice=Handy3&key=";
                Assert.Contains("(Noch 4 Versuche)", fehler(s.get(ende + "falsch")));
                Assert.Equal(OK, s.get(ende + code).StatusCode);

                // was startRegistration in der Verwaltungs-DB tut, auf unserem Datenordner: Interessent mit Kundenportal-Benutzer (offen)
                using (var zugriff = s.service.getDatenordnerZugriff(Db))
                    ModulRegistration.startRegistrationEx(s.service, zugriff.actDatenordner,
                        ModulDatenbank.jsonToRecord(new JObject { ["email"] = kunde, ["anrede"] = "Frau", ["name"] = "Neu", ["kennwort"] = "egal" }.ToString()));
                string mail = mailText(smtp.warteAufMail(2));
                Assert.Contains("<p>Sehr geehrte Frau Neu,</p>", mail);
                Assert.Contains("Ihr Benutzername lautet " + kunde, mail);
                Assert.Contains("Die Registrierung / Kennwortänderung ist noch nicht abgeschlossen", fehler(login(kunde, "egal")));
                code = Regex.Match(mail, "<b>(\\w+)</b>").Groups[1].Value;
                Assert.Equal(OK, s.get($"endChangePassword?IDDatabase={Db}&eMail={kunde}&password=Kunde-1&key={code}&IDDevice=Handy4").StatusCode);
            });
            Assert.Equal(OK, login(eMail, "Neu-1").StatusCode);
            Assert.Equal(true, new ClassAPI().checkDevice(Db, eMail, "Neu-1", "Handy3"));   // endChangePassword verifiziert das Gerät
            Assert.Contains("Das Kundenportal ist deaktiviert", fehler(login(kunde, "Kunde-1")));   // Vollversion ohne Kundenportal
        }

        [Fact]
        public void getVorlageUndSendEMail_emlAlsDokumentGehtBisZurLizenzpruefungDesZip()
        {
            string id = (string)sitzung(benutzer())["idsitzung"];
            string vorlage = (string)JToken.Parse(text(s.get($"getVorlage?IDSitzung={id}&IDVorlage=registration")));
            Assert.StartsWith("<p>Sehr geehrter Herr Muster,</p>", vorlage);
            Assert.Contains($"<a href=\"{s.service.getExternURL()}\">", vorlage);
            Assert.Contains("Vorlage 'fehlt' nicht gefunden!", fehler(s.get($"getVorlage?IDSitzung={id}&IDVorlage=fehlt")));

            HttpResponseMessage senden(string an, string idAdresse) => s.client.PostAsync("sendEMail", new StringContent(new JObject { ["IDSitzung"] = id, ["EMail"] = an,
                ["betreff"] = "Angebot", ["data"] = "<p>Hallo</p>", ["idAdresse"] = idAdresse }.ToString(), Encoding.UTF8, "application/json")).Result;
            mitSmtp(smtp =>
            {
                var antwort = senden("kunde@kunde.example", "");
                Assert.True(antwort.StatusCode == OK, fehler(antwort));
                Assert.Contains("Subject: Angebot", smtp.warteAufMail());
                Assert.Equal(BadRequest, senden("kein-empfaenger", "").StatusCode);
                // mit Adresse: die .eml wird als Dokument ins Archiv (von createDatabase) gezippt, über die Zip-Komponente und ihre Lizenzprüfung
                antwort = senden("kunde@kunde.example", Agentur);
                Assert.Contains("Subject: Angebot", smtp.warteAufMail(2));
                Assert.Contains("This product has not been added to the Project's licenses.licx file.", fehler(antwort));   // LicenseManager.Validate
            });
        }
    }
}
