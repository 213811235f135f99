using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace garmeTo
{
    [Serializable]
    /// <summary>
    /// Klasse, welche einen Datensatz beschreibt.
    /// ISerializable wird verwendet, um Datenserialisierung für Datenzugriffsfunktionalität definieren zu können.
    /// </summary>
    public class ClassDbRecord : ISerializable
    {
        public const string feldBez_id = ModulDatenbank.systemID;
        public const string feldBez_systemRecordTyp = ModulDatenbank.systemRecordTyp;
        public const string feldBez_deleteAt = ModulDatenbank.systemDeleteAt;

        /// <summary>
        /// Enthält alle Feldwerte eines Datensatzes, da der Spaltenname hier in Kleinbuchstaben vorliegen muss, erfolgen alle Getter/Setter-Operation
        /// case-insensitiv ab.
        /// </summary>
        public Dictionary<string, object> _Dictionary;

        /// <summary>
        /// Standard-Konstruktor, der das interne Dictionary initialisiert.
        /// </summary>
        public ClassDbRecord()
        {
            this._Dictionary = new Dictionary<string, object>();
        }

        /// <summary>
        /// Serialisierungskonstruktor, bei Deserialisierung wird die Feld-Objekt-Paarungen übernommen (mit toLower überschreibt den Namen).
        /// </summary>
        /// <param name="info">Information</param>
        /// <param name="context">Context</param>
        protected ClassDbRecord(SerializationInfo info, StreamingContext context)
        {
            // Entries go through setValue so names are stored in lower case and enums are stored
            // as integers.
            this._Dictionary = new Dictionary<string, object>();
            SerializationInfoEnumerator enumerator = info.GetEnumerator();
            while (enumerator.MoveNext())
            {
                SerializationEntry entry = enumerator.Current;
                this.setValue(entry.Name, entry.Value);

            }
        }


        /// <summary>
        /// Liefert den speziellen Vergleichswert
        /// </summary>
        /// <param name="gebundenAn"></param>
        /// <returns></returns>
        public object getValue(string gebundenAn)
        {
            // Keys are always stored in lower case, so lookups ignore case; keys placed directly
            // in _Dictionary with upper case cannot be found here.
            gebundenAn = gebundenAn.ToLower();

            if (this._Dictionary.Keys.Contains(gebundenAn))
                return this._Dictionary[gebundenAn];
            else
                return null;
        }

        /// <summary>
        /// Funktion setzt den gewünschten speziellen Vergleichswert
        /// </summary>
        /// <param name="gebundenAn"></param>
        /// <param name="wert"></param>
        public virtual void setValue(string gebundenAn, object wert)
        {
            // Enums are stored as Int32 so serialization and SQL conversion see plain integers.
            if (wert != null && wert.GetType().IsEnum)
                wert = Convert.ToInt32(wert);
            

            gebundenAn = gebundenAn.ToLower();

            if (this._Dictionary.Keys.Contains(gebundenAn))
                this._Dictionary[gebundenAn] = wert;
            else this._Dictionary.Add(gebundenAn, wert);
        }

        /// <summary>
        /// Funktion listet den gewünschten speziellen Vergleichswert
        /// </summary>
        /// <param name="gebundenAn"></param>
        /// <returns></returns>
        public bool existFeld(string gebundenAn)
        {
            gebundenAn = gebundenAn.ToLower();
            return this._Dictionary.ContainsKey(gebundenAn);
        }

        /// <summary>
        /// Funktion löscht den gewünschten speziellen Vergleichswert
        /// </summary>
        /// <param name="gebundenAn"></param>
        public void removeFeld(string gebundenAn)
        {
            gebundenAn = gebundenAn.ToLower();
            this._Dictionary.Remove(gebundenAn);
        }

        /// <summary>
        /// Erstellt eine Kopie des aktuellen Datensatzes
        /// </summary>
        /// <returns></returns>
        public ClassDbRecord copy()
        {
            var res = new ClassDbRecord();
            foreach (KeyValuePair<string, object> i in this._Dictionary)
            {
                // Copies the entries directly, keeping the keys exactly as stored; the values
                // themselves are not cloned.
                res._Dictionary.Add(i.Key, i.Value);
            }

            return res;
        }

        /// <summary>
        /// Speichert einen Datensatz in einer Datenbank
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tabelle"></param>
        /// <param name="neu"></param>
        public virtual void save(ClassDatenbank db, string tabelle, bool neu = false)
        {
            db.update(tabelle, "system_id", this, neu);
        }

        /// <summary>
        /// Komponiert ein Info-Objekt mit den gesuchten Informationen.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            object obj;
            foreach (string key in this._Dictionary.Keys)
            {
                obj = this._Dictionary[key];
                // Each field becomes its own serialization entry named after its lower-case key.
                info.AddValue(key, obj);
            }
        }

    }

}
