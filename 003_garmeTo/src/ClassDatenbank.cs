using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Diagnostics;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data.Common;
using static garmeTo.ModulDatentypen;
using static garmeTo.ModulDatenbank;
namespace garmeTo
{
    /// <summary>
    /// Klasse zum Abstrahieren des Zugriffs auf Datenbanken. Bisher werden MSSQL- und SQLite-Datenbanken unterstützt.
    /// </summary>
    public abstract class ClassDatenbank : IDisposable
    {
        /// <summary>
        /// Timeoutzeit in Sekunden, Normal (connectiontimeout)
        /// </summary>
        public int actTimeoutSekunden { get; protected set; }

        /// <summary>
        /// Timeoutzeit in Sekunden, bei aufwändigen Wartungsarbeite (connectiontimeout von MSSQL)
        /// </summary>
        protected int actTimeoutSekundenWartung;


        /// <summary>
        /// Liefert die für die SQL-Abfrage notwendigen Zeichen zum
        /// URL quoten der Feldnamen.
        /// </summary>
        /// <param name="prefix">Beginn-Zeichen</param>
        /// <param name="suffix">End-Zeichen</param>
        public abstract void getQuote(ref string prefix, ref string suffix);

        /// <summary>
        /// Öffnet die Datenbank
        /// </summary>
        /// <param name="connectTimeoutSec">Zeitlimit für das Öffnen in Sekunden. Standard = 10 Sekunden.</param>
        public abstract void open(int connectTimeoutSec = 10);

        /// <summary>
        /// Erstellt ein neues Recordset-Objekt auf Basis des angegebenen SQL-Strings
        /// </summary>
        /// <param name="sql">SQL-String für das Erstellen des Recordsets</param>
        /// <returns>Liefert ein neues ClassRecordset-Objekt</returns>
        public abstract ClassRecordset createRst(string sql);

        /// <summary>
        /// Schließt die Datenbank
        /// </summary>
        public abstract void close();

        /// <summary>
        /// Führt einen SQL-String aus (nicht query)
        /// </summary>
        /// <param name="sql">Der auszuführende SQL-String</param>
        /// <param name="createErlaubt">Gibt an, ob "create..." ausgeführt werden darf</param>
        /// <param name="timeoutSekunden">optional expliziter Timeoutwert, meist bei Datenmanipulation groß setzen.</param>
        public abstract void execute(string sql, bool createErlaubt = false, int timeoutSekunden = 0);

        /// <summary>
        /// Korrigiert das Datum gemäß der internationalen Anforderungen der DB
        /// (z.B. YYYY-MM-DD HH:MM:SS)
        /// </summary>
        /// <param name="datum">Datum das für einen SQL-Datetime-String umgewandelt werden soll</param>
        /// <returns>Liefert allgemeinen SQL DatumZeitString</returns>
        public abstract string sqlDateTime(DateTime datum);

        /// <summary>
        /// Beschreibung der aktuellen Datenbank (z.B. um zu wissen welches SQL dialekt gesprochen wird)
        /// </summary>
        public abstract string actDbDescription { get; }

        /// <summary>
        /// Liefert den SQL-String einer Abfrage auf einer Tabelle zurück (Select)
        /// </summary>
        /// <param name="tabelle">Tabelle auf der abgefragt werden soll</param>
        /// <param name="sel">Sql-Selektion</param>
        /// <param name="felder">Felder (kommasepariert, ohne Namen kann auch * verwendet werden)</param>
        /// <param name="sortierung">Sortierung nach der angegebenen Sql-Formel</param>
        /// <param name="maxDatensätze">Maximale Anzahl von Datensätzen, die das Ergebnis haben soll (spart einiges an Performance)</param>
        /// <returns>Liefert den kompletten SQL-Text für eine select-Ausführung zurück</returns>
        public abstract string getSQL(string tabelle, string sel, string felder, string sortierung = "", int maxDatensätze = 0);

        /// <summary>
        /// Liefert den Datentyp wie er in SQL für eine Tabelle verwendet wird.
        /// Datenbank-spezifisch.
        /// </summary>
        /// <param name="datentyp"></param>
        /// <param name="feldlänge"></param>
        /// <returns></returns>
        public virtual string getSQLDatentyp(dbFeldTyp datentyp, int feldlänge)
        {
            // Type mapping used when building column definitions; subclasses override it where
            // their dialect differs.
            string res;

            switch (datentyp)
            {
                // Date, time and date-time all map to the same SQL type, so the distinction
                // between them is not kept in the schema.
                case dbFeldTyp.typDatum:
                case dbFeldTyp.typUhrzeit:
                case dbFeldTyp.typDatumUhrzeit:
                    res = "datetime";
                    break;
                case dbFeldTyp.typDezimalzahl:
                    res = "float";
                    break;
                case dbFeldTyp.typGanzeZahl:
                    res = "int";
                    break;
                case dbFeldTyp.typJaNein:
                    res = "bit";
                    break;
                case dbFeldTyp.typMemo:
                    res = "nvarchar(max)";
                    break;
                default:
                    // A length of zero means no length was given; text columns then default to 256
                    // characters, e.g. nvarchar(256).
                    if (feldlänge == 0)
                        feldlänge = 256;
                    res = "nvarchar(" + feldlänge + ")";
                    break;
            }

            return res;
        }

        /// <summary>
        /// Liefert ein von der Datenbank geladenen Schemaobjekt.
        /// Siehe: https://msdn.microsoft.com/de-de/library/ms378839(v=vs.110).aspx?f=255&MSPPError=-2147217396
        /// </summary>
        /// <param name="collectionName">Eigenschaft der zurückzugebenden Daten</param>
        /// <param name="restrictions">Einschränkungen für die Daten (Arrays entsprechen der Länge des Schemadetails)</param>
        /// <returns>Objekt mit den geladenen Daten</returns>
        public abstract DataTable getSchemaTable(string collectionName, string[] restrictions);


        /// <summary>
        /// Stellt den Datentyp, den eine Spalte verwenden soll, auf dem Datentyp fest,
        /// welcher für SQL ermittelt wurde
        /// </summary>
        /// <param name="datatype"></param>
        /// <param name="feldLänge"></param>
        /// <returns></returns>
        public abstract dbFeldTyp datentypBestimmenSQL(string datatype, int feldLänge);

        /// <summary>
        /// Löscht einen Default-Wert.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        /// <returns>Liefert positive Rückmeldung, wenn eine Änderung erfolgte.</returns>
        public abstract bool dropDefaultValues(string tabelle, string spalte);

        /// <summary>
        /// Legt einen Index an.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="feld"></param>
        /// <param name="indexName"></param>
        /// <param name="aufsteigendSortieren"></param>
        /// <param name="eindeutig"></param>
        /// <param name="gruppiert"></param>
        public abstract void createIndex(string tabelle, string feld, string indexName = "", bool aufsteigendSortieren = true, bool eindeutig = false, bool gruppiert = false);

        /// <summary>
        /// Entfernt die Primary-Key Constraints einer Spalte (falls vorhanden).
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        /// <returns></returns>
        public abstract bool dropPKConstraints(string tabelle, string spalte);

        /// <summary>
        /// Legt in der angegebenene Tabelle einen Primary Key fest (zum Erstellen).
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        public abstract void createPrimaryKey(string tabelle, string spalte);

        /// <summary>
        /// Erstellt einen neue Tabelle mit allem, was sie benötigt.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="system_id"></param>
        public abstract void createTable(string tabelle, string system_id);

        public abstract void createTable(string tabelle, string system_ID, string system_changes_field);

        /// <summary>
        /// Ändert den Datentyp einer Spalte.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        /// <param name="datentyp"></param>
        /// <param name="notNull"></param>
        public abstract void changeColumn(string tabelle, string spalte, string datentyp, bool notNull);

        /// <summary>
        /// Fügt einer Tabelle eine neue Spalte hinzu.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        /// <param name="datentyp"></param>
        /// <param name="notNull"></param>
        /// <param name="constraint"></param>
        public abstract void addColumn(string tabelle, string spalte, string datentyp, bool notNull, string constraint);

        /// <summary>
        /// Fügt einer Spalte einen Standardwert hinzu.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        /// <param name="constraint"></param>
        public abstract void addDefaultWert(string tabelle, string spalte, string constraint = "0");

        /// <summary>
        /// Entfernt einen Index einer Spalte, falls vorhanden.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="feld"></param>
        /// <param name="indexName"></param>
        public abstract void dropIndex(string tabelle, string feld, string indexName = "");

        /// <summary>
        /// Überprüft die Verbindung zur Datenbank bzw. stellt sie wieder her, falls möglich.
        /// </summary>
        public abstract void checkConnection();

        /// <summary>
        /// Löscht die Tabelle aus der Datenbank.
        /// </summary>
        /// <param name="tabelle"></param>
        public abstract void dropTable(string tabelle);

        /// <summary>
        /// Entfernt alle angegebenen Datensätze.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="selektion"></param>
        public abstract void deleteRecords(string tabelle, string selektion);

        /// <summary>
        /// Beginnt eine Transaktion und liefert ein entsprechendes Transaktionsobjekt zurück.
        /// </summary>
        /// <param name="isolationLevel"></param>
        /// <returns></returns>
        public abstract DbTransaction beginTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified);

        /// <summary>
        /// Konstruktor.
        /// </summary>
        /// <param name="timeoutSekunden">Standardtimeoutzeit in Sekunden</param>
        /// <param name="timeoutSekundenWartung">Timeoutzeit für aufwändige Wartungsarbeiten in Sekunden</param>
        public ClassDatenbank(int timeoutSekunden, int timeoutSekundenWartung)
        {
            // The normal timeout is publicly readable but only set here or in subclasses; the
            // maintenance timeout is kept for long-running schema work.
            this.actTimeoutSekunden = timeoutSekunden;
            this.actTimeoutSekundenWartung = timeoutSekundenWartung;
        }

        /// <summary>
        /// Destruktor, stellt sicher, dass die Datenbankverbindung geschlossen wird.
        /// </summary>
        ~ClassDatenbank()
        {
            // The finalizer runs on the finalizer thread, where an exception would end the
            // process; an InvalidOperationException from close is swallowed unless a debugger is
            // attached, where it is rethrown.
            try
            {
                close();
            }
            catch (InvalidOperationException)
            {
                if (Debugger.IsAttached)
                    throw;
            }
        }

        /// <summary>
        /// Schließt die Datenbankverbindung.
        /// </summary>
        public void Dispose()
        {
            // Dispose only closes the connection and does not suppress finalization, so close can
            // run a second time from the finalizer.
            close();
        }

        /// <summary>
        /// Konvertiert einen .NET Objektwert in den Darstellungstext, der bei Abfragen verwendet werden soll.
        /// </summary>
        /// <param name="obj">Zu konvertierendes Objekt</param>
        /// <returns>SQL, das bei Abfragen verwendet werden kann.</returns>
        public string objToSqlConst(Object obj)
        {
            // Null becomes the SQL literal null, so the caller never gets an empty value slot.
            if (obj == null)
                return "null";

            // Enums are checked before the type-name switch because their type name is the enum's
            // own name, not Int32; they are written as their integer value, and zero stays "0".
            if (obj.GetType().IsEnum)
            {
                var i = Convert.ToInt32(obj);
                return i.ToString();
            }

            // Matching is on the full type name, so only the exact types listed here are accepted;
            // anything else, such as decimal or Guid, throws.
            string typ = obj.GetType().ToString();
            switch (typ)
            {
                case "System.Boolean":
                    return sqlBoolKonst(Convert.ToBoolean(obj));
                case "System.Int16":
                case "System.Int32":
                    // A numeric zero is written as null, not 0. A record holding 0 therefore
                    // stores NULL, and a column with NOT NULL will reject it.
                    int z = Convert.ToInt32(obj);
                    if (z == 0)
                        return "null";
                    else
                        return z.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "System.Int64":
                    long l = Convert.ToInt64(obj);
                    if (l == 0)
                        return "null";
                    else
                        return l.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "System.Single":
                    float f = Convert.ToSingle(obj);
                    if (f == 0)
                        return "null";
                    else
                        return f.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "System.Double":
                    double d = Convert.ToDouble(obj);
                    if (d == 0)
                        return "null";
                    else
                        return d.ToString(System.Globalization.CultureInfo.InvariantCulture);
                case "System.String":
                    // Only strings ask for the N prefix, and only when the subclass turns on
                    // useNvarcharForStrings.
                    return sqlStringKonstEx(Convert.ToString(obj), "'", true, this.useNvarcharForStrings);
                case "System.DateTime":
                    DateTime dat = Convert.ToDateTime(obj);
                    // DateTime.MinValue (zero ticks) counts as "no date" and is written as null.
                    if (dat.Ticks == 0)
                        return "null";
                    else
                        return sqlDateTime(dat);
                default:
                    throw new InvalidOperationException("Ungültiger Datentyp");
            }
        }

        /// <summary>
        /// Stellt fest, ob die Datenbank unicode-Sonderzeichen mit einem N beginnen soll, bevor die String-Konstante folgt.
        /// </summary>
        protected virtual bool useNvarcharForStrings { get { return false; } }

        /// <summary>
        /// Prüft, ob eine Tabelle existiert.
        /// </summary>
        /// <param name="tabelle">Tabelle deren Existenz geprüft werden soll</param>
        /// <returns>Liefert true wenn die Tabelle existiert, sonst false</returns>
        public bool checkTabelleVorhanden(string tabelle)
        {
            // Restriction order is catalog, schema, table name; only the table name is filtered,
            // so a table of the same name in any schema counts as present.
            var rst = getSchemaTable("TABLES", new string[] { null, null, tabelle });
            return rst.Rows.Count > 0;
        }


        /// <summary>
        /// Prüft die SchemaTable, ob es genau ein Ergebnis für ein Feld gibt.
        /// </summary>
        /// <param name="data"></param>
        /// <returns>Liefert true wenn das Feld existiert, sonst false</returns>
        public bool checkFeldVorhanden(DataTable data)
        {
            // Exactly one row means the column exists; zero rows, or several when the name matches
            // in more than one schema, both return false.
            return data.Rows.Count == 1;
        }

        /// <summary>
        /// Prüft, ob eine Spalte existiert.
        /// </summary>
        /// <param name="tabelle">Tabelle in der die Spalte gesucht wird</param>
        /// <param name="feld">Spaltenname der gesucht wird</param>
        /// <returns>Liefert true wenn die Spalte existiert, sonst false</returns>
        public bool checkFeldVorhanden(string tabelle, string feld)
        {
            var data = getColumnSchemaData(tabelle, feld);
            return checkFeldVorhanden(data);
        }

        /// <summary>
        /// Ermittelt den Feldtyp einer Spalte.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public dbFeldTyp getFeldDatentyp(DataTable data)
        {
            // Expects at least one row; a missing column makes Rows[0] throw, so check with
            // checkFeldVorhanden first.
            var row = data.Rows[0];
            // CHARACTER_MAXIMUM_LENGTH is DBNull for non-text columns; nzDb and nzInt turn that
            // into 0.
            return datentypBestimmenSQL(nzStr(row["DATA_TYPE"]), nzInt(nzDb(row["CHARACTER_MAXIMUM_LENGTH"])));
        }

        /// <summary>
        /// Ermittelt das Spaltendatenschema einer Tabelle.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="feld"></param>
        /// <returns></returns>
        public DataTable getColumnSchemaData(string tabelle, string feld = null)
        {
            // Restrictions are catalog, schema, table, column; a null column returns all columns
            // of the table.
            return getSchemaTable("COLUMNS", new string[] { null, null, tabelle, feld });
        }

        /// <summary>
        /// Prüft, ob bei einer Spalte ein Default Value existiert.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        /// <returns></returns>
        public bool checkDefaultValueExists(string tabelle, string spalte)
        {
            var data = getColumnSchemaData(tabelle, spalte);
            // Throws if the column does not exist; an empty or DBNull default counts as having no
            // default.
            return nzStr(data.Rows[0]["COLUMN_DEFAULT"]) != "";
        }

        /// <summary>
        /// Prüft, ob bei einer Spalte DBNull zulässig ist.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="spalte"></param>
        /// <returns></returns>
        public bool checkNullable(string tabelle, string spalte)
        {
            var data = getColumnSchemaData(tabelle, spalte);
            // Providers report nullability differently ("YES" or "True"), so both are accepted
            // without regard to case.
            var nullable = nzStr(data.Rows[0]["IS_NULLABLE"]).ToLower();
            return nullable == "yes" || nullable == "true";
        }

        /// <summary>
        /// Prüft, ob ein Index existiert, der die angegebene Spalte enthält.
        /// </summary>
        /// <param name="tabelle"></param>
        /// <param name="feld"></param>
        /// <returns></returns>
        public bool checkIndexVorhanden(string tabelle, string feld)
        {
            // The field is the fifth restriction, so any index containing the column counts,
            // whatever its name.
            var data = getSchemaTable("INDEXCOLUMNS", new string[] { null, null, tabelle, null, feld });
            return data.Rows.Count > 0;
        }

        /// <summary>
        /// Liefert die Character-Length der aktuellen Spalte.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public int getFeldlänge(DataTable data)
        {
            return nzInt(data.Rows[0]["CHARACTER_MAXIMUM_LENGTH"]);
        }

        /// <summary>
        /// Lädt mehrere Datensätze aus der Datenbank
        /// </summary>
        /// <param name="tabelle">Tabelle aus der die Daten geladen werden sollen</param>
        /// <param name="sel">SQL-Selektion (ohne WHERE!), zum Beispiel fsys_vo_id<>'' (wenn leer all Datensätze)</param>
        /// <param name="felder">Die zu ladenden Felder der Tabelle, kommasepariert, zum Beispiel "id,value" (wenn leer alle Felder)</param>
        /// <param name="sortierung">Sortierung (ohne ORDER BY), zum Beispiel id DESC (wenn leer dann ohne Sortierung)</param>
        /// <param name="maxDatensätze">Maximale Datensätze die geladen werden sollen</param>
        /// <returns>Liste der geladenen Datensätze</returns>
        public ClassDbRecordList loadRecords(string tabelle, string sel, string felder = "*", string sortierung = "", int maxDatensätze = 0)
        {
            return this.loadRecords(getSQL(tabelle, sel, felder, sortierung, maxDatensätze));
        }

        /// <summary>
        /// Lädt mehrere Datensätze aus der Datenbank, sql aus einem String.
        /// </summary>
        /// <param name="sql">Sql-string, z.B. Select * from Tabelle</param>
        /// <returns>Liste der geladenen Datensätze</returns>
        public ClassDbRecordList loadRecords(string sql)
        {
            // Opens the recordset and copies each row into a detached ClassDbRecord, so the result
            // stays usable after the recordset is closed.
            ClassRecordset rst;
            ClassDbRecordList res = new ClassDbRecordList();


            rst = createRst(sql);
            try
            {
                rst.open();
                // Recordset rows are numbered from 1, as getRow expects.
                for (int i = 1; i <= rst.count(); i++)
                {
                    var row = rst.getRow(i);
                    var record = new ClassDbRecord();
                    foreach (DataColumn s in rst.actDt.Columns)
                    {
                        Object o;

                        o = row.getValue(s.ColumnName);
                        // DBNull arrives here as null and is replaced by the column type's initial
                        // value, so callers do not get null for typed columns.
                        if (o == null)
                            o = ModulDatenbank.initNullObj(s.DataType);

                        record.setValue(s.ColumnName, o);
                    }
                    res.Add(record);
                }
            }
            catch (SqlException ex)
            {
                // The failing SQL is attached to the exception before rethrowing; throw keeps the
                // original stack trace.
                ModulDatenbank.addSqlCommand(ex, sql);
                throw;
            }
            catch (SQLiteException ex)
            {
                ModulDatenbank.addSqlCommand(ex, sql);
                throw;
            }
            finally
            {
                // Closing in finally frees the DataTable even when opening or copying fails.
                rst.close();
            }

            return res;
        }

        /// <summary>
        /// Aktualisiert einen einzelnen Datensatz in einer Tabelle
        /// </summary>
        /// <param name="tabelle">Tabelle in der der Datensatz gespeichert werden soll</param>
        /// <param name="IDFeld">Spaltenname, der die ID des Datesatzes enthält</param>
        /// <param name="record">Der zu speichernde Datensatz</param>
        /// <param name="neu">wenn neuer Datensatz, dann true</param>
        public void update(string tabelle, string IDFeld, ClassDbRecord record, bool neu)
        {
            string felder = null;
            string werte = "";
            string prefix = null;
            string suffix = null;

            // The ID is required in both modes; it is the WHERE key when updating and part of the
            // column list when inserting.
            string myID = nzStr(record.getValue(IDFeld));
            if (string.IsNullOrEmpty(myID))
                throw new InvalidOperationException("Erwarte ID");

            // Quote characters come from the dialect so that field and table names that are
            // reserved words still parse.
            getQuote(ref prefix, ref suffix);

            if (neu)
            {
                // For an insert, every field is written in dictionary order, ID included; the
                // column list and the value list are built in the same loop, so they stay aligned.
                foreach (KeyValuePair<string, Object> i in record._Dictionary)
                {
                    if (!string.IsNullOrEmpty(felder))
                        felder += ",";
                    felder = felder + prefix + i.Key + suffix;

                    Object o = i.Value;
                    string obj = objToSqlConst(o);
                    if (!string.IsNullOrEmpty(werte))
                        werte += ",";
                    werte += obj;
                }
                insert(prefix + tabelle + suffix, felder, werte);
                return;
            }
            else
            {
                foreach (KeyValuePair<string, Object> i in record._Dictionary)
                {
                    // The ID field is left out of SET so the key itself is never changed.
                    if (i.Key != IDFeld)
                    {
                        Object o = i.Value;
                        string obj = objToSqlConst(o);
                        if (!string.IsNullOrEmpty(felder))
                            felder += ",";
                        felder = felder + prefix + i.Key + suffix + "=" + obj;
                    }
                }
            }

            // If the record held only the ID, no UPDATE is sent.
            if (string.IsNullOrEmpty(felder))
                return;

            // The ID field name in the WHERE clause is not quoted, unlike the table and SET
            // columns.
            update(prefix + tabelle + suffix, felder, IDFeld + "=" + sqlStringKonstEx(myID, "'", false, this.useNvarcharForStrings));
        }

        /// <summary>
        /// Aktualisiert alle Datensätze in einer Tabelle
        /// </summary>
        /// <param name="tabelle">Tabelle in der die Datensätze aktualisiert werden sollen</param>
        /// <param name="felder">SQL-formuliert</param>
        /// <param name="where">SQL-Selektion (ohne Prefix WHERE)</param>
        public void update(string tabelle, string felder, string where)
        {
            string sql;

            sql = "UPDATE " + tabelle + " SET " + felder;
            // An empty where updates every row of the table.
            if (!string.IsNullOrEmpty(where))
                sql = sql + " WHERE " + where;
            execute(sql, false);
        }

        /// <summary>
        /// Fügt einen neuen Datensatz in einer Tabelle ein
        /// </summary>
        /// <param name="tabelle">Tabelle in der der neue Datensatz eingefügt werden soll</param>
        /// <param name="felder">SQL-String mit den Feldern des neuen Datensatzes</param>
        /// <param name="werte">SQL-String mit den Werten des neuen Datensatzes</param>
        public void insert(string tabelle, string felder, string werte)
        {
            string sql;

            sql = "INSERT INTO " + tabelle + " (" + felder + ") VALUES (" + werte + ")";
            execute(sql, false, 0);
        }

        /// <summary>
        /// Lädt einen einzelnen Datensatz anhand seiner ID aus einer Tabelle.
        /// </summary>
        /// <param name="tabelle">Tabelle, in der gesucht werden soll</param>
        /// <param name="ID">Gesuchte ID</param>
        /// <param name="felder">Felder die geladen werden sollen</param>
        /// <param name="IDFeld">Spaltenname, der in der Datentabelle die ID enthält</param>
        /// <returns>Geladener Datensatz oder null, wenn nicht gefunden</returns>
        public ClassDbRecord loadRecord(string tabelle, string ID, string felder, string IDFeld = "system_id")
        {
            // The ID is always passed as a string literal without the N prefix.
            string sel = IDFeld + "=" + sqlStringKonstEx(ID, "'", false, false);
            return loadRecordSel(tabelle, sel, felder);
        }

        /// <summary>
        /// Lädt den ersten Datensatz, der durch eine bestimmte SQL-Selection angegeben wurde.
        /// </summary>
        /// <param name="tabelle">Tabelle, in der gesucht werden soll</param>
        /// <param name="sel">SQL-Selektion (ohne where-prefix)</param>
        /// <param name="felder">Felder die geladen werden sollen</param>
        /// <param name="sortierung">Wenn mehrere Datensätze gefunden werden sollten, die sortierung die durch dieses Merkmal angegeben wird</param>
        /// <returns>Geladener Datensatz oder null, wenn nicht gefunden</returns>
        public ClassDbRecord loadRecordSel(string tabelle, string sel, string felder = "*", string sortierung = "")
        {
            // Passes a limit of 1 so the database returns at most one row.
            var recList = loadRecords(tabelle, sel, felder, sortierung, 1);
            if (recList.Count == 0)
                return null;

            return recList.getRecord(0);
        }

        /// <summary>
        /// Liefert den Wert des angegebenen Feldes ausgehend von einem bestimmten
        /// Datensatz in der angegebenen Tabelle.
        /// </summary>
        /// <param name="tabelle">Tabelle in der gesucht werden soll</param>
        /// <param name="feld">Das zu ladende Feld</param>
        /// <param name="ID">Gesuchte ID</param>
        /// <param name="defaultValue">Standardwert wenn kein Datensatz gefunden bzw. kein Wert vorhanden.</param>
        /// <param name="IDFeld">Spaltenname, der in der Datentabelle die ID enthält</param>
        /// <returns>Liefert den Wert des angegebenen Feldes, oder wenn der Datensatz nicht gefunden wurde den angegebenen defaultValue</returns>
        public object dLookup(string tabelle, string feld, string ID, object defaultValue = null, string IDFeld = "system_id")
        {
            // The value is read through the alias Ergebnis, so feld can also be an SQL expression.
            var rec = loadRecord(tabelle, ID, feld + " AS Ergebnis", IDFeld);
            if (rec == null)
                return defaultValue;

            // A record that is found but has a NULL value yields the column's initial value from
            // loadRecords, not defaultValue.
            return rec.getValue("Ergebnis");
        }

        /// <summary>
        /// Liefert den Wert des angegebenen Feldes ausgehend von dem ersten Datensatz, den die SQL-Selektion findet.
        /// </summary>
        /// <param name="tabelle">Tabelle in der gesucht werden soll</param>
        /// <param name="feld">Das zu ladende Feld</param>
        /// <param name="sel">SQL-Selektion</param>
        /// <param name="defaultValue">Standardwert wenn kein Datensatz gefunden bzw. kein Wert vorhanden.</param>
        /// <param name="sortierung">Sortierung mehrere eventuell bestehende Datensätze</param>
        /// <returns>Liefert den Wert des angegebenen Feldes aus dem ersten gefundenen Datensatz. Wenn kein Datensatz gefunden dann defaultValue</returns>
        public object dLookupSel(string tabelle, string feld, string sel = "", object defaultValue = null, string sortierung = "")
        {
            ClassDbRecord rec;

            // Uses the same alias Ergebnis as dLookup.
            rec = loadRecordSel(tabelle, sel, feld + " AS Ergebnis", sortierung);
            if (rec == null)
                return defaultValue;

            return rec.getValue("Ergebnis");
        }

    }
}
