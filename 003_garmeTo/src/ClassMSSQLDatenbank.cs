/*
 * Implements the SQL Server variant of ClassDatenbank over one SqlConnection built from the login
 * data. It builds T-SQL text: SELECT with TOP, date literals through CONVERT, and names quoted in
 * brackets. Every schema change (index, primary key, column, default, table) becomes a CREATE,
 * ALTER or DROP string that goes through execute. execute locks on this instance, runs on
 * actCnnSql and attaches the transaction held in actTransaction. Before dropping a constraint, the
 * code reads the sys catalog views through loadRecords and dLookupSel to find it and learn its
 * name. open has to run first, since execute, createRst recordsets, getSchemaTable and
 * beginTransaction all use actCnnSql.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace garmeTo
{
    /// <summary>
    /// Interface auf Aufrufe an SQL-Datenbanken mit Schittstelle vergleichbar zu ADO.
    /// </summary>
    public class ClassMSSQLDatenbank : ClassDatenbank
    {
        /// <summary>
        /// The single connection: null before open and after close. ClassMSSQLRecordset.open reads
        /// it directly, together with actTransaction and actTimeoutSekunden, to fill its table.
        /// </summary>
        public SqlConnection actCnnSql;
        /// <summary>
        /// Login data. It supplies the server name for error details and datapathEffektiv for the
        /// description.
        /// </summary>
        public ClassDbAnmeldung actAnmeldung;
        /// <summary>
        /// Set by beginTransaction. execute and ClassMSSQLRecordset.open attach it to each command
        /// they build.
        /// </summary>
        public SqlTransaction actTransaction;
        public override string actDbDescription
        {
            // Null when no login data was given, through the null-conditional operator.
            get { return actAnmeldung?.datapathEffektiv(); }
        }
        /// <summary>
        /// Passes both timeouts to the base class and keeps the login. No connection is opened
        /// here.
        /// </summary>
        public ClassMSSQLDatenbank(int timeoutSekunden, int timeoutSekundenWartung, ClassDbAnmeldung anmeldung)
            : base(timeoutSekunden, timeoutSekundenWartung)
        {
            actAnmeldung = anmeldung;
        }

        /// <summary>
        /// Only the field list is required; each other part is added when non-empty. Example:
        /// tabelle 'T', sel 'a=1', felder '*', sortierung 'b' and maxDatensätze 5 give 'SELECT TOP
        /// 5 * FROM T WHERE a=1 ORDER BY b'. An empty tabelle leaves out FROM and selects bare
        /// expressions.
        /// </summary>
        public override string getSQL(string tabelle, string sel, string felder, string sortierung = "", int maxDatensätze = 0)
        {
            if (string.IsNullOrEmpty(felder))
            {
                throw new NotSupportedException("Erwarte Feld-Liste");
            }
            string sql = "SELECT ";
            // In T-SQL, TOP sits right after SELECT, unlike the LIMIT suffix of the SQLite
            // variant. Zero or a negative value means no limit.
            if (maxDatensätze > 0)
            {
                sql = sql + "TOP " + maxDatensätze.ToString() + " ";
            }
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
            return sql;
        }

        public override string sqlDateTime(DateTime datum)
        {
            // Month.Day.Year matches style 101 of CONVERT, so the literal parses the same
            // regardless of server language settings. Example: 3 Feb 2024 14:05:09 and 7 ms gives
            // '2.3.2024 14:5:9.007'; the milliseconds take three digits, as a fraction of a second.
            string zeitstempel = datum.Month.ToString() + "." + datum.Day + "." + datum.Year + " " + datum.Hour + ":" + datum.Minute + ":" + datum.Second + "." + datum.Millisecond.ToString("000");
            return "CONVERT(DATETIME, '" + zeitstempel + "', 101)";
        }

        public override void open(int connectTimeoutSec = 10)
        {
            // Closing first means a repeated open replaces the old connection instead of leaving
            // it open.
            this.close();
            try
            {
                // A connect timeout of zero or less falls back to actTimeoutSekunden.
                actCnnSql = ModulMSSQLDatenbank.openVerbindungSQL(connectTimeoutSec > 0 ? connectTimeoutSec : actTimeoutSekunden, actAnmeldung);
            }
            catch (SqlException ex)
            {
                addErrorZusatz(ex, actAnmeldung);
                // The bare throw rethrows the same exception with its stack trace, now carrying
                // the extra Data entry.
                throw;
            }
        }

        /// <summary>
        /// Adds the server name under the key zusatzinfo_extra only for SqlException numbers 2 and
        /// 53; other numbers pass through unchanged. Data.Add throws if that key is already
        /// present.
        /// </summary>
        private void addErrorZusatz(SqlException e, ClassDbAnmeldung a)
        {
            int num = e.Number;
            if (num == 2 || num == 53)
            {
                e.Data.Add("zusatzinfo_extra", "Servername: '" + a.server + "'");
            }
        }

        public override ClassRecordset createRst(string sql)
        {
            // The recordset is bound to this connection. Its constructor calls parseSql with
            // createErlaubt false.
            return new ClassMSSQLRecordset(this, sql);
        }

        public override void close()
        {
            // Returns early when no connection is open, so close can be called repeatedly and at
            // the start of open.
            if (actCnnSql == null)
            {
                return;
            }
            // The field is passed by ref, so the helper can replace its value.
            ModulMSSQLDatenbank.endVerbindungSql(ref actCnnSql);
        }

        /// <summary>
        /// Runs a statement that returns no rows. parseSql gets the text and createErlaubt before
        /// anything reaches the database. The lock on this serializes commands on the single
        /// connection; ClassMSSQLRecordset.open locks on the same object.
        /// </summary>
        public override void execute(string sql, bool createErlaubt, int timeoutSekunden = 0)
        {
            ModulDatenbank.parseSql(sql, createErlaubt);
            try
            {
                lock (this)
                {
                    SqlCommand dbCommand = new SqlCommand(sql, actCnnSql);
                    // A positive argument wins; zero or less uses actTimeoutSekunden. Callers pass
                    // actTimeoutSekundenWartung for schema work.
                    if (timeoutSekunden > 0)
                    {
                        dbCommand.CommandTimeout = timeoutSekunden;
                    }
                    else
                    {
                        dbCommand.CommandTimeout = actTimeoutSekunden;
                    }

                    // When the connection has a pending local transaction, SqlClient refuses to
                    // run a command that does not have that transaction set. When actTransaction
                    // is null, the command runs without a transaction.
                    dbCommand.Transaction = this.actTransaction;
                    dbCommand.ExecuteNonQuery();
                }
            }
            catch (SqlException e)
            {
                // addSqlCommand receives the failing SQL text together with the exception before
                // the original exception is rethrown.
                ModulDatenbank.addSqlCommand(e, sql);
                throw;
            }
        }

        public override void getQuote(ref string prefix, ref string suffix)
        {
            prefix = "[";
            suffix = "]";
        }

        protected override Boolean useNvarcharForStrings
        {
            get { return true; }
        }

        #region datenbank-modifikationen
        //create, insert update

        public List<string> getFieldList(string tabelle, string zusatzSel = "")
        {
            string sel;
            List<string> columns = new List<string>();
            // Restricts sys.columns to the table's object id, using objToSqlConst to write the
            // table name as a constant inside object_id(). An unknown table makes object_id()
            // NULL, so no row matches.
            sel = "object_id=object_id(" + objToSqlConst(tabelle) + ")";
            // Any zusatzSel is joined to the table filter with AND.
            sel = ModulDatenbank.appendBedingung(sel, zusatzSel, "AND");

            // Names come back sorted alphabetically, not in the order of the columns in the table.
            ClassDbRecordList records = loadRecords("sys.columns", sel, "name", "");
            foreach (ClassDbRecord record in records)
            {
                columns.Add(ModulDatentypen.nzStr(record.getValue("name")));
            }
            return columns;
        }

        /// <summary>
        /// Builds a CREATE INDEX on a single column. An empty indexName becomes the field name,
        /// eindeutig adds UNIQUE, and gruppiert chooses CLUSTERED over NONCLUSTERED. Example:
        /// ('T','a') gives 'CREATE  NONCLUSTERED INDEX [a] ON [T] ([a] ASC) WITH (...)'; the empty
        /// UNIQUE only leaves a double space.
        /// </summary>
        public override void createIndex(string tabelle, string feld, string indexName = "", Boolean aufsteigendSortieren = true, Boolean eindeutig = false, Boolean gruppiert = false)
        {
            string sql, sorting;
            string strunique = "";

            ModulDatenbank.checkDbAnpassung("Create Index für Feld '" + feld + "' in Tabelle '" + tabelle + "'");
            if (indexName == "")
            {
                indexName = feld;
            }

            if (eindeutig)
            {
                strunique = "UNIQUE";
            }

            if (aufsteigendSortieren)
            {
                sorting = "ASC";
            }
            else
            {
                sorting = "DESC";
            }
            string strcluster;
            if (gruppiert)
            {
                strcluster = "CLUSTERED";
            }
            else
            {
                strcluster = "NONCLUSTERED";
            }

            sql = "CREATE " + strunique + " " + strcluster + " INDEX [" + indexName + "] ON [" + tabelle + "] ([" + feld + "] " + sorting + ") " +
                "WITH (PAD_INDEX  = OFF, STATISTICS_NORECOMPUTE  = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, DROP_EXISTING = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS  = ON)";
            // Runs with the maintenance timeout, since building an index on a large table can take
            // long.
            execute(sql, true, actTimeoutSekundenWartung);
        }

        /// <summary>
        /// Finds the column's default constraints in sys.default_constraints, matching the table by
        /// OBJECT_ID and the column by the ColumnId from COLUMNPROPERTY, then drops each one by its
        /// catalog name. Because the name comes from the catalog, defaults not named by
        /// getDefaultConstraintName are found too. Returns false only when loadRecords gives null,
        /// and true otherwise, including when there was nothing to drop.
        /// </summary>
        public override Boolean dropDefaultValues(string tabelle, string spalte)
        {
            ClassDbRecordList records;
            if (checkDefaultValueExists(tabelle, spalte))
            {
                ModulDatenbank.checkDbAnpassung("Default Wert löschen für Spalte '" + spalte + "' in Tabelle '" + tabelle + "'");
                string sel = "parent_object_id=OBJECT_ID(" + objToSqlConst(tabelle) + ") AND parent_column_id=COLUMNPROPERTY(OBJECT_ID(" + objToSqlConst(tabelle) + ")," + objToSqlConst(spalte) + ",'ColumnId')";
                records = loadRecords("sys.default_constraints", sel, "name");
                if (records == null)
                {
                    return false;
                }
                string contraintname;
                string sql;
                foreach (ClassDbRecord record in records)
                {
                    contraintname = ModulDatentypen.nzStr(record.getValue("name"));
                    sql = "ALTER TABLE " + tabelle + " DROP CONSTRAINT " + contraintname;
                    execute(sql, true, 0);
                }
            }
            return true;
        }
        /// <summary>
        /// ADO.NET GetSchema on the open connection, under the same lock as execute.
        /// </summary>
        public override DataTable getSchemaTable(string collectionName, string[] restrictions)
        {
            lock (this)
            {
                return actCnnSql.GetSchema(collectionName, restrictions);
            }
        }
        /// <summary>
        /// Finds the table's primary key name in sys.key_constraints and drops that constraint.
        /// spalte appears only in the message text: the key is found by table alone, whatever
        /// columns it covers. Returns true in both branches.
        /// </summary>
        public override Boolean dropPKConstraints(string tabelle, string spalte)
        {
            string constraintname;
            if (checkPKConstraintExists(tabelle, spalte))
            {
                ModulDatenbank.checkDbAnpassung("Primary Key löschen für Spalte '" + spalte + "' in Tabelle '" + tabelle + "'");
                string sel;

                sel = "parent_object_id=OBJECT_ID(" + objToSqlConst(tabelle) + ") AND type='PK'";
                constraintname = ModulDatentypen.nzStr(dLookupSel("sys.key_constraints", "name", sel, "", ""));
                string sql = "ALTER TABLE " + tabelle + " DROP CONSTRAINT " + constraintname;
                execute(sql, true, 0);
            }
            return true;
        }

        public Boolean checkPKConstraintExists(string tabelle, string spalte)
        {
            int anz;
            string sel;

            // The filter names only the table and type PK, so the check is made per table, not per
            // column.
            sel = "parent_object_id=OBJECT_ID(" + objToSqlConst(tabelle) + ") AND type='PK'";
            anz = ModulDatentypen.nzInt(this.dLookupSel("sys.key_constraints", "object_id", sel, null, ""));

            return anz != 0;
        }
        /// <summary>
        /// Names the key PK_ plus the table, the same name createTable gives. The key is clustered
        /// on the PRIMARY filegroup. SQL Server allows one primary key per table, so the statement
        /// fails if the table already has one.
        /// </summary>
        public override void createPrimaryKey(string tabelle, string spalte)
        {
            ModulDatenbank.checkDbAnpassung("Primary Key anlegen für Spalte '" + spalte + "' in Tabelle '" + tabelle + "'");
            string sql = "ALTER TABLE [" + tabelle + "] ADD CONSTRAINT [PK_" + tabelle + "] PRIMARY KEY CLUSTERED" +
                " ([" + spalte + "] ASC) With (PAD_INDEX=OFF, STATISTICS_NORECOMPUTE=OFF, IGNORE_DUP_KEY=OFF, ALLOW_ROW_LOCKS=On, ALLOW_PAGE_LOCKS=On) On [PRIMARY]";
            execute(sql, true, actTimeoutSekundenWartung);
        }

        /// <summary>
        /// Example: table 'Kunde' and column 'Aktiv' give 'DF_Kunde_Aktiv'. addColumn and
        /// addDefaultWert both use this name, so it matches whichever of them created the default.
        /// </summary>
        public string getDefaultConstraintName(string tabelle, string spalte)
        {
            return "DF_" + tabelle + "_" + spalte;
        }

        /// <summary>
        /// Creates the table with only the id column: nvarchar(50), not null, and a nonclustered
        /// primary key named PK_ plus the table. Other columns have to be added through addColumn.
        /// </summary>
        public override void createTable(string tabelle, string system_ID)
        {
            ModulDatenbank.checkDbAnpassung($"Tabelle anlegen '{tabelle}'");
            string sql = "CREATE TABLE " + tabelle + "(" + system_ID + " nvarchar(50) Not NULL CONSTRAINT [PK_" + tabelle + "] PRIMARY KEY NONCLUSTERED ([" + system_ID + "] ASC) With (PAD_INDEX=OFF, STATISTICS_NORECOMPUTE=OFF, IGNORE_DUP_KEY=OFF, ALLOW_ROW_LOCKS=On, ALLOW_PAGE_LOCKS=On))";
            execute(sql, true, 0);
        }

        /// <summary>
        /// Same as the one-column form, plus a nullable nvarchar(max) column named by
        /// system_changes_field.
        /// </summary>
        public override void createTable(string tabelle, string system_ID, string system_changes_field)
        {
            ModulDatenbank.checkDbAnpassung($"Tabelle anlegen '{tabelle}'");
            string sql = "CREATE TABLE " + tabelle + "(" + system_ID + " nvarchar(50) Not NULL, " + system_changes_field + " nvarchar(max) CONSTRAINT [PK_" + tabelle + "] PRIMARY KEY NONCLUSTERED ([" + system_ID + "] ASC) With (PAD_INDEX=OFF, STATISTICS_NORECOMPUTE=OFF, IGNORE_DUP_KEY=OFF, ALLOW_ROW_LOCKS=On, ALLOW_PAGE_LOCKS=On))";
            execute(sql, true, 0);
        }

        /// <summary>
        /// Changes the column's type in place. With notNull, any existing NULL value makes the
        /// server reject the statement.
        /// </summary>
        public override void changeColumn(string tabelle, string spalte, string datentyp, Boolean notNull)
        {
            ModulDatenbank.checkDbAnpassung("Datentyp von '" + spalte + "' in Tabelle '" + tabelle + "' nach '" + datentyp + "' ändern");
            string sql = "ALTER TABLE [" + tabelle + "] ALTER COLUMN [" + spalte + "] " + datentyp;
            // Nach SQL-Spezifikation müsste das DEFAULT bei der nullable-Angabe mit angegeben werden. Das beachtet MS aber nicht,
            // sondern setzt den default-Constraint auf die veränderte Spalte.
            if (notNull)
            {
                sql += " NOT NULL";
            }

            execute(sql, true, actTimeoutSekundenWartung);
        }

        /// <summary>
        /// Example: ('T','x','int',true,'0') gives 'ALTER TABLE [T] ADD [x] int NOT NULL CONSTRAINT
        /// DF_T_x DEFAULT 0'. defaultWert is inserted as raw SQL, so a text default must arrive
        /// already quoted. A NOT NULL column without a default fails on a table that already has
        /// rows.
        /// </summary>
        public override void addColumn(string tabelle, string spalte, string datentyp, Boolean notNull, string defaultWert)
        {
            ModulDatenbank.checkDbAnpassung("Spalte einfügen '" + spalte + "' in Tabelle '" + tabelle + "'");
            string sql = "ALTER TABLE [" + tabelle + "] ADD [" + spalte + "] " + datentyp;
            if (notNull)
            {
                sql += " NOT NULL";
            }
            if (defaultWert != "")
            {
                sql = sql + " CONSTRAINT " + getDefaultConstraintName(tabelle, spalte) + " DEFAULT " + defaultWert;
            }

            execute(sql, true, actTimeoutSekundenWartung);
        }

        public override void addDefaultWert(string tabelle, string spalte, string defaultWert)
        {
            // Only adds a default when none exists. An existing default stays as it is, even if
            // its value differs.
            if (!checkDefaultValueExists(tabelle, spalte))
            {
                ModulDatenbank.checkDbAnpassung("Default Wert hinzufügen für Spalte '" + spalte + "' in Tabelle '" + tabelle + "'");
                string sql = "ALTER TABLE  [" + tabelle + "] ADD CONSTRAINT " + getDefaultConstraintName(tabelle, spalte) + " DEFAULT " + defaultWert + " For " + spalte;
                execute(sql, true, actTimeoutSekundenWartung);
            }
        }
        //Löschen

        public override void dropIndex(string tabelle, string feld, string indexName = "")
        {
            if (indexName == "")
            {
                // The same fallback name as in createIndex, so an index created with the default
                // name is dropped with the default name.
                indexName = feld;
            }
            // Existence is checked by table and field; indexName is used only in the DROP
            // statement.
            if (checkIndexVorhanden(tabelle, feld))
            {
                ModulDatenbank.checkDbAnpassung("Drop Index '" + indexName + "' in Spalte '" + feld + "' in Tabelle '" + tabelle + "'");
                string sql;
                sql = "DROP INDEX [" + indexName + "] ON [" + tabelle + "]";
                execute(sql, true, 0);
            }
        }



        #endregion


        /// <summary>
        /// Maps SQL Server type names to the program's field types, comparing case-sensitively. A
        /// length of -1 is what SQL Server reports for (max) columns, so nvarchar(max) becomes
        /// typMemo while nvarchar(50) becomes typText. Names not listed, such as 'date', give
        /// typUnbekannt.
        /// </summary>
        public override ModulDatentypen.dbFeldTyp datentypBestimmenSQL(string datatype, int feldLänge)
        {
            switch (ModulDatentypen.nzStr(datatype))
            {
                case "bigint":
                case "int":
                case "smallint":
                case "tinyint":
                    return ModulDatentypen.dbFeldTyp.typGanzeZahl;
                case "decimal":
                case "numeric":
                case "float":
                case "real":
                    return ModulDatentypen.dbFeldTyp.typDezimalzahl;
                case "timestamp":
                    return ModulDatentypen.dbFeldTyp.typUhrzeit;
                case "datetime":
                case "smalldatetime":
                    return ModulDatentypen.dbFeldTyp.typDatumUhrzeit;
                case "bit":
                    return ModulDatentypen.dbFeldTyp.typJaNein;
                case "nvarchar":
                case "varchar":
                case "nchar":
                case "ntext":
                case "text":
                case "char":
                    if (feldLänge == -1)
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

        /// <summary>
        /// A cheap query with a 5-second timeout. A broken connection shows up as the exception
        /// thrown by execute.
        /// </summary>
        public override void checkConnection()
        {
            execute("select name from sys.tables", false, 5);
        }
        /// <summary>
        /// Löscht die angegebene Datenbanktabelle.
        /// </summary>
        /// <param name="tabelle"></param>
        public override void dropTable(string tabelle)
        {
            // Timeout 0 means actTimeoutSekunden.
            execute("DROP TABLE [" + tabelle + "]", true, 0);
        }
        /// <summary>
        /// 'DELETE [T]' without FROM is valid T-SQL. An empty selektion deletes every row.
        /// </summary>
        public override void deleteRecords(string tabelle, string selektion = "")
        {
            string sql = "DELETE [" + tabelle + "]";
            if (!string.IsNullOrEmpty(selektion))
            {
                sql = sql + " WHERE " + selektion;
            }
            execute(sql, false);
        }

        /// <summary>
        /// Stores the new transaction in actTransaction before returning it, so later execute calls
        /// and recordset fills join it. Unspecified uses the overload with the provider's default
        /// isolation level.
        /// </summary>
        public override DbTransaction beginTransaction(IsolationLevel isolationLevel = IsolationLevel.Unspecified)
        {
            if (isolationLevel == IsolationLevel.Unspecified)
            {
                return actTransaction = actCnnSql.BeginTransaction();
            }
            else
            {
                return actTransaction = actCnnSql.BeginTransaction(isolationLevel);
            }
        }
    }
}
