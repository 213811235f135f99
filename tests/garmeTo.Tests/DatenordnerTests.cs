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

                var fehler = Assert.Throws<ClassHttpException>(() => datenordner.getUserAndCheckPassword("chef@example.org", "falsch"));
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
        public void saveRecordEx_autowertNurFuerLeeresFeld()
        {
            var liste = datenordnerAnlegen("kunde3", out var einstellungen);
            using (einstellungen)
            using (var zugriff = liste.getDatenordnerZugriff("kunde3"))
            {
                var datenordner = zugriff.actDatenordner;
                var db = datenordner.actDb;
                db.execute("CREATE TABLE auto_values(system_id nvarchar(50) NOT NULL, next_number int, Mask nvarchar(50), PRIMARY KEY ([system_id] ASC))", true);
                db.execute("INSERT INTO auto_values(system_id, next_number, Mask) VALUES ('dokNr', 7, 'D-#')", false);
                db.execute("UPDATE apiproperties SET id_auto_value='dokNr' WHERE system_id='dokumente.typ'", false);
                benutzerAnlegen(datenordner, "chef@example.org", ModulGroups.adminsGroup);
                var chef = datenordner.getUserAndCheckPassword("chef@example.org", "geheim");

                // ein angegebener Wert bleibt, nur das leere Feld bekommt den nächsten Autowert
                var eigener = new ClassDbRecord();
                eigener.setValue("typ", "D-1");
                string id1 = ModulData.saveRecordEx(chef, "-8", "", eigener);
                var ohne = new ClassDbRecord();
                ohne.setValue("info", "ohne Typ");
                string id2 = ModulData.saveRecordEx(chef, "-8", "", ohne);
                Assert.Equal(new[] { "D-1", "D-7" }, new[] { id1, id2 }.Select(id => db.dLookup("data_dokumente", "typ", id)));
                Assert.Equal(8, ModulDatentypen.nzInt(db.dLookup("auto_values", "next_number", "dokNr")));
            }
        }

        [Fact]
        public void systemTabellenAktualisieren_ableitungUndGruppeMitDatensatztyp()
        {
            var liste = datenordnerAnlegen("kunde4", out var einstellungen);
            using (einstellungen)
            using (var zugriff = liste.getDatenordnerZugriff("kunde4"))
            {
                // die Ableitung users bindet wie ihre Objektgruppe usersGroups ein Feld an system_recordTyp
                initDb.execute("INSERT INTO apiproperties(system_id, system_idobject, system_recordTyp, idObject, sort, name, bound_on, datatype_database) " +
                    "VALUES ('users.system_recordTyp', 'properties', 1, 'users', 909, 'Datensatztyp', 'system_recordTyp', 2)", false);
                ModulDbUpdate.garmeToSystemTabellenAktualisieren(zugriff.actDatenordner.actDb, initDb, null, true, false, true);
                Assert.NotNull(zugriff.actDatenordner.actDb.loadRecord("apiproperties", "users.system_recordTyp", "system_id"));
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
