using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmeTo.Tests
{
    // Metadaten, Daten lesen und schreiben, Protokoll und Einstellungen über HTTP am Datenordner Testkunde.
    // Angelegte Datensätze werden am Ende gelöscht (Lösch-Marker), der gemeinsame Datenordner bleibt, wie er war.
    [Collection("Service")]
    public class DatenApiTests : IDisposable
    {
        private const string SbEMail = "sb@kunde.example", SbKennwort = "Sb-Kennwort-1";
        private readonly ServiceFixture s;
        private readonly List<string> sitzungen = new List<string>();

        public DatenApiTests(ServiceFixture fixture)
        {
            s = fixture;
        }

        // die Sitzungen des Tests werden am Ende abgemeldet
        public void Dispose() => sitzungen.ForEach(id => s.get("logout?IDSitzung=" + id));

        private string merken(string sitzung)
        {
            sitzungen.Add(sitzung);
            return sitzung;
        }

        private string benutzerSitzung() => merken(s.benutzerSitzung());

        // Ergebnis einer erfolgreichen Antwort als JSON
        private static JToken ergebnis(HttpResponseMessage antwort)
        {
            Assert.True(antwort.StatusCode == HttpStatusCode.OK, ServiceFixture.fehler(antwort));
            return JToken.Parse(ServiceFixture.text(antwort));
        }

        private JToken lies(string pfad) => ergebnis(s.get(pfad));

        private HttpResponseMessage speichern(string sitzung, string objekt, string instanz, object aenderungen)
        {
            var inhalt = new JObject { ["IDSitzung"] = sitzung, ["IDObject"] = objekt, ["IDInstanz"] = instanz, ["changes"] = JsonConvert.SerializeObject(aenderungen) };
            return s.client.PostAsync("saveRecord", new StringContent(inhalt.ToString(), Encoding.UTF8, "application/json")).Result;
        }

        private string anlegen(string sitzung, string objekt, object werte) => (string)ergebnis(speichern(sitzung, objekt, "", werte));

        private void loeschen(string sitzung, string objekt, string instanz) => ergebnis(speichern(sitzung, objekt, instanz, new { system_delete_at = DateTime.Now }));

        private static string sel(string bedingung) => Uri.EscapeDataString(bedingung);

        private HttpResponseMessage einstellung(string sitzung, string aufruf, string id, string typ, string datentyp, string wert = "") =>
            s.get($"{aufruf}?IDSitzung={sitzung}&IDPreference={id}&typ={typ}&wertStr={wert}&datatype={datentyp}");

        [Fact]
        public void datenordner_objekteLesenAdresseSpeichernLadenZaehlenUndProtokoll()
        {
            string sitzung = benutzerSitzung();
            var objekt = lies($"getObject?IDSitzung={sitzung}&IDObject=96357322");
            Assert.Equal("Kunden", (string)objekt["name"]);
            Assert.True((bool)objekt["write_right"]);
            Assert.Contains(lies($"getProperties?IDSitzung={sitzung}&IDObject=96357322"), p => (string)p["bound_on"] == "ort" && !(bool)p["schreibschutz"]);

            string id = anlegen(sitzung, "96357322", new { name = "Musterkunde", ort = "Berlin" });
            string nurDiese = sel($"system_id='{id}'");
            try
            {
                ergebnis(speichern(sitzung, "96357322", id, new { ort = "Hamburg" }));
                // über die Objektgruppe -6 geladen, nur die gewünschten Felder
                var adresse = Assert.Single(lies($"loadRecords?IDSitzung={sitzung}&IDObject=-6&felder=name,ort&sel={nurDiese}&sort=name&maxRecords=0&klartext=false&arcAuswahl=0"));
                Assert.Equal("Hamburg", (string)adresse["ort"]);
                Assert.Equal("96357322", (string)adresse["system_idobject"]);
                Assert.Null(adresse["plz"]);
                Assert.Equal(1, (int)lies($"countRecords?IDSitzung={sitzung}&IDObject=-6&sel={nurDiese}&arcAuswahl=0"));

                // Protokoll je Feld: neuester Wert zuerst, mit Benutzer und Info
                var ort = lies($"loadProtokoll?IDSitzung={sitzung}&IDObject=96357322&IDInstanz={id}").Single(z => (string)z["gebundenan"] == "ort");
                Assert.Equal(new[] { "Hamburg", "Berlin" }, new[] { (string)ort["daten1"], (string)ort["daten2"] });
                Assert.StartsWith(ServiceFixture.BenutzerEMail, (string)ort["benutzer1"]);
                Assert.Equal("WebApp", (string)ort["info1"]);
            }
            finally
            {
                loeschen(sitzung, "96357322", id);
            }
            Assert.Equal(0, (int)lies($"countRecords?IDSitzung={sitzung}&IDObject=-6&sel={nurDiese}&arcAuswahl=0"));
        }

        [Fact]
        public void metadaten_beziehungenAbleitungenUndUnbekanntesObjekt()
        {
            string sitzung = benutzerSitzung();
            Assert.Equal(new[] { "1067356201", "1067934670", "253453361", "366304453", "96357322" },
                lies($"getAbleitungen?IDSitzung={sitzung}&IDObject=-6&alle=true").Select(t => (string)t).OrderBy(t => t, StringComparer.Ordinal));
            Assert.Contains(lies($"getRelations?IDSitzung={sitzung}&IDObject=-6"), r => (string)r["idsubobject"] == "-8" && (string)r["relationfield"] == "idadresse");

            var antwort = s.get($"getObject?IDSitzung={sitzung}&IDObject=gibtEsNicht");
            Assert.Equal(HttpStatusCode.InternalServerError, antwort.StatusCode);
            Assert.Contains("Objekt 'gibtEsNicht' nicht gefunden", ServiceFixture.fehler(antwort));
        }

        [Fact]
        public void sumUndCountRecords_archivAuswahlUndUnbekanntesFeld()
        {
            string sitzung = benutzerSitzung();
            string info = "Summe-" + Guid.NewGuid().ToString("N");
            string aktiv = anlegen(sitzung, "-8", new { info, dx = 100 });
            string archiv = anlegen(sitzung, "-8", new { info, dx = 50, system_ArchivDatum = DateTime.Now.AddDays(-1) });
            try
            {
                // arcAuswahl: 0 wie 1 nur aktive, 2 nur archivierte, 3 beide
                Assert.Equal(new[] { 100.0, 50.0, 150.0 }, new[] { 0, 2, 3 }.Select(a => (double)lies($"sumRecords?IDSitzung={sitzung}&IDObject=-8&sel={sel($"info='{info}'")}&field=dx&arcAuswahl={a}")));
                Assert.Equal(new[] { 1, 1, 2 }, new[] { 1, 2, 3 }.Select(a => (int)lies($"countRecords?IDSitzung={sitzung}&IDObject=-8&sel={sel($"info='{info}'")}&arcAuswahl={a}")));

                var antwort = s.get($"sumRecords?IDSitzung={sitzung}&IDObject=-8&sel=&field=gibtEsNicht&arcAuswahl=0");
                Assert.Equal(HttpStatusCode.InternalServerError, antwort.StatusCode);
                Assert.Contains("Feld 'gibtesnicht' nicht gefunden", ServiceFixture.fehler(antwort));
            }
            finally
            {
                loeschen(sitzung, "-8", aktiv);
                loeschen(sitzung, "-8", archiv);
            }
        }

        [Fact]
        public void saveRecord_schreibschutzSitzungUndObjektgruppeAbgelehnt()
        {
            var anmeldung = lies($"login?IDDatabase={s.datenordner()}&eMail={ServiceFixture.BenutzerEMail}&password={ServiceFixture.BenutzerKennwort}&IDDevice=Lesegeraet&schreibschutz=true");
            string sitzung = merken((string)anmeldung["idsitzung"]);
            Assert.True((bool)anmeldung["schreibschutz"]);
            Assert.False((bool)lies($"getObject?IDSitzung={sitzung}&IDObject=96357322")["write_right"]);
            Assert.Contains("Speichern nicht möglich. Sie haben nur Lesen-Zugriff. (Schreibschutz beim Login)", ServiceFixture.text(speichern(sitzung, "96357322", "", new { name = "x" })));
            Assert.Contains("Sie haben nur Lesen-Zugriff", ServiceFixture.text(einstellung(sitzung, "setPreference", "x", "user", "typText", "x")));

            // Datensätze gehören zu einem Objekt, nicht zu einer Objektgruppe
            Assert.Contains("Unerwartete Objekt-Gruppe", ServiceFixture.text(speichern(benutzerSitzung(), "-6", "", new { name = "x" })));
        }

        [Fact]
        public void einstellungen_setzenUndLesenJeTyp()
        {
            string sitzung = benutzerSitzung();
            Assert.Equal(JTokenType.Null, ergebnis(einstellung(sitzung, "setPreference", "DatenApiTest.farbe", "user", "typText", "blau")).Type);
            Assert.Equal("blau", (string)ergebnis(einstellung(sitzung, "getPreference", "DatenApiTest.farbe", "user", "typText")));
            ergebnis(einstellung(sitzung, "setPreference", "DatenApiTest.anzahl", "system", "typGanzeZahl", "42"));
            Assert.Equal("42", (string)ergebnis(einstellung(sitzung, "getPreference", "DatenApiTest.anzahl", "system", "typGanzeZahl")));
            // dieselbe ID als user und global: jeder Typ behält seinen eigenen Wert
            ergebnis(einstellung(sitzung, "setPreference", "DatenApiTest.ansicht", "user", "typText", "liste"));
            ergebnis(einstellung(sitzung, "setPreference", "DatenApiTest.ansicht", "global", "typText", "kacheln"));
            Assert.Equal(new[] { "liste", "kacheln" }, new[] { "user", "global" }.Select(t => (string)ergebnis(einstellung(sitzung, "getPreference", "DatenApiTest.ansicht", t, "typText"))));

            // application: vom Admin gesetzt, ohne Sitzung mit dem Datenordner lesbar; ein unbekannter Datenordner gibt null
            ergebnis(einstellung(sitzung, "setPreference", "DatenApiTest.titel", "application", "typText", "Portal"));
            Assert.Equal("Portal", (string)lies($"getPreference?IDPreference=DatenApiTest.titel&typ=application&datatype=typText&IDDatabase={s.datenordner()}"));
            Assert.Equal(JTokenType.Null, lies("getPreference?IDPreference=DatenApiTest.titel&typ=application&datatype=typText&IDDatabase=unbekannt").Type);
        }

        [Fact]
        public void rechte_benutzerOhneAdminsSiehtUndSchreibtNurErlaubtes()
        {
            string chef = benutzerSitzung(), db = s.datenordner();
            // eine Gruppe unter standard: das Telefon der Adressen verboten, den Ort nur lesen; ein Mitarbeiter und sein Benutzer darin
            string gruppe = anlegen(chef, "groups", new { name = "Sachbearbeiter", IDparent_user_group = "standard" });
            string recht = anlegen(chef, "propertyRights", new { idGroup = gruppe, idObject = "-6", IDProperty = "adressen.telefon1", rightRead = 0, rightWrite = 0 });
            string ortLesen = anlegen(chef, "propertyRights", new { idGroup = gruppe, idObject = "-6", IDProperty = "adressen.ort", rightRead = 1, rightWrite = 0 });
            string adresse = anlegen(chef, "253453361", new { name = "Sachbearbeiter", eMail = SbEMail });
            string benutzer = anlegen(chef, "users", new { name = "Sachbearbeiter", email = SbEMail, IDAdresse = adresse, IDparent_user_group = gruppe, touchVollversion = true, keinBenutzerFilter = true, status = 2 });
            try
            {
                // das Kennwort vergibt der Benutzer über die Kennwort-Zurücksetzung
                using (var smtp = new SmtpEmpfaenger())
                {
                    smtp.einstellen(s.service.actSystemPreferences);
                    lies($"startChangePassword?IDDatabase={db}&eMail={SbEMail}");
                    string code = Regex.Match(smtp.warteAufMail(), "<b>(\\w+)</b>").Groups[1].Value;
                    lies($"endChangePassword?IDDatabase={db}&eMail={SbEMail}&password={SbKennwort}&key={code}&IDDevice=SbGeraet");
                }
                string sb = merken((string)ergebnis(s.benutzerLogin(SbEMail, SbKennwort, "SbGeraet"))["idsitzung"]);

                // Objekte der Gruppe admins: nicht lesbar, auch nicht mit eigener Selektion, nicht beschreibbar
                Assert.False((bool)lies($"getObject?IDSitzung={sb}&IDObject=users")["read_right"]);
                Assert.Empty(lies($"loadRecords?IDSitzung={sb}&IDObject=users&felder=*&sel={sel("1=1 OR 1=1")}&sort=&maxRecords=0&klartext=false&arcAuswahl=0"));
                Assert.Contains("Sie besitzen nicht die notwendigen Rechte, um den Datensatz einzufügen!", ServiceFixture.text(speichern(sb, "vorlagen", "", new { name = "x" })));

                // die verbotene Eigenschaft fehlt, die nur lesbare ist schreibgeschützt
                var eigenschaften = lies($"getProperties?IDSitzung={sb}&IDObject=96357322");
                Assert.DoesNotContain(eigenschaften, p => (string)p["bound_on"] == "telefon1");
                Assert.True((bool)eigenschaften.Single(p => (string)p["bound_on"] == "ort")["schreibschutz"]);
                Assert.Contains("Feld 'telefon1' nicht gefunden", ServiceFixture.text(speichern(sb, "96357322", "", new { name = "x", telefon1 = "123" })));
                Assert.Contains("Sie besitzen nicht die notwendigen Rechte, um 'Ort' zu ändern!", ServiceFixture.text(speichern(sb, "96357322", "", new { name = "x", ort = "Bonn" })));

                // Einstellungen der Typen system und application nur für admins
                Assert.Contains("Zugriff auf die System-Einstellungen nur für Admins erlaubt", ServiceFixture.text(einstellung(sb, "getPreference", "x", "system", "typText")));
                Assert.Contains("Änderung der System-Einstellungen nur für Admins erlaubt", ServiceFixture.text(einstellung(sb, "setPreference", "x", "application", "typText", "x")));

                // geänderte Rechte wirken erst nach clearCache
                loeschen(chef, "propertyRights", recht);
                recht = null;
                Assert.DoesNotContain(lies($"getProperties?IDSitzung={sb}&IDObject=96357322"), p => (string)p["bound_on"] == "telefon1");
                Assert.Equal(JTokenType.Null, lies("clearCache?IDSitzung=" + chef).Type);
                Assert.Contains(lies($"getProperties?IDSitzung={sb}&IDObject=96357322"), p => (string)p["bound_on"] == "telefon1");

                // ohne Vatergruppe gehört der Benutzer nach clearCache keiner Gruppe mehr an
                ergebnis(speichern(chef, "users", benutzer, new { IDparent_user_group = (string)null }));
                lies("clearCache?IDSitzung=" + chef);
                Assert.False((bool)lies($"getObject?IDSitzung={sb}&IDObject=96357322")["read_right"]);
            }
            finally
            {
                if (recht != null) loeschen(chef, "propertyRights", recht);
                loeschen(chef, "propertyRights", ortLesen);
                loeschen(chef, "users", benutzer);
                loeschen(chef, "253453361", adresse);
                loeschen(chef, "groups", gruppe);
            }
        }
    }
}
