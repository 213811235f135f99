using System;

namespace garmeTo
{
    /// <summary>
    /// Unterstützt den Streaming-Datenzugriff auf ganze Tabellen, um die Notwendigkeit, grosse Recordsets im Speicher zu halten zu vermeiden.
    /// </summary>
    public class ClassDbRecordStreamer
    {
        /// <summary>
        /// Connection is only borrowed; this class never opens or closes it.
        /// </summary>
        private ClassDatenbank actDbInterface;
        private int actPaketGroesse;
        private ClassDbRecordList actPaket;
        private int actPaketIndex;
        private string actTabelle;
        private string actFelder;
        private string actKeyFeld;
        private int actMaxDatensätze;
        private string actSel;
        private int actCount;
        private string actLastID = "";
        /// <summary>
        /// Counts records handed out so far; compared against actMaxDatensätze to stop early.
        /// </summary>
        public int actIndex;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="datenbank">Datenbankverbindung, wird NICHT geschlossen bei Dispose.</param>
        /// <param name="tabelle">Tabelle aus welcher Daten gelesen werden sollen</param>
        /// <param name="sel">SQL-Selektion für auszulesende Daten</param>
        /// <param name="felder">Felder die ausgelesen werden, mit Komma getrennt, ohne Leerzeichen</param>
        /// <param name="keyFeld">Eindeutiger Schlüssel (für Paging), wird automatisch den Feldern angefügt in der internen Abfrage.</param>
        /// <param name="paketGroesse">Grösse eines einzelnen Pakets (Anzahl von Records die intern im Speicher gehalten werden)</param>
        /// <param name="maxDatensätze">Optionale maximale Anzahl von zürckzugebenden Datensätzen für Test.</param>
        public ClassDbRecordStreamer(ClassDatenbank datenbank, string tabelle, string sel, string felder, string keyFeld, int paketGroesse = 500, int maxDatensätze = 0)
        {
            actDbInterface = datenbank;
            actPaketGroesse = paketGroesse;
            actTabelle = tabelle;
            actKeyFeld = keyFeld;
            actMaxDatensätze = maxDatensätze;
            actSel = sel;
            if (felder != "*")
            {
                // The key field is appended so every loaded record carries it for keyset paging;
                // with "*" it is already included.
                felder = felder + "," + keyFeld;
            }
            actFelder = felder;
            // Row count is taken once at construction; rows inserted or deleted later do not
            // change actCount.
            object obj = datenbank.dLookupSel(tabelle, "count(" + keyFeld + ")", sel, 0, "");
            actCount = ModulDatentypen.nzInt(obj);
        }

        /// <summary>
        /// Liest den nächsten  Datenbankensatz in die Tabelle und gibt ihn zurück.
        /// </summary>
        /// <returns>null wenn kein weiterer Datensatz vorhanden.</returns>
        public ClassDbRecord nextRecord()
        {
            // A limit of 0 or less means no limit.
            if (actMaxDatensätze > 0)
            {
                if (actIndex >= actMaxDatensätze)
                {
                    return null;
                }
            }
            string sel;
            // A new packet is loaded only when none exists yet or the current one is used up.
            if (actPaket == null || actPaketIndex >= actPaket.Count)
            {
                sel = actSel;
                // Keyset paging: the next packet starts after the last key seen, so keyFeld must
                // be unique and the packet must be ordered by it, otherwise rows are skipped or
                // repeated.
                if (!string.IsNullOrEmpty(actLastID))
                {
                    // The last key is quoted as a string constant, so comparison follows the
                    // database's ordering for that constant type.
                    sel = ModulDatenbank.appendBedingung(sel, actKeyFeld + ">" + actDbInterface.objToSqlConst(actLastID), "AND");
                }
                actPaket = actDbInterface.loadRecords(actTabelle, sel, actFelder, actKeyFeld, actPaketGroesse);
                // An empty packet ends the stream; further calls query again and return null
                // again.
                if (actPaket.Count == 0)
                {
                    return null;
                }
                actPaketIndex = 0;
            }
            ClassDbRecord record = actPaket.getRecord(actPaketIndex);
            actPaketIndex++;
            actIndex++;
            // Remembered as a string; a null key becomes whatever nzStr yields and would break the
            // paging condition.
            actLastID = ModulDatentypen.nzStr(record.getValue(actKeyFeld));
            return record;
        }
    }
}
