/*
 * Implements the SQLite variant of ClassDatenbank over one SQLiteConnection to a database file.
 * The path comes from the login data, with relative names placed under the data directory, or is
 * given directly to the second constructor. SQL text follows SQLite: LIMIT at the end of SELECT
 * and zero-padded ISO date strings. Changes SQLite lacks are emulated or left out: ALTER COLUMN is
 * rebuilt through a column copy, a primary key becomes a unique index, and default changes do
 * nothing. Statements run through execute under a lock on this instance. Unlike the SQL Server
 * class, the transaction is returned to the caller but not stored or attached to commands.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;

namespace garmeTo
{
    /// <summary>
    /// Interface auf Aufrufe an SQL-Datenbanken mit Schittstelle vergleichbar zu ADO.
    /// </summary>
    public class ClassSQLiteDatenbank : ClassDatenbank
    {
        /// <summary>
        /// Full path of the database file, also returned as the description.
        /// </summary>
        private string actDatenbank;
        /// <summary>
        /// Handed to openVerbindungSQLite together with the path on every open.
        /// </summary>
        private string actKennwort;
        /// <summary>
        /// The connection: null before open and after close.
        /// </summary>
        public SQLiteConnection actCnn;
        public override string actDbDescription
        {
            get { return this.actDatenbank; }
        }

        /// <summary>
        /// Example: database 'daten.db' with data path D becomes Path.Combine(D, 'daten.db'). An
        /// absolute path is used unchanged.
        /// </summary>
        public ClassSQLiteDatenbank(int timeout, int timeoutWartung, ClassDbAnmeldung anmeldung)
            : base(timeout, timeoutWartung)
        {
            this.actDatenbank = anmeldung.database;
            if (!ModulDatei.istAbsoluterPfad(this.actDatenbank))
            {
                // Relativer Datenbankpfad wird auf das Datenverzeichnis bezogen.
                this.actDatenbank = Path.Combine(anmeldung.datapathEffektiv(), anmeldung.database);
            }
            this.actKennwort = anmeldung.password;
        }

        /// <summary>
        /// Takes the path as given, without placing it under the data directory.
        /// </summary>
        public ClassSQLiteDatenbank(int timeoutSekunden, int timeoutSekundenWartung, string datenbankPfad, string kennwort)
            : base(timeoutSekunden, timeoutSekundenWartung)
        {
            this.actDatenbank = datenbankPfad;
            this.actKennwort = kennwort;
        }

        public override string sqlDateTime(DateTime datum)
        {
            // Zero-padded ISO form so values compare correctly as text. Example: 3 Feb 2024
            // 14:05:09 and 7 ms gives '2024-02-03 14:05:09.007'.
            return "'" + (datum.Year.ToString().PadLeft(4, '0')) +
                    "-" + (datum.Month.ToString().PadLeft(2, '0')) +
                    "-" + (datum.Day.ToString().PadLeft(2, '0')) + " " +
                    (datum.Hour.ToString().PadLeft(2, '0')) + ":" +
                    (datum.Minute.ToString().PadLeft(2, '0')) + ":" +
                    (datum.Second.ToString().PadLeft(2, '0'))
                    + "." + (datum.Millisecond.ToString().PadLeft(3, '0')) + "'";
        }

        public override void open(int connectTimeoutSec = 10)
        {
            // Closes any earlier connection first. A timeout of zero or less falls back to
            // actTimeoutSekunden.
            this.close();
            actCnn = ModulSQLiteDatenbank.openVerbindungSQLite(connectTimeoutSec > 0 ? connectTimeoutSec : actTimeoutSekunden, actDatenbank, actKennwort);
        }

        /// <summary>
        /// Same assembly as the SQL Server variant, but the row limit goes last. Example:
        /// ('T','a=1','*','b',5) gives 'SELECT * FROM T WHERE a=1 ORDER BY b LIMIT 5'.
        /// </summary>
        public override string getSQL(string tabelle, string sel, string felder, string sortierung = "", int maxDatensätze = 0)
        {
            if (string.IsNullOrEmpty(felder))
            {
                throw new NotSupportedException("Erwarte Feld-Liste");
            }
            string sql = "SELECT ";

            sql += felder;
            if (!string.IsNullOrEmpty(tabelle))
            {
                sql = sql + " FROM " + tabelle;
            }
            if (!string.IsNullOrEmpty(sel))
            {
                sql = sql + " WHERE " + sel;
            }
            if (!string.IsNullOrEmpty(sortierung))
            {
                sql = sql + " ORDER BY " + sortierung;
            }
            if (maxDatensätze > 0)
            {
                sql = sql + " LIMIT " + maxDatensätze.ToString();
            }
            return sql;
        }

        public override void close()
        {
            if (actCnn == null)
            {
                return;
            }
            actCnn.Close();
            actCnn = null;
            // Forcing a collection and waiting for finalizers releases commands and readers that
            // still hold the file. System.Data.SQLite keeps the database file open until these are
            // finalized.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        public override ClassRecordset createRst(string sql)
        {
            return new ClassSQLiteRecordset(this, sql);
        }

        /// <summary>
        /// The same flow as the SQL Server execute: parseSql first, then a command under the lock
        /// with a positive timeout or actTimeoutSekunden. No transaction is attached to the
        /// command.
        /// </summary>
        public override void execute(string sql, bool createErlaubt, int timeoutSekunden = 0)
        {
            ModulDatenbank.parseSql(sql, createErlaubt);

            try
            {
                lock (this)
                {
                    SQLiteCommand dbCommand = new SQLiteCommand(sql, actCnn);
                    if (timeoutSekunden > 0)
                    {
                        dbCommand.CommandTimeout = timeoutSekunden;
                    }
                    else
                    {
                        dbCommand.CommandTimeout = actTimeoutSekunden;
                    }

                    dbCommand.ExecuteNonQuery();
                }
            }
            catch (System.Data.SqlClient.SqlException e)
            {
                // Throws the exception returned by addSqlCommand instead of rethrowing e.
                throw ModulDatenbank.addSqlCommand(e, sql);
            }
        }

        public override void getQuote(ref string prefix, ref string suffix)
        {
            // SQLite accepts bracket quoting as well, so the same quoted names work for both
            // databases.
            prefix = "[";
            suffix = "]";
        }

        #region datenbankstruktur


        public override DataTable getSchemaTable(string collectionName, string[] restrictions)
        {
            lock (this)
            {
                return actCnn.GetSchema(collectionName, restrictions);
            }
        }

        /// <summary>
        /// Maps SQLite declared type names to the program's field types, comparing
        /// case-sensitively. 'date' maps to typDatum here, a type the SQL Server variant never
        /// returns. A length below zero or equal to int.MaxValue counts as unlimited and gives
        /// typMemo.
        /// </summary>
        public override ModulDatentypen.dbFeldTyp datentypBestimmenSQL(string datatype, int feldLänge)
        {
            switch (ModulDatentypen.nzStr(datatype))
            {
                case "bigint":
                case "int":
                case "integer":
                case "smallint":
                case "mediumint":
                case "unsigned big int":
                case "tinyint":
                case "int2":
                case "int8":
                    return ModulDatentypen.dbFeldTyp.typGanzeZahl;
                case "decimal":
                case "numeric":
                case "real":
                case "float":
                    return ModulDatentypen.dbFeldTyp.typDezimalzahl;
                case "timestamp":
                    return ModulDatentypen.dbFeldTyp.typUhrzeit;
                case "date":
                    return ModulDatentypen.dbFeldTyp.typDatum;
                case "datetime":
                    return ModulDatentypen.dbFeldTyp.typDatumUhrzeit;
                case "bit":
                case "boolean":
                    return ModulDatentypen.dbFeldTyp.typJaNein;
                case "nvarchar":
                case "character":
                case "varchar":
                case "text":
                case "char":
                case "nchar":
                case "varying character":
                    if (feldLänge < 0 || feldLänge == int.MaxValue)
                    {
                        return ModulDatentypen.dbFeldTyp.typMemo;
                    }
                    else
                    {
                        return ModulDatentypen.dbFeldTyp.typText;
                    }
                default:
                    return ModulDatentypen.dbFeldTyp.typUnbekannt;
            }
        }

        #endregion


        /// <summary>
        /// For typMemo it returns plain 'nvarchar' without a length. SQLite does not enforce
        /// declared lengths, so the column holds text of any size. All other types come from the
        /// base mapping.
        /// </summary>
        public override string getSQLDatentyp(ModulDatentypen.dbFeldTyp datentyp, int feldlänge = 0)
        {
            if (datentyp == ModulDatentypen.dbFeldTyp.typMemo)
            {
                return "nvarchar";
            }
            else
            {
                return base.getSQLDatentyp(datentyp, feldlänge);
            }
        }
        public override void addDefaultWert(string tabelle, string spalte, string constraint = "0")
        {
            // Bei SQLite nicht möglich.
        }
        /// <summary>
        /// Returns true without doing anything, so callers go on as if a default had been removed.
        /// </summary>
        public override Boolean dropDefaultValues(string tabelle, string spalte)
        {
            return true;
        }
        #region datenbank-modifikationen
        /// <summary>
        /// The default name is table plus field, because SQLite index names are unique across the
        /// whole database, not per table. dropIndex uses the same rule. Example: ('T','a') gives
        /// 'CREATE  INDEX [T_a] ON [T] ([a])'.
        /// </summary>
        public override void createIndex(string tabelle, string feld, string indexName = "", Boolean aufsteigendSortieren = true, Boolean eindeutig = false, bool gruppiert = false)
        {
            string strunique = "";
            string sql;

            if (indexName == "")
            {
                indexName = tabelle + "_" + feld;

            }
            if (eindeutig)
            {
                strunique = "UNIQUE";
            }

            sql = "CREATE " + strunique + " INDEX [" + indexName + "] ON [" + tabelle + "] ([" + feld + "])";
            execute(sql, true, actTimeoutSekundenWartung);
        }
        public override void createTable(string tabelle, string system_ID)
        {
            // A table-level primary key without a constraint name. Unlike the SQL Server variant,
            // checkDbAnpassung is not called here.
            string sql = "CREATE TABLE " + tabelle + "(" + system_ID + " nvarchar(50) Not NULL, PRIMARY KEY  ([" + system_ID + "] ASC) )";
            execute(sql, true);
        }

        public override void createTable(string tabelle, string system_ID, string system_changes_field)
        {
            // The change column is plain nvarchar, which in SQLite stores text of any length.
            string sql = "CREATE TABLE " + tabelle + "(" + system_ID + " nvarchar(50) Not NULL, " + system_changes_field + " nvarchar,  PRIMARY KEY  ([" + system_ID + "] ASC) )";
            execute(sql, true);
        }

        public override Boolean dropPKConstraints(string tabelle, string spalte)
        {
            // SQLite kann einen Primary Key nicht nachträglich ändern (und die Spalte nicht mit ALTER COLUMN umstellen):
            // false, der Schlüssel der Tabelle bleibt wie er ist (Längen prüft SQLite ohnehin nicht).
            return false;
        }
        public override void createPrimaryKey(string tabelle, string spalte)
        {
            // Ohne ALTER TABLE ... ADD PRIMARY KEY: eindeutiger Index, Name wie der Constraint bei SQL Server.
            createIndex(tabelle, spalte, "PK_" + tabelle, true, true);
        }

        public override void changeColumn(string tabelle, string spalte, string datentyp, Boolean notNull)
        {
            // SQLite kennt kein ALTER COLUMN: die Spalte wird umbenannt, mit dem neuen Datentyp neu angelegt, die Werte
            // übernommen und die alte Spalte gelöscht (ein Index auf der Spalte verhindert das Löschen; ClassDbUpdate legt ihn neu an).
            dropIndex(tabelle, spalte);
            // Example for column 'x': it is renamed 'x_alt', a new 'x' is added with the new type
            // and filled from 'x_alt', then 'x_alt' is dropped. The new column ends up last in the
            // column order.
            execute("ALTER TABLE [" + tabelle + "] RENAME COLUMN [" + spalte + "] TO [" + spalte + "_alt]", true, actTimeoutSekundenWartung);
            string sql = "ALTER TABLE [" + tabelle + "] ADD COLUMN [" + spalte + "] " + datentyp;
            if (notNull)
            {
                // NOT NULL geht bei ADD COLUMN nur mit Standardwert; die Werte kommen gleich aus der alten Spalte
                sql += " NOT NULL DEFAULT 0";
            }

            execute(sql, true, actTimeoutSekundenWartung);
            // Copies every row. Values are converted according to the type affinity of the new
            // column. If notNull is set and an old value is NULL, this step fails, leaving both x
            // and x_alt in the table.
            execute("UPDATE [" + tabelle + "] SET [" + spalte + "]=[" + spalte + "_alt]", false, actTimeoutSekundenWartung);
            execute("ALTER TABLE [" + tabelle + "] DROP COLUMN [" + spalte + "_alt]", true, actTimeoutSekundenWartung);
        }
        //Lesen/Schreiben

        public override void addColumn(string tabelle, string spalte, string datentyp, Boolean notNull = false, string standardwert = "")
        {
            // Example: ('T','x','int',true,'0') gives 'ALTER TABLE [T] ADD COLUMN [x] int NOT NULL
            // DEFAULT 0'. SQLite rejects an added NOT NULL column that has no non-null default.
            string sql = "ALTER TABLE [" + tabelle + "] ADD COLUMN [" + spalte + "] " + datentyp;
            if (notNull)
            {
                sql += " NOT NULL";
            }
            if (standardwert != "")
            {
                sql = sql + " DEFAULT " + standardwert;
            }

            execute(sql, true, actTimeoutSekundenWartung);

        }
        //Löschen

        public override void dropIndex(string tabelle, string feld, string indexName = "")
        {
            // The fallback name is computed only after the existence check. DROP INDEX has no ON
            // clause, since in SQLite an index name identifies the index on its own.
            if (checkIndexVorhanden(tabelle, feld))
            {
                if (indexName == "")
                {
                    indexName = tabelle + "_" + feld;

                }
                ModulDatenbank.checkDbAnpassung("Drop Index '" + indexName + "' in Spalte '" + feld + "' in Tabelle '" + tabelle + "'");
                string sql;
                sql = "DROP INDEX [" + indexName + "]";
                execute(sql, true);
            }
        }


        #endregion

        public override void checkConnection()
        {
            // A cheap read of sqlite_master with a 5-second timeout, so a broken connection
            // surfaces as an exception.
            execute("select name from sqlite_master", false, 5);
        }
        /// <summary>
        /// Löscht die angegebene Datenbanktabelle.
        /// </summary>
        /// <param name="tabelle"></param>
        public override void dropTable(string tabelle)
        {
            // No timeout is passed, so actTimeoutSekunden applies.
            execute("DROP TABLE [" + tabelle + "]", true);
        }
        public override void deleteRecords(string tabelle, string selektion)
        {
            // SQLite needs the FROM keyword. An empty or null selektion deletes every row.
            string sql = "DELETE FROM [" + tabelle + "]";
            if (!string.IsNullOrEmpty(selektion))
            {
                sql = sql + " WHERE " + selektion;
            }
            execute(sql, false);
        }

        /// <summary>
        /// The transaction is returned but not kept: the caller has to hold it to commit or roll
        /// back.
        /// </summary>
        public override DbTransaction beginTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified)
        {
            if (isolationLevel != IsolationLevel.Unspecified)
            {
                return actCnn.BeginTransaction(isolationLevel);
            }
            else
            {
                return actCnn.BeginTransaction();
            }
        }
    }



}
