/*
 * Tests the web-facing side of the running service. It covers static files from the web app
 * folder, the icon and HTML fragment operations, how literal URI templates win over the
 * provideFile catch-all, and the administrator login with its failure counter, lock and sessions.
 * Requests go through ServiceFixture.get or the fixture's HttpClient. The start page, seite.html
 * and IconBytes that the checks expect are supplied by the fixture. The lock test sets a new
 * password in finally and logs in again, so later tests in the "Service" collection still have a
 * working administrator.
 */
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmeTo.Tests
{
    // Web-App-Dateien und Administratorzugang über HTTP am laufenden Service
    [Collection("Service")]
    public class AdminZugangTests
    {
        private readonly ServiceFixture s;

        public AdminZugangTests(ServiceFixture fixture)
        {
            s = fixture;
        }

        [Fact]
        public void provideFile_liefertDateiLeitetWurzelUmUndMeldetFehlendeDatei()
        {
            var antwort = s.get("index.html");
            Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
            Assert.Equal("text/html", antwort.Content.Headers.ContentType.MediaType);
            Assert.Equal("<html>Startseite</html>", ServiceFixture.text(antwort));

            // The root path with a query is answered with 302 to index.html, and the query is
            // kept. OriginalString is read because the Location is relative.
            antwort = s.get("?a=1");
            Assert.Equal(HttpStatusCode.Found, antwort.StatusCode);
            Assert.Equal("index.html?a=1", antwort.Headers.Location.OriginalString);

            antwort = s.get("fehlt.html");
            Assert.Equal(HttpStatusCode.NotFound, antwort.StatusCode);
            // A missing file gives 404 with its name in the error text.
            Assert.Contains("Datei 'fehlt.html' nicht gefunden!", ServiceFixture.fehler(antwort));
        }

        [Fact]
        public void getIcon_liefertPng()
        {
            var antwort = s.get("getIcon?icon=logo");
            Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
            Assert.Equal("image/png", antwort.Content.Headers.ContentType.MediaType);
            // Compared byte for byte with the fixture's icon.
            Assert.Equal(ServiceFixture.IconBytes, antwort.Content.ReadAsByteArrayAsync().Result);
        }

        [Fact]
        public void getHTMLFile_liefertSeiteUndLehntPfadMitPunktAb()
        {
            var antwort = s.get("getHTMLFile?datei=seite.html");
            Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
            // The fragment comes back as a JSON string, and ToString of the parsed value gives the
            // raw HTML.
            Assert.Equal("<p>Seite</p>", JToken.Parse(ServiceFixture.text(antwort)).ToString());

            // The file name holds ".." before an encoded slash; the service rejects it with 500
            // and an invalid path message.
            antwort = s.get("getHTMLFile?datei=..%2Fseite.html");
            Assert.Equal(HttpStatusCode.InternalServerError, antwort.StatusCode);
            Assert.Contains("Ungültiger Pfad", ServiceFixture.fehler(antwort));
        }

        [Fact]
        public void literaleTemplatesGehenVorProvideFile()
        {
            // isLoginPossible und getIcon erreichen ihre Operation, ein unbekannter Pfad provideFile (auch unter /administration)
            Assert.Equal("true", ServiceFixture.text(s.get("administration/isLoginPossible")));
            Assert.Equal(HttpStatusCode.OK, s.get("getIcon?icon=logo").StatusCode);
            var antwort = s.get("administration/unbekannt");
            Assert.Equal(HttpStatusCode.NotFound, antwort.StatusCode);
            // The unknown name under /administration falls through to provideFile, which reports
            // it as a missing file.
            Assert.Contains("Datei 'unbekannt' nicht gefunden!", ServiceFixture.fehler(antwort));
        }

        [Fact]
        public void login_falschesKennwortNenntRestversucheRichtigesGibtSitzung()
        {
            string sitzung = s.adminSitzung();   // setzt den Zähler zurück
            Assert.False(string.IsNullOrEmpty(sitzung));

            var antwort = s.adminLogin("falsch");
            // One wrong password leaves 4 attempts, so five are allowed in all.
            Assert.Equal(HttpStatusCode.Unauthorized, antwort.StatusCode);
            Assert.Contains("Ungültiger Benutzer oder ungültiges Kennwort (Noch 4 Versuche)", ServiceFixture.fehler(antwort));

            // die neue Anmeldung beendet die alte Administratorsitzung
            string neu = s.adminSitzung();
            // Each login gives a new session key.
            Assert.NotEqual(sitzung, neu);
            // The earlier administrator session answers Gone.
            Assert.Equal(HttpStatusCode.Gone, s.get("administration/getSitzungen?IDSitzung=" + sitzung).StatusCode);
        }

        [Fact]
        public void login_nachFuenfFehlversuchenGesperrt()
        {
            // A successful login first sets the failure counter back to zero.
            s.adminSitzung();
            try
            {
                // Failures 1 to 4 only answer 401. The fifth attempt below locks the account.
                for (int i = 1; i < 5; i++)
                    Assert.Equal(HttpStatusCode.Unauthorized, s.adminLogin("falsch").StatusCode);
                var antwort = s.adminLogin("falsch");
                Assert.Equal(HttpStatusCode.Unauthorized, antwort.StatusCode);
                Assert.Contains("(Das Administratorkonto wurde gesperrt)", ServiceFixture.fehler(antwort));

                // das Kennwort ist gelöscht: auch das richtige wird nun mit der Sperrmeldung abgewiesen
                antwort = s.adminLogin(ServiceFixture.AdminKennwort);
                // Once locked, even the right password gets 500 instead of 401.
                Assert.Equal(HttpStatusCode.InternalServerError, antwort.StatusCode);
                Assert.Contains("aus Sicherheitsgründen gesperrt", ServiceFixture.fehler(antwort));
                // isLoginPossible now reports false.
                Assert.Equal("false", ServiceFixture.text(s.get("administration/isLoginPossible")));
            }
            finally
            {
                // neues Kennwort vergeben (setzt den Zähler zurück), wie über setServiceSettings
                s.service.actSystemPreferences.setPreference("admin_kennwort", ModulString.sha512HashBerechnen(ServiceFixture.AdminKennwort));
            }
            // Logs in again with the password set in finally.
            s.adminSitzung();
        }

        [Fact]
        public void getSitzungen_enthaeltAdministratorsitzung()
        {
            var sitzungen = JArray.Parse(ServiceFixture.text(s.get("administration/getSitzungen?IDSitzung=" + s.adminSitzung())));
            // Exactly one listed session carries the fixed administrator external ID.
            var admin = Assert.Single(sitzungen, t => (string)t["id"] == ClassApiAdmin.externalIDAdminSitzung);
            Assert.Equal("Service-Administrator", (string)admin["benutzer"]);
        }

        [Fact]
        public void getServiceSettings_liefertEinstellungenUndLizenz()
        {
            var einstellungen = JObject.Parse(ServiceFixture.text(s.get("administration/getServiceSettings?IDSitzung=" + s.adminSitzung())));
            // The HTTP port matches the one the fixture started the service on.
            Assert.Equal(s.port, (int)einstellungen["porthttp"]);
            Assert.Equal("127.0.0.1", (string)einstellungen["hostintern"]);
            Assert.Equal(JTokenType.Null, einstellungen["admin_kennwort_sec"].Type);   // Kennwörter gehen nicht hinaus
            // Customer number and workstation count come from the fixture's license.
            Assert.Equal("4711", (string)einstellungen["lizenz_kundennummer"]);
            Assert.Equal(5, (int)einstellungen["lizenz_aps_info"]);
        }

        [Fact]
        public void logout_beendetSitzung()
        {
            string sitzung = s.adminSitzung();
            // Logout answers 200.
            Assert.Equal(HttpStatusCode.OK, s.get("administration/logout?IDSitzung=" + sitzung).StatusCode);
            var antwort = s.get("administration/getServiceSettings?IDSitzung=" + sitzung);
            Assert.Equal(HttpStatusCode.Gone, antwort.StatusCode);
            // Any later use of the session answers Gone with this message.
            Assert.Contains("Die Sitzung ist abgelaufen", ServiceFixture.fehler(antwort));
            // An unknown session ID is answered the same way.
            Assert.Equal(HttpStatusCode.Gone, s.get("administration/getSitzungen?IDSitzung=unbekannt").StatusCode);
        }

        [Fact]
        public void postOhneContentType_beendetServiceNicht()
        {
            // Monos WebMessageEncoder warf hier im Kanal eine ArgumentNullException, die den Prozess beendete
            var antwort = s.client.PostAsync("administration/testSettingSmtp", new ByteArrayContent(new byte[0])).Result;
            // ByteArrayContent sets no Content-Type, so the request really went out without one.
            Assert.Null(antwort.RequestMessage.Content.Headers.ContentType);
            // The service still answers afterwards.
            Assert.Equal(HttpStatusCode.OK, s.get("administration/isLoginPossible").StatusCode);
        }
    }
}
