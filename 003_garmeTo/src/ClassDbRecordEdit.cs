using System;
using System.Collections.Generic;
using System.Linq;


namespace garmeTo
{
    /// <summary>
    /// Editierbare Version des Datensatzes bzw. des Objekts.
    /// </summary>
    public class ClassDbRecordEdit : ClassDbRecord
    {
        /// <summary>
        /// Dictionary der Veränderungen, bei Sichern ist die Reihenfolge sehr wichtig!!
        /// </summary>
        public Dictionary<string, string> actChanges;


        /// <summary>
        /// Konstruktor, bei fehlendem Datensatz wird ein neuer Datensatz verwendet.
        /// </summary>
        /// <param name="record">zu verwendener Datensatz</param>
        public ClassDbRecordEdit(ClassDbRecord record = null)
        {
            if (record != null)
            {
                // The dictionary is shared, not copied, so changes here also change the given
                // record.
                this._Dictionary = record._Dictionary;
            }
        }

        /// <summary>
        /// Funktion legt den Wert eines Datensatz neu fest (z.B. mit Control verbinden), erstellt einen Eintrag
        /// in die Liste der Datensätze mit der Gebundenen Spalte des Datensatzes und
        /// dem Namen des Felds (evtl. nicht notwendig).
        /// </summary>
        /// <param name="gebundenAn">Gebundene Spalte des Datensatzes</param>
        /// <param name="wert">Neuer Feldwert des Datensatzes</param>
        public override void setValue(string gebundenAn, object wert)
        {
            // Records a change only when the value really changes; the old value is read before
            // base.setValue overwrites it.
            object oldValue = this.getValue(gebundenAn);

            base.setValue(gebundenAn, wert);

            if (!Equals(oldValue, wert))
                this.addChange(gebundenAn);
        }

        /// <summary>
        /// Funktion fügt der Liste der Änderungen des Datensatzes einen weiteren
        /// Datensatz hinzu.
        /// </summary>
        /// <param name="gebundenAn">Eintrag der hinzugefügt werden soll</param>
        public void addChange(string gebundenAn)
        {
            if (actChanges == null)
                actChanges = new Dictionary<string, string>();

            // Each field is listed once, in the order of its first change.
            if (actChanges.Keys.Contains(gebundenAn) == false)
                actChanges.Add(gebundenAn, gebundenAn);
        }

        /// <summary>
        /// Speichert einen Datensatz in der Datenbank, kann neuen und äterenn Datensatz speichern.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tabelle"></param>
        /// <param name="neu"></param>
        public override void save(ClassDatenbank db, string tabelle, bool neu = false)
        {
            ClassDbRecord rec;

            // A new record is written in full; an existing one sends only the changed fields plus
            // system_id as the key.
            if (neu)
                rec = this;
            else
            {
                rec = new ClassDbRecord();
                if (this.actChanges != null)
                {
                    foreach (KeyValuePair<string, string> change in this.actChanges)
                    {
                        rec.setValue(change.Key, this.getValue(change.Key));
                    }
                }
                rec.setValue("system_id", this.getValue("system_id"));
            }

            db.update(tabelle, "system_id", rec, neu);
            // The change list is cleared only after update returns, so after a failure the changes
            // remain for another try.
            this.actChanges = null;
        }

    }


}
