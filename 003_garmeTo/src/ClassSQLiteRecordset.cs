using System.Data;
using System.Data.SQLite;

namespace garmeTo
{
    /// <summary>
    /// Recordset-Behandlungsklasse, die komplett einen Datensatz als ganzes in den Speicher holt..
    /// </summary>
    public class ClassSQLiteRecordset : ClassRecordset
    {
        public SQLiteDataAdapter actDaSQLiteDb;
        public ClassSQLiteRecordset(ClassDatenbank datenbank, string sql)
        : base(datenbank, sql)
        {
            ModulDatenbank.parseSql(sql, false);
        }

        /// <summary>
        /// Annahme: Nach open wird der Speicher nicht wieder freigegeben.
        /// </summary>
        public override void open()
        {
            ClassSQLiteDatenbank db = null;
            this.close();
            db = (ClassSQLiteDatenbank)actDatenbank;
            lock (db)
            {
                // The adapter is kept until close and disposed there.
                actDaSQLiteDb = new SQLiteDataAdapter(actSQL, db.actCnn);
                actDaSQLiteDb.SelectCommand.CommandTimeout = db.actTimeoutSekunden;

                actDt = new DataTable();
                actDaSQLiteDb.Fill(actDt);
            }
        }

        public override void close()
        {
            this.closeDt();
            if (actDaSQLiteDb != null)
            {
                actDaSQLiteDb.Dispose();
                actDaSQLiteDb = null;
            }
        }
    }
}
