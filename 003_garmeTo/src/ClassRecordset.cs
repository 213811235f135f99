using System;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace garmeTo
{
    /// <summary>
    /// Repräsentiert das Ergebnis einer Datenbankabfrage für die jeweils verwendete Datenbank.
    /// </summary>
    public abstract class ClassRecordset
    {
        /// <summary>
        /// Die Datentabelle in der das Abfrageergebnis gespeichert wird
        /// </summary>
        public DataTable actDt;

        /// <summary>
        /// Die Datenbank auf der die Abfrage ausgeführt wurde
        /// </summary>
        public ClassDatenbank actDatenbank;

        /// <summary>
        /// Der SQL-String, der die Abfrage definiert
        /// </summary>
        public string actSQL;

        /// <summary>
        /// Fürhrt die Abfrage auf der Datenbank aus
        /// </summary>
        public abstract void open();

        /// <summary>
        /// Schließt das Recordset
        /// </summary>
        public abstract void close();

        /// <summary>
        /// Erstellt ein Objekt für ein Recordset.
        /// </summary>
        /// <param name="datenbank">Die Datenbank auf der die Abfrage ausgeführt werden soll.</param>
        /// <param name="sql">Der SQL-String der die Abfrage definiert.</param>
        public ClassRecordset(ClassDatenbank datenbank, string sql)
        {
            // Only stores the query; nothing runs until open is called.
            this.actDatenbank = datenbank;
            this.actSQL = sql;
        }

        /// <summary>
        /// Finalizer für das Recordset. Räumt vorhandene Datentabellen ab.
        /// </summary>
        ~ClassRecordset()
        {
            // The finalizer calls the subclass's close, which must therefore be safe to call even
            // if open never ran.
            close();
        }

        /// <summary>
        /// Schließt die Datentabelle des Recordsets, sofern vorhanden.
        /// </summary>
        protected void closeDt()
        {
            // Sets actDt to null after disposing, so a second close does nothing and count then
            // returns 0.
            if (actDt != null)
            {
                actDt.Dispose();
                actDt = null;
            }
        }

        /// <summary>
        /// Liefert die Anzahl der Datensätze, die dem Abfrageergebnis entsprechen.
        /// </summary>
        /// <returns>Anzahl der Datensätze</returns>
        public int count()
        {
            // A recordset that is not open reports 0 rows, not an error.
            if (actDt == null)
                return 0;

            return actDt.DefaultView.Count;
        }

        /// <summary>
        /// Liefert den durch den Index spezifizierten Datensatz aus dem Recordset zurück.
        /// </summary>
        /// <param name="zeilenNr">Datensatzindex, der dem Datensatz entspricht (beginnt bei 1)</param>
        /// <returns>Der angeforderte Datensatz des Abfrageergebnisses</returns>
        public ClassRow getRow(int zeilenNr)
        {
            // Out-of-range numbers return null, but actDt must not be null; on an unopened
            // recordset this line throws.
            if (zeilenNr < 1 || zeilenNr > actDt.DefaultView.Count)
                return null;

            return new ClassRow(this, zeilenNr);
        }
    }
}
