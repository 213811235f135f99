using System.Collections.Generic;
using System.Text;
using static garmeTo.ModulDatentypen;
using System.IO;

namespace garmeTo
{
    /// <summary>
    /// Klasse, welche die verbindungsrelevanten Informationen für den Zugriff auf eine Datenbank enthält.
    /// </summary>
    public class ClassDbAnmeldung
    {
        /// <summary>
        /// Der Datenbanktyp, auf den ein Zugriff möglich ist.
        /// </summary>
        public enum typAnmeldung
        {
            /// <summary>
            /// MSSQL-Datenbank
            /// </summary>
            sql = 0,
            /// <summary>
            /// SQLite-Datenbank
            /// </summary>
            sqlite = 2,
            /// <summary>
            /// Datenbanktyp unbekannt
            /// </summary>
            unbekannt = 10,
            /// <summary>
            /// normaler Datenordner: Typ wird aus dem Ordner bestimmt
            /// </summary>
            normal = unbekannt
        }

        /// <summary>
        /// Dateiname mit Anmeldeinformationen, sofern vorhanden.
        /// </summary>
        public const string aBOptions = "aBOptions.ini";

        /// <summary>
        /// Name der SQLite-Standarddatenbank, falls auf ein Datenbank-Datenordner zugegriffen wird, der keine fest verdrahteten Anmeldeinformationen enthält.
        /// </summary>
        /// <remarks>
        /// Die Systemfunktion "Datenbankanmeldung ermitteln" liefert stets Anmeldeinformationen zurück, weshalb ein Standardwert zurückgegeben werden muss, wenn keine vorhanden sind.
        /// </remarks>
        public const string StandardDbNameSQLite = "aBDatabase.db";

        /// <summary>
        /// ID der aktuellen Datenbankanmeldung.
        /// </summary>
        /// <remarks>
        /// Nötig für Vergleiche, die an anderer Stelle zwischen DB-Objekten gemacht werden müssen.
        /// </remarks>
        public string ID;

        /// <summary>
        /// Der Name der Datenbank.
        /// </summary>
        public string name;

        /// <summary>
        /// Der zu ladende Datenbanktyp
        /// </summary>
        public typAnmeldung typ;

        /// <summary>
        /// Wenn die Anmeldung aus der Optionsdatei eines Datenordners geladen wurde, dann true
        /// </summary>
        /// <remarks>
        /// In diesem Fall muss beachtet werden, dass eigene Datenbankauswertungen ausschließlich Lesezugriff auf die Dorbenex-Datenbank haben dürfen.
        /// </remarks>
        public bool istDorbenexDatenordner;

        /// <summary>
        /// Relativer oder absoluter Datapath auf die Dorbenex-Datenbankverzeichnis.
        /// </summary>
        public string datapath;

        /// <summary>
        /// Name der gewünschten Datenbank.
        /// </summary>
        /// <remarks>
        /// Diese darf nur bei Benutzung der eigenen DMS-Datenbank (aBDatabase) angegeben werden.
        /// </remarks>
        public string database;

        /// <summary>
        /// Passwort, welches für Verbindung mit Datenbank benötigt wird.
        /// </summary>
        public string password;

        /// <summary>
        /// Server, auf dem sich die Datenbank befindet.
        /// </summary>
        public string server;

        /// <summary>
        /// Angabe, auf welche Art und Weise der Datenbankzugriff authentifiziert werden soll.
        /// </summary>
        /// <remarks>
        /// Siehe ModulMSSQLDatenbank.typAuthentifizierung
        /// </remarks>
        public ModulMSSQLDatenbank.typAuthentifizierung authentication;

        /// <summary>
        /// Benutzer, der auf die Datenbank zugreift.
        /// </summary>
        public string user;

        /// <summary>
        /// Maximale Anzahl der Sessions, die auf die Datenbank zugreifen können.
        /// </summary>
        public int maxCountSessions;

        /// <summary>
        /// Lädt die Datenbankanmeldung aus der als Datapath angegebenen aBoptions.ini
        /// </summary>
        private void loadDorbenexDatenordner(bool throwOptionsFileNotFoundEx)
        {
            // The options file is looked for in the absolute data path resolved from datapath.
            var optionsFile = Path.Combine(datapathEffektiv(), aBOptions);
            if (ModulDatei.existDatei(optionsFile))
            {
                // The file is read with the system default encoding and an upper limit of 10485760
                // bytes (10 MiB).
                var para = new ClassParameter(ModulString.bytesToString(ModulString.konvertBytes(ModulDatei.loadBytes(optionsFile, System.Text.Encoding.Default, 10485760))));
                // Values in section "anmeldung" override the current fields; missing keys keep the
                // values already set.
                this.load(para, "anmeldung");
                // Marked as a data-folder login only when the options file was actually found.
                this.istDorbenexDatenordner = true;
            }
            else if (throwOptionsFileNotFoundEx)
                throw new FileNotFoundException("Die Datenbankdatei '" + aBOptions + "' wurde nicht gefunden.", optionsFile);
        }

        /// <summary>
        /// Versucht den Datenbanktyp anhand des Datenständerns festzustellen.
        /// </summary>
        /// <param name="datenordner"></param>
        /// <returns></returns>
        private typAnmeldung getTypFromOrdner(string datenordner)
        {
            // The type is inferred from the marker files: the MSSQL data file first, then the
            // standard SQLite file.
            if (!ModulDatei.existOrdner(datenordner))
                return typAnmeldung.unbekannt;
            else if (ModulDatei.existDatei(Path.Combine(datenordner, "abDatabase.mdf")))
                return typAnmeldung.sql;
            else if (ModulDatei.existDatei(Path.Combine(datenordner, StandardDbNameSQLite)))
                return typAnmeldung.sqlite;
            else
                return typAnmeldung.unbekannt;
        }

        /// <summary>
        /// Each key falls back to the field's current value, so values set before the call stay in
        /// place when a key is missing.
        /// </summary>
        private void load(ClassParameter para, string abschnitt)
        {
            this.server = nzStr(para.getPara(abschnitt, "server", dbFeldTyp.typText, server, false));
            this.database = nzStr(para.getPara(abschnitt, "database", dbFeldTyp.typText, database, false));
            // The name falls back to database, not to the previous name.
            this.name = nzStr(para.getPara(abschnitt, "name", dbFeldTyp.typText, database, false));
            this.authentication = (ModulMSSQLDatenbank.typAuthentifizierung)para.getPara(abschnitt, "authentication", dbFeldTyp.typGanzeZahl, authentication, true);
            this.user = nzStr(para.getPara(abschnitt, "user", dbFeldTyp.typText, user, false));
            this.password = nzStr(para.getPara(abschnitt, "password", dbFeldTyp.typText, password, false));
            this.maxCountSessions = nzInt(para.getPara(abschnitt, "maxCountSessions", dbFeldTyp.typGanzeZahl, maxCountSessions, true));
            // A session limit of zero or less is replaced by 10.
            if (this.maxCountSessions <= 0)
                this.maxCountSessions = 10; // Sollte mal auf 0 stehen
        }

        /// <summary>
        /// Standardkonstruktor ohne Anmeldeinformationen.
        /// </summary>
        public ClassDbAnmeldung()
        {
        }

        /// <summary>
        /// Konstruktor, kann Anmeldeinformationen aus einem Ordner beziehen oder nur die Basisinformationen übernehmen.
        /// </summary>
        /// <param name="datenordner">datapath auf Datenbankordner ODER Pfad zum Ordner, in welchem sich die SQL- oder SQLite-Datenbank befindet.</param>
        /// <param name="typ">Datenbanktyp</param>
        public ClassDbAnmeldung(string datenordner, typAnmeldung typ = typAnmeldung.unbekannt, string id = "default")
        {
            // typ unbekannt asks for detection from the folder contents; if that also fails, no
            // settings are loaded and typ stays unbekannt.
            this.datapath = datenordner;
            if (typ == typAnmeldung.unbekannt)
                typ = getTypFromOrdner(datenordner);
            switch (typ)
            {
                // An MSSQL data folder must contain the options file; otherwise a
                // FileNotFoundException is thrown.
                case typAnmeldung.sql:
                    this.loadDorbenexDatenordner(true);
                    break;

                case typAnmeldung.sqlite:
                    this.database = StandardDbNameSQLite;
                    this.password = "SQLITE_PASSWORD_PLACEHOLDER";   // wie ModulDatenordner.sqlitePasswort: der Datenordner ist eine Kopie der Init-Datenbank
                    break;
            }
            this.typ = typ;
            this.ID = id;
        }



        /// <summary>
        /// Konstruktor, kann Anmeldeinformationen aus einem ClassParameter-Objekt aus einem bestimmten Abschnitt beziehen
        /// </summary>
        /// <param name="para">ClassParameter Objekt, das die Anmeldeinformationen enthält</param>
        /// <param name="abschnitt">Der Abschnitt, der die Anmeldeinformationen enthält</param>
        public ClassDbAnmeldung(ClassParameter para, string abschnitt)
        {
            // The type stored in the parameters wins; the folder is checked only when none is
            // given.
            this.ID = nzStr(para.getPara(abschnitt, "id", dbFeldTyp.typText));
            this.datapath = nzStr(para.getPara(abschnitt, "datapath", dbFeldTyp.typText));
            this.typ = (typAnmeldung)nzInt(para.getPara(abschnitt, "typ", dbFeldTyp.typGanzeZahl, getTypFromOrdner(datapathEffektiv())));
            // SQLite defaults are set before load, so values from the parameters can still
            // override them.
            if (this.typ == typAnmeldung.sqlite)
            {
                this.database = StandardDbNameSQLite;
                this.password = "SQLITE_PASSWORD_PLACEHOLDER";   // wie ModulDatenordner.sqlitePasswort: der Datenordner ist eine Kopie der Init-Datenbank
            }
            this.load(para, abschnitt);
            // Loaded last, so an options file in the data folder overrides the values from the
            // parameters.
            this.loadDorbenexDatenordner(false);
        }

        /// <summary>
        /// Liefert den datapath auf den Datenbankordner als absoluten Pfad zurück, der sich aus dem angegebenen rootDir ergibt.
        /// </summary>
        /// <param name="rootDir">Dateiordner, von dem aus der Datenbankordner ermittelt werden soll.</param>
        /// <returns>"rootDir" + "datapath" als absoluter Pfad.</returns>
        public string datapathEffektiv(string rootDir = "")
        {
            // An empty rootDir is passed on unchanged to relPathToAbsPath.
            return ModulDatei.relPathToAbsPath(this.datapath, rootDir);
        }

        /// <summary>
        /// Gibt Kopie der aktuellen Datenbankanmeldung zurück, so dass diese anschließend modifiziert werden kann ohne andere Prozesse zu beeinflussen.
        /// </summary>
        /// <returns></returns>
        public ClassDbAnmeldung kopie()
        {
            // The copy is shallow, but every field is a string, enum, int or bool, so changing the
            // copy does not affect the original.
            var kopie = new ClassDbAnmeldung();
            kopie.ID = this.ID;
            kopie.istDorbenexDatenordner = this.istDorbenexDatenordner;
            kopie.authentication = this.authentication;
            kopie.database = this.database;
            kopie.datapath = this.datapath;
            kopie.maxCountSessions = this.maxCountSessions;
            kopie.name = this.name;
            kopie.password = this.password;
            kopie.server = this.server;
            kopie.typ = this.typ;
            kopie.user = this.user;
            return kopie;
        }

        /// <summary>
        /// Comparer zum direkten Vergleich von Dictionaries mit enthaltenen Datenbankanmeldungen.
        /// </summary>
        public class Comparer : IEqualityComparer<KeyValuePair<string, ClassDbAnmeldung>>
        {

            public bool Equals(KeyValuePair<string, ClassDbAnmeldung> x, KeyValuePair<string, ClassDbAnmeldung> y)
            {
                // Compares the key and every login field except istDorbenexDatenordner; x.Value and
                // y.Value must not be null.
                return x.Key == y.Key &&
                    x.Value.ID == y.Value.ID &&
                    x.Value.maxCountSessions == y.Value.maxCountSessions &&
                    x.Value.name == y.Value.name &&
                    x.Value.password == y.Value.password &&
                    x.Value.server == y.Value.server &&
                    x.Value.typ == y.Value.typ &&
                    x.Value.user == y.Value.user &&
                    x.Value.authentication == y.Value.authentication &&
                    x.Value.database == y.Value.database &&
                    x.Value.datapath == y.Value.datapath;
            }

            public int GetHashCode(KeyValuePair<string, ClassDbAnmeldung> obj)
            {
                // The hash uses only the key, which keeps it consistent with Equals because equal
                // pairs always have equal keys.
                return obj.Key == null ? 0 : obj.Key.GetHashCode();
            }

        }

    }
}
