using System;
using System.IO;
using System.Linq;
using Xunit;

namespace garmeTo.Tests
{
    // Init-Datenbank (beim Build aus 003_garmeTo/Daten/aBDatabaseInit.sql erzeugt), Datenordner daraus anlegen und öffnen
    public class DatenordnerTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "garmeToDatenordner_" + Guid.NewGuid().ToString("N"));
        private readonly ClassDatenbank initDb;

        public DatenordnerTests()
        {
            // mit einer Kopie arbeiten: ClassDbUpdate schreibt beim Laden der Objekte in die Datenbank
            Directory.CreateDirectory(ordner);
            File.Copy(Path.Combine(ModulSystem.InstallPfad(), ModulDatenordner.InitDatenbank), Path.Combine(ordner, ModulDatenordner.InitDatenbank));
            initDb = ModulDatenbank.getDatenbank(ModulDatenordner.getInitDatenbank(ordner), 120);
            initDb.open(10);
        }

        public void Dispose()
        {
            initDb.close();
            Directory.Delete(ordner, true);
        }

        // legt den Datenordner an (Pfad wie im Code mit '\', MONO_IOMAP) und registriert ihn in einer eigenen config.db
        private ClassDatenordnerList datenordnerAnlegen(string id, out ClassServiceEinstellungen einstellungen)
        {
            string pfad = ordner + @"\" + id;
            ModulDatenordner.datenordnerAnlegen(pfad, ordner + @"\" + ModulDatenordner.InitDatenbank, "", "id-data-" + id);
            einstellungen = ClassServiceEinstellungen.getEinstellungen(ordner);
            einstellungen.saveDb(new ClassDbAnmeldung(pfad, ClassDbAnmeldung.typAnmeldung.sqlite, id), true);
            return new ClassDatenordnerList(einstellungen, initDb, ModulDatenordner.typTouch.keineLizenz);
        }

        private static ClassDbRecord benutzerAnlegen(ClassDatenordner datenordner, string eMail, string gruppe)
        {
            var benutzer = ModulGroups.createGroupUserEx(eMail, eMail, "geheim", null, false, true, gruppe);
            benutzer.setValue("status", ModulDatenordner.typUserStatus.freigeschaltet);
            ModulData.saveRecordIntern(datenordner.actDb, "APIGroups", benutzer, true);
            return benutzer;
        }

        [Fact]
        public void initDatenbank_tabellenPassenZuDenEigenschaften()
        {
            Assert.NotNull(ModulImport.getApiVersion(initDb));
            // jedes Objekt laden: ClassDbUpdate gleicht die Tabelle mit den Eigenschaften ab (ALTER COLUMN bei Abweichung scheitert unter SQLite); Objekte ohne Tabelle bleiben ohne Version
            var datenordner = new ClassDatenordner("", initDb, ClassDbAnmeldung.typAnmeldung.sqlite, ordner, false);
            foreach (ClassDbRecord objekt in initDb.loadRecords("apiobjects", "system_delete_at IS NULL", "system_id"))
                datenordner.getObject(ModulDatentypen.nzStr(objekt.getValue("system_id")));
            Assert.Empty(initDb.loadRecords("apiobjects", "version_database IS NULL AND table_name IS NOT NULL", "system_id"));
            Assert.Equal(new[] { "preferencesAdmins", "preferencesApplication", "preferencesGlobal", "preferencesPropertyDescription", "preferencesSystem", "preferencesUsers" },
                datenordner.getObject("preferencesBasis").getAlleAbleitungen().Keys.OrderBy(k => k, StringComparer.Ordinal));
        }

        [Fact]
        public void datenordnerAnlegen_oeffnenUndAnmelden()
        {
            var liste = datenordnerAnlegen("kunde1", out var einstellungen);
            using (einstellungen)
            using (var zugriff = liste.getDatenordnerZugriff("kunde1"))
            {
                var datenordner = zugriff.actDatenordner;
                Assert.Equal("id-data-kunde1", datenordner.actIDData);
                benutzerAnlegen(datenordner, "chef@example.org", ModulGroups.adminsGroup);
                benutzerAnlegen(datenordner, "kunde@example.org", ModulGroups.kundenportalGroup);
                // das Kennwort liegt als Hash mit Salt vor (wie nach der Kennwort-Zurücksetzung), die Anmeldung liest es
                Assert.NotEqual("", ModulDatentypen.nzStr(datenordner.actDb.dLookupSel("APIGroups", "salt", "email='chef@example.org'")));

                var chef = datenordner.getUserAndCheckPassword("CHEF@example.org", "geheim");
                Assert.True(chef.istAdmin());
                Assert.True(chef.istMitglied("standard"));   // admins erben die Rechte der Standard-Gruppe
                Assert.True(ModulObjectRight.getObjectRight(chef, datenordner.getObject("-6"), ClassRight.typRechteTyp.read).istErlaubt());
                var kunde = datenordner.getUserAndCheckPassword("kunde@example.org", "geheim");
                Assert.False(ModulObjectRight.getObjectRight(kunde, datenordner.getObject("-6"), ClassRight.typRechteTyp.read).istErlaubt());

                // Datensatz über die Rechte laden: Kennwortfelder werden nicht ausgeliefert
                var benutzer = ModulData.loadRecordsEx(chef, "users", "*", "email='chef@example.org'", "", 0, false, false, false);
                Assert.Equal("chef@example.org", benutzer.Single().getValue("email"));
                Assert.False(benutzer.Single().existFeld("password"));

                chef.noteLogin();
                Assert.Single(datenordner.actDb.loadRecords("user_logins", "IDBenutzer=" + datenordner.actDb.objToSqlConst(chef.actID)));
                Assert.Contains("{device}", ModulDatenordner.getVorlage(datenordner, "NewDevice"));

                var fehler = Assert.Throws<MiteRia>(() => datenordner.getUserAndCheckPassword("chef@example.org", "falsch"));
                Assert.Contains("Noch 4 Versuche", fehler.Message);
            }
        }

        [Fact]
        public void saveDb_ohneIdUeberschreibtKeinenEingetragenenDatenordner()
        {
            using (var einstellungen = ClassServiceEinstellungen.getEinstellungen(ordner))
            {
                // mehr Datenordner ohne ID, als es Zufallszahlen von 0 bis 99 gibt
                for (int i = 0; i < 101; i++)
                    einstellungen.saveDb(new ClassDbAnmeldung(ordner + @"\ordner" + i, ClassDbAnmeldung.typAnmeldung.sqlite, null), false);
                Assert.Equal(101, einstellungen.getDbCount());
            }
        }

        [Fact]
        public void datenordner_fehlendeTabelleLegtClassDbUpdateAusDenEigenschaftenAn()
        {
            var liste = datenordnerAnlegen("kunde2", out var einstellungen);
            using (einstellungen)
            using (var zugriff = liste.getDatenordnerZugriff("kunde2"))
            {
                var db = zugriff.actDatenordner.actDb;
                db.execute("DROP TABLE apidevices", true);
                db.execute("UPDATE apiobjects SET version_database=NULL WHERE system_id='devices'", false);

                var datenordner = new ClassDatenordner("kunde2", db, ClassDbAnmeldung.typAnmeldung.sqlite, "", false);
                datenordner.getObject("devices");
                ModulRegistration.updateDevice(datenordner, "benutzer1", "geraet1", "127.0.0.1", "Test", true);
                Assert.True(ModulDatenordner.deviceIstVerifiziert(datenordner.findDevice("benutzer1", "geraet1")));
            }
        }

        [Fact]
        public void datenordnerAnlegen_nichtLeererOrdner_wirdAbgelehnt()
        {
            string pfad = ordner + @"\belegt";
            Directory.CreateDirectory(Path.Combine(ordner, "belegt"));
            File.WriteAllText(Path.Combine(ordner, "belegt", "datei.txt"), "x");
            var fehler = Assert.Throws<Exception>(() => ModulDatenordner.datenordnerAnlegen(pfad, ordner + @"\" + ModulDatenordner.InitDatenbank, "", "x"));
            Assert.Contains("nicht leer", fehler.Message);
        }
    }
}
