using System;
using System.Data;
using System.Data.SqlClient;


namespace garmeTo
{
    /// <summary>
    /// Kapselt einen einzelnen Datensatz aus einem übergebenen Recordset ab.
    /// </summary>
    public class ClassRow
    {
        /// <summary>
        /// Das Recordset aus dem der Datensatz stammt
        /// </summary>
        public ClassRecordset actRst;

        /// <summary>
        /// Zugriff auf die Daten der Datentabelle
        /// </summary>
        public DataRowView actRow;

        /// <summary>
        /// Wenn der Datensatz neu ist, dann true (es wird ein Insert gemacht), sonst false
        /// </summary>
        public bool actIsNeu;

        /// <summary>
        /// Wenn beim Datensatz der Datensatzwert verändert wurde, dann wird true gesetzt
        /// </summary>
        public bool actChanged;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="rst">Recordset dem der Datensatz angehört</param>
        /// <param name="zeilenNr">Datensatzindex, der dem Datensatz entspricht (beginnt bei 1)</param>
        public ClassRow(ClassRecordset rst, int zeilenNr)
        {
            // A row is created for an existing record and is unchanged until setValue is called.
            this.actIsNeu = false;
            this.actChanged = false;

            this.actRst = rst;
            // zeilenNr starts at 1; the DefaultView index starts at 0, so 1 maps to index 0, and
            // the row follows the view's sort and filter.
            this.actRow = rst.actDt.DefaultView[zeilenNr - 1];
        }

        /// <summary>
        /// Liefert den Wert des angegebenen Feldes
        /// </summary>
        /// <param name="bezeichnung">Gesuchtes Feld, gemäß dem Namen der Spalte in der Datenbank</param>
        /// <returns>Der Wert des gesuchten Feldes</returns>
        public object getValue(string bezeichnung)
        {
            // When actRow is null both get and set do nothing and get returns null.
            if (actRow == null)
                return null;

            Object o = actRow[bezeichnung];
            // DBNull is turned into null so callers test only for null.
            if (System.Convert.IsDBNull(o))
                return null;
            else
                return o;
        }

        /// <summary>
        /// Setzt den gewünschten Feldwert, Datensatz wird als Verändert gekennzeichnet
        /// </summary>
        /// <param name="bezeichnung">Das gesuchte Feld, gemäß dem Namen der Spalte in der Datenbank</param>
        /// <param name="wert">Der zu setzende Wert des Feldes</param>
        public void setValue(string bezeichnung, Object wert)
        {
            if (this.actRow == null)
                return;

            // BeginEdit is called only on the first change, so later changes belong to the same
            // edit.
            if (!actChanged)
            {
                actRow.BeginEdit();
                actChanged = true;
            }

            // Empty strings are stored as DBNull like null, so "" and NULL cannot be told apart
            // afterwards.
            if (wert == null || string.IsNullOrEmpty(wert.ToString()))
                wert = DBNull.Value;

            this.actRow[bezeichnung] = wert;
        }
    }
}
