using System.Data;
using System.Data.SqlClient;

namespace garmeTo
{
    /// <summary>
    /// Recordset-Behandlungsklasse, die komplett einen Datensatz als ganzes in den Speicher holt..
    /// </summary>
    public class ClassMSSQLRecordset : ClassRecordset
    {

        public ClassMSSQLRecordset(ClassDatenbank datenbank, string sql) : base(datenbank, sql)
        {
            // Checked with creation not allowed, so only reading statements pass.
            ModulDatenbank.parseSql(sql, false);
        }

        /// <summary>
        /// Annahme: Nach open wird der Speicher nicht wieder freigegeben.
        /// </summary>
        public override void open()
        {
            this.close();
            ClassMSSQLDatenbank db = (ClassMSSQLDatenbank)actDatenbank;
            lock (db)
            {
                // The adapter is freed right away, also when Fill fails; the data lives on in actDt.
                using (var da = new SqlDataAdapter(actSQL, db.actCnnSql))
                {
                    // Runs inside the connection's transaction, if any, so uncommitted changes are
                    // visible.
                    da.SelectCommand.CommandTimeout = db.actTimeoutSekunden;
                    da.SelectCommand.Transaction = db.actTransaction;
                    actDt = new DataTable();
                    da.Fill(actDt);
                }
            }

        }

        public override void close()
        {
            this.closeDt();
        }
    }
}
