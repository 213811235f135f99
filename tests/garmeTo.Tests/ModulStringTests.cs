using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace garmeTo.Tests
{
    public class ModulStringTests
    {
        [Fact]
        public void getOption_liestOptionenDerKommandozeile()
        {
            // eine Kommandozeile wie die von velveMex (ModulSetup.startUpdate): Werte mit und ohne Anführungszeichen, Pfade mit Leerzeichen
            string cmd = "\"C:\\Program Files\\x\\velveMex.exe\" /installpath=C:\\Program Files\\garmeTo /kundennummer=123 /quiet=1 /Quiet=0 /nextAppArguments=/inEinstellungenSpringen=1 /logfile=\"C:\\a b\\velveMex.log\"";
            Assert.Equal("C:\\Program Files\\garmeTo", ModulString.getOption(cmd, "installpath"));
            Assert.Equal("123", ModulString.getOption(cmd, "kundennummer"));
            Assert.Equal("1", ModulString.getOption(cmd, "quiet"));   // die erste gewinnt, Groß-/Kleinschreibung egal
            Assert.Equal("/inEinstellungenSpringen=1", ModulString.getOption(cmd, "nextAppArguments"));
            Assert.Equal("C:\\a b\\velveMex.log", ModulString.getOption(cmd, "logfile"));
            Assert.Equal("", ModulString.getOption(cmd, "autoStart"));
            Assert.Equal("true", ModulString.getOption("/usr/lib/mono/4.5/mono-service.exe garmeToServiceWindowsDienst.exe /appDebug=true", "APPDEBUG"));
        }

        [Fact]
        public void sha512_gleicheEingabeGleicherHash()
        {
            string hash = ModulString.sha512HashBerechnen("geheim");
            Assert.Equal(hash, ModulString.sha512HashBerechnen("geheim"));
            Assert.NotEqual(hash, ModulString.sha512HashBerechnen("Geheim"));
            Assert.Equal(128, hash.Length);   // ClassKodierung schneidet Schlüssel und IV aus den ersten 48 Zeichen
            Assert.Equal("Text", new ClassKodierung().decrypt(new ClassKodierung().crypt("Text", "pw"), "pw"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void rfc2898_neuesSaltUndPruefungWieClassDatenordner(bool saltHex)
        {
            string salt = "";
            string hash = ModulString.rfc2898HashBerechnen("geheim", ref salt, saltHex);
            Assert.NotEqual("", salt);
            // ClassDatenordner.checkPassword übergibt salt.Length == 32 als Flag
            string gespeichertesSalt = salt;
            Assert.Equal(hash, ModulString.rfc2898HashBerechnen("geheim", ref gespeichertesSalt, gespeichertesSalt.Length == 32));
            Assert.NotEqual(hash, ModulString.rfc2898HashBerechnen("falsch", ref gespeichertesSalt, gespeichertesSalt.Length == 32));
            string anderesSalt = "";
            Assert.NotEqual(hash, ModulString.rfc2898HashBerechnen("geheim", ref anderesSalt, saltHex));
        }

        [Fact]
        public void returnsKodieren_wertBleibtEineZeileUndKommtZurueck()
        {
            string text = "Zeile 1\r\nZeile\t2";
            string kodiert = text;
            ModulString.returnsKodieren(ref kodiert, false, true);
            Assert.DoesNotContain("\n", kodiert);
            Assert.DoesNotContain("\t", kodiert);
            ModulString.returnsKodieren(ref kodiert, true, true);
            Assert.Equal(text, kodiert);

            var para = new ClassParameter();
            para.setPara("a", "b", ModulDatentypen.dbFeldTyp.typText, "x\r\ny");
            Assert.Equal("x\r\ny", new ClassParameter(para.getParaString()).getPara("a", "b", ModulDatentypen.dbFeldTyp.typText, null));
        }

        [Fact]
        public void vbFunktionen_sindEinsBasiert()
        {
            Assert.Equal(3, ModulString.StringsInStr("ab\tc", "\t"));
            Assert.Equal(0, ModulString.StringsInStr("abc", "\t"));
            Assert.Equal("ab", ModulString.StringsLeft("ab\tc", 2));
            Assert.Equal("c", ModulString.StringsMid("ab\tc", 4));
            Assert.Equal("", ModulString.StringsMid("ab\t", 4));
            Assert.Equal("b.txt", ModulDatei.getName(@"C:\a\b.txt"));   // über lastInStr
            Assert.Equal(@"C:\a", ModulDatei.cutName(@"C:\a\b.txt"));
            Assert.Equal("txt", ModulDatei.getExtension(@"C:\a\b.txt"));
            Assert.Equal(@"System\MaxHistorie", ModulString.stringsVerketten(@"\", new[] { "", "System", "MaxHistorie" }));
        }

        [Fact]
        public void moveOrdner_loeschtNurWasVerschobenWurde()
        {
            string von = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), nach = von + "_ziel";
            try
            {
                Directory.CreateDirectory(Path.Combine(von, "unter"));
                File.WriteAllText(Path.Combine(von, "a.txt"), "a");
                File.WriteAllText(Path.Combine(von, "b.log"), "b");
                File.WriteAllText(Path.Combine(von, "unter", "c.txt"), "c");
                // nur *.txt, ohne Unterordner: b.log und unter bleiben im Ursprungsordner
                ModulDatei.moveOrdner(von, nach, "*.txt", false);
                Assert.True(File.Exists(Path.Combine(nach, "a.txt")));
                Assert.Equal("b", File.ReadAllText(Path.Combine(von, "b.log")));
                Assert.Equal("c", File.ReadAllText(Path.Combine(von, "unter", "c.txt")));
                // abgebrochen, bevor der Unterordner verschoben war: seine Datei bleibt (Fortschritt ohne den Konstruktor mit WPF-Typen)
                var abbruch = (ClassFortschritt)FormatterServices.GetUninitializedObject(typeof(ClassFortschritt));
                abbruch.actAbbruch = true;
                ModulDatei.moveOrdner(von, nach, "*.txt", true, abbruch);
                Assert.Equal("c", File.ReadAllText(Path.Combine(von, "unter", "c.txt")));
            }
            finally
            {
                foreach (string ordner in new[] { von, nach })
                    if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
            }
        }

        [Fact]
        public void konvertBytes_liestAnsiIniMitCrLf()
        {
            byte[] ini = Encoding.GetEncoding(1252).GetBytes("[anmeldung]\r\nserver=Müller\r\n");
            var para = new ClassParameter(ModulString.bytesToString(ModulString.konvertBytes(ini)));
            Assert.Equal("Müller", para.getPara("anmeldung", "server", ModulDatentypen.dbFeldTyp.typText, null));
        }

        [Fact]
        public void insertLog_schreibtTextUndFehlerInDieDatei()
        {
            string datei = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            try
            {
                ModulMsg.insertLog("Service wird gestartet...", datei, false);
                ModulMsg.insertLog(new Exception("außen", new InvalidOperationException("innen")), datei, false, true);
                string log = File.ReadAllText(datei);
                Assert.Contains("Service wird gestartet...", log);
                Assert.Contains("außen", log);
                Assert.Contains("System.InvalidOperationException: innen", log);
                Assert.Equal("außen" + Environment.NewLine + "innen", ModulMsg.msg(new Exception("außen", new Exception("innen")), false));
            }
            finally
            {
                File.Delete(datei);
            }
        }

        [Fact]
        public void sendMail_gibtDieAngehaengteLogDateiWiederFrei()
        {
            string datei = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".log");
            try
            {
                ModulMsg.insertLog("vor dem Versand", datei);
                using (var smtp = new SmtpEmpfaenger())
                {
                    var einstellungen = new ClassEMailEinstellungen { actEMailAbsender = "service@service.example", actSMTPHost = "127.0.0.1", actSMTPPort = smtp.port, actSMTPSSL = false };
                    ModulEMail.sendMail(einstellungen, "admin@kunde.example", "", "", "Systemnachricht", "", "Log im Anhang", new[] { datei });
                    Assert.Contains("filename=" + Path.GetFileName(datei), smtp.warteAufMail());
                }
                ModulMsg.insertLog("nach dem Versand", datei);   // wie ClassLetsEncryptClient.log nach der Systemnachricht
                Assert.Contains("nach dem Versand", File.ReadAllText(datei));
            }
            finally
            {
                File.Delete(datei);
            }
        }

        [Fact]
        public void sendMail_ccUndBccMitSemikolonGetrennt()
        {
            using (var smtp = new SmtpEmpfaenger())
            {
                var einstellungen = new ClassEMailEinstellungen { actEMailAbsender = "service@service.example", actSMTPHost = "127.0.0.1", actSMTPPort = smtp.port, actSMTPSSL = false };
                ModulEMail.sendMail(einstellungen, "admin@kunde.example", "anna@kunde.example;bert@kunde.example", "chef@kunde.example;dora@kunde.example;", "Rundmail", "", "Text");
                Assert.Contains("anna@kunde.example, bert@kunde.example", smtp.warteAufMail());
            }
        }
    }
}
