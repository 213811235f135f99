using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace garmeTo.Tests
{
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    // Der Service im Testprozess, gestartet wie garmeToService.OnStart, auf freien Loopback-Ports.
    // Einstellungen in config.db neben garmeTo.dll (InstallPfad), wie sie das Konfigurationsprogramm setzt.
    public class ServiceFixture : IDisposable
    {
        public const string AdminKennwort = "Admin-Kennwort-1";
        public static readonly byte[] IconBytes = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };
        private static readonly Dictionary<string, byte[]> webAppDateien = new Dictionary<string, byte[]>
        {
            { "index.html", Encoding.UTF8.GetBytes("<html>Startseite</html>") }, { "seite.html", Encoding.UTF8.GetBytes("<p>Seite</p>") }, { "logo.png", IconBytes }
        };

        public readonly int port;
        public readonly HttpClient client;
        private readonly string webAppOrdner;

        public ClassService service => ModulServiceEx.actService;

        public ServiceFixture()
        {
            Environment.CurrentDirectory = ModulSystem.InstallPfad();
            webAppOrdner = ModulServerInterfaceHtml.getWebTouchOrdner(true);
            // ohne /developerFolder im Testprozess: relativer Ordner aBWebApp im aktuellen Verzeichnis. Die Dateien liegen unter
            // dem Pfad, den doProvideFile bildet (Ordner + '\' + Datei): File.Exists setzt unter Mono das '\' eines relativen
            // Pfads nicht um, es sucht den Namen wörtlich; File.Move legt ihn so an (unter Windows: die Datei im Ordner)
            Directory.CreateDirectory(webAppOrdner);
            foreach (var datei in webAppDateien)
            {
                File.WriteAllBytes(datei.Key + ".neu", datei.Value);
                File.Delete(webAppOrdner + @"\" + datei.Key);
                File.Move(datei.Key + ".neu", webAppOrdner + @"\" + datei.Key);
            }

            var ports = new[] { new TcpListener(IPAddress.Loopback, 0), new TcpListener(IPAddress.Loopback, 0) };
            foreach (var p in ports) p.Start();
            port = ((IPEndPoint)ports[0].LocalEndpoint).Port;
            int portHttps = ((IPEndPoint)ports[1].LocalEndpoint).Port;
            foreach (var p in ports) p.Stop();

            using (var einstellungen = ClassServiceEinstellungen.getEinstellungen(ModulSystem.InstallPfad()))
            {
                einstellungen.setPreference("porthttp", port);
                einstellungen.setPreference("porthttps", portHttps);
                einstellungen.setPreference("hostintern", "127.0.0.1");
                einstellungen.setPreference("admin_kennwort", ModulString.sha512HashBerechnen(AdminKennwort));
            }

            // Testlizenz (Abschnitte wie in ModulDatenordner.getLizenzInfos): Vollversion mit 5 Arbeitsplätzen
            var lizenz = new ClassParameter();
            lizenz.setPara(ModulDatenordner.lizenzDatenAbschnitt, "ProgrammTyp", ModulDatentypen.dbFeldTyp.typGanzeZahl, (int)ModulDatenordner.typTouch.touchVollversion);
            lizenz.setPara(ModulDatenordner.lizenzDatenAbschnitt, "kundennummer", ModulDatentypen.dbFeldTyp.typText, "4711");
            lizenz.setPara(ModulDatenordner.lizenzDatenAbschnitt, "seriennummer", ModulDatentypen.dbFeldTyp.typText, "TEST-0001");
            lizenz.setPara(ModulDatenordner.lizenzAPsAbschnitt + "1", "Anzahl", ModulDatentypen.dbFeldTyp.typGanzeZahl, 5);

            // wie /appDebug=true: die Web-App kommt aus dem Ordner statt aus aBWebApp.zip
            ModulServiceEx.actService = new ClassServiceEx(lizenz) { actIsDebug = true };
            ModulServiceEx.actService.start();

            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
        }

        public HttpResponseMessage get(string pfad) => client.GetAsync(pfad).Result;

        public static string text(HttpResponseMessage antwort) => antwort.Content.ReadAsStringAsync().Result;

        // Statuszeile und Inhalt einer Fehlerantwort (setErrorResponse schreibt die Meldung in beide)
        public static string fehler(HttpResponseMessage antwort) => antwort.ReasonPhrase + " " + text(antwort);

        public HttpResponseMessage adminLogin(string kennwort) => get("administration/login?password=" + Uri.EscapeDataString(kennwort));

        // meldet den Service-Administrator an und gibt die Sitzungs-ID zurück
        public string adminSitzung()
        {
            var antwort = adminLogin(AdminKennwort);
            Assert.Equal(HttpStatusCode.OK, antwort.StatusCode);
            return JsonConvert.DeserializeObject<string>(text(antwort));
        }

        public const string Datenordner = "Testkunde", BenutzerEMail = "chef@kunde.example", BenutzerKennwort = "Benutzer-Kennwort-1";
        private bool datenordnerAngelegt;

        // legt den Datenordner Testkunde einmal über createDatabase an (mit dem Benutzer BenutzerEMail) und gibt seine ID zurück
        public string datenordner()
        {
            lock (this)
            {
                if (!datenordnerAngelegt)
                {
                    var antwort = get($"administration/createDatabase?IDSitzung={adminSitzung()}&IDAdresse={Datenordner}&EMail={BenutzerEMail}&passwordHash={ModulString.sha512HashBerechnen(BenutzerKennwort)}");
                    Assert.True(antwort.StatusCode == HttpStatusCode.OK, fehler(antwort));
                    datenordnerAngelegt = true;
                }
            }
            return Datenordner;
        }

        public HttpResponseMessage benutzerLogin(string eMail = BenutzerEMail, string kennwort = BenutzerKennwort, string geraet = "Testgeraet") =>
            get($"login?IDDatabase={datenordner()}&eMail={Uri.EscapeDataString(eMail)}&password={Uri.EscapeDataString(kennwort)}&IDDevice={geraet}");

        // meldet den Benutzer des Datenordners an und gibt die Sitzungs-ID zurück
        public string benutzerSitzung()
        {
            var antwort = benutzerLogin();
            Assert.True(antwort.StatusCode == HttpStatusCode.OK, fehler(antwort));
            return (string)JObject.Parse(text(antwort))["idsitzung"];
        }

        public void Dispose()
        {
            client.Dispose();
            ModulServiceEx.actService.close();
            ModulServiceEx.actService = null;
            File.Delete(Path.Combine(ModulSystem.InstallPfad(), "config.db"));
            if (Directory.Exists(Path.Combine(ModulSystem.InstallPfad(), "Datenordner")))
                Directory.Delete(Path.Combine(ModulSystem.InstallPfad(), "Datenordner"), true);
            foreach (string datei in webAppDateien.Keys)
                File.Delete(webAppOrdner + @"\" + datei);
            Directory.Delete(webAppOrdner, true);
        }
    }
}
