using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace garmeTo.Tests
{
    // SQLite-Datenbank über die Klassen des Projekts (mit Password=, SQLite3MC)
    public class ClassSQLiteDatenbankTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "garmeToSQLite_" + Guid.NewGuid().ToString("N"));
        private readonly ClassSQLiteDatenbank db;

        public ClassSQLiteDatenbankTests()
        {
            Directory.CreateDirectory(ordner);
            string datei = Path.Combine(ordner, "test.db");
            ModulSQLiteDatenbank.createLeereDb(datei);
            db = new ClassSQLiteDatenbank(10, 10, datei, "kennwort");
            db.open();
        }

        public void Dispose()
        {
            db.close();
            Directory.Delete(ordner, true);
        }

        [Fact]
        public void getdate_liefertOrtszeitUndFiltertWieModulGroups()
        {
            string jetzt = ModulDatentypen.nzStr(db.dLookupSel("", "getdate()"));
            DateTime wert = DateTime.ParseExact(jetzt, "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            Assert.True(Math.Abs((wert - DateTime.Now).TotalMinutes) < 1);

            db.createTable("gruppen", "system_id");
            db.addColumn("gruppen", "Ablauf", db.getSQLDatentyp(ModulDatentypen.dbFeldTyp.typDatumUhrzeit));
            foreach (var (id, ablauf) in new (string, object)[] { ("abgelaufen", DateTime.Now.AddMinutes(-5)), ("offen", DateTime.Now.AddMinutes(5)), ("ohne", null) })
            {
                var rec = new ClassDbRecord();
                rec.setValue("system_id", id);
                rec.setValue("Ablauf", ablauf);
                db.update("gruppen", "system_id", rec, true);
            }
            // so schreiben es ModulGroups / garmeTo_Rechte (SQL-Server-Schreibweise getDate())
            var ids = db.loadRecords("gruppen", "Ablauf is NULL OR Ablauf > getDate()", "system_id", "system_id").Select(r => ModulDatentypen.nzStr(r.getValue("system_id")));
            Assert.Equal(new[] { "offen", "ohne" }, ids);
        }

        [Fact]
        public void sqlDateTime_millisekundenSortierenWieDieZeit()
        {
            db.createTable("zeiten", "system_id");
            db.addColumn("zeiten", "Zeitpunkt", db.getSQLDatentyp(ModulDatentypen.dbFeldTyp.typDatumUhrzeit));
            DateTime basis = new DateTime(2024, 2, 3, 14, 5, 9);
            foreach (var (id, ms) in new[] { ("spaeter", 500), ("frueher", 7) })
                db.insert("zeiten", "system_id,Zeitpunkt", "'" + id + "'," + db.sqlDateTime(basis.AddMilliseconds(ms)));
            var ids = db.loadRecords("zeiten", "", "system_id", "Zeitpunkt").Select(r => ModulDatentypen.nzStr(r.getValue("system_id")));
            Assert.Equal(new[] { "frueher", "spaeter" }, ids);
        }

        [Fact]
        public void changeColumn_stelltDenDatentypUmUndBehaeltDieWerte()
        {
            db.execute("CREATE TABLE spalten (system_id nvarchar(50) NOT NULL, anzahl integer, aktiv bit NOT NULL DEFAULT ((0)), PRIMARY KEY (system_id))", true);
            db.insert("spalten", "system_id,anzahl,aktiv", "'a',3,1");
            Assert.Equal(ModulDatentypen.dbFeldTyp.typGanzeZahl, db.getFeldDatentyp(db.getColumnSchemaData("spalten", "anzahl")));

            // ClassDbUpdate: Ja/Nein nach ganzer Zahl, NOT NULL bleibt
            db.changeColumn("spalten", "aktiv", db.getSQLDatentyp(ModulDatentypen.dbFeldTyp.typGanzeZahl), true);
            Assert.Equal(ModulDatentypen.dbFeldTyp.typGanzeZahl, db.getFeldDatentyp(db.getColumnSchemaData("spalten", "aktiv")));
            Assert.Equal(1, ModulDatentypen.nzInt(db.dLookupSel("spalten", "aktiv", "system_id='a'")));
            db.update("spalten", "aktiv=5", "system_id='a'");
            Assert.Equal(5, ModulDatentypen.nzInt(db.dLookupSel("spalten", "aktiv", "system_id='a'")));
            Assert.Equal(3, ModulDatentypen.nzInt(db.dLookupSel("spalten", "anzahl", "system_id='a'")));
        }

        [Fact]
        public void update_textMitBackslashVorZeilenumbruchBleibtGleich()
        {
            db.createTable("notizen", "system_id");
            db.addColumn("notizen", "text", db.getSQLDatentyp(ModulDatentypen.dbFeldTyp.typMemo));
            string text = "Ordner C:\\Temp\\" + Environment.NewLine + "Datei 'a.txt'";
            var rec = new ClassDbRecord();
            rec.setValue("system_id", "n1");
            rec.setValue("text", text);
            db.update("notizen", "system_id", rec, true);
            Assert.Equal(text, db.dLookupSel("notizen", "text", "system_id='n1'"));
        }

        [Fact]
        public void primaryKey_bleibtUnveraendertUndWirdAlsEindeutigerIndexAngelegt()
        {
            // ClassDbUpdate ändert system_id nur, wenn dropPKConstraints true liefert; SQLite kann den Schlüssel nicht ändern
            db.createTable("mitPK", "system_id");
            Assert.False(db.dropPKConstraints("mitPK", "system_id"));

            db.execute("CREATE TABLE ohnePK (system_id nvarchar(50))", true);
            db.createPrimaryKey("ohnePK", "system_id");
            Assert.True(db.checkIndexVorhanden("ohnePK", "system_id"));
            db.insert("ohnePK", "system_id", "'a'");
            Assert.ThrowsAny<Exception>(() => db.insert("ohnePK", "system_id", "'a'"));
        }
    }
}
