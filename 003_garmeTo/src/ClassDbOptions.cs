using System;


namespace garmeTo
{
    /// <summary>
    /// Kapselt den Zugriff auf eine Zentrale Stelle in der Datenbank, in der
    /// einzelne Werte gespeichert werden können (anstatt die Options.ini-Datei
    /// für eine Datenbank zu verwenden.
    /// </summary>
    public class ClassDbOptions
    {
        /// <summary>
        /// Datenbank in der die Commonoptions gespeichert sind
        /// </summary>
        ClassDatenbank actDb;

        /// <summary>
        /// Tabelle für die Optionen (normalerweise "commonOptions")
        /// </summary>
        string actTabelle;

        /// <summary>
        /// Spaltename für die Option (normalerweise "system_id")
        /// </summary>
        string actIDFeld;

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="db">Datenbank in der die Commonoptions gespeichert sind</param>
        /// <param name="tabelle">Tabelle für die Optionen (normalerweise "commonOptions")</param>
        /// <param name="IDFeld">Spaltename für die Option (normalerweise "system_id")</param>
        public ClassDbOptions(ClassDatenbank db, string tabelle, string IDFeld = "system_id")
        {
            actDb = db;
            actTabelle = tabelle;
            actIDFeld = IDFeld;
        }

        /// <summary>
        /// Liefert den Wert der angegebenen Option.
        /// </summary>
        /// <param name="feld">ID der Option die gesucht wird</param>
        /// <param name="datentyp">der zu liefernde Datentyp</param>
        /// <param name="defaultValue">Standardwert wenn die Option nicht gefunden wird</param>
        /// <returns>Den konvertierten Wert der Option</returns>
        public Object getOption(string feld, ModulDatentypen.dbFeldTyp datentyp, Object defaultValue)
        {

            // A missing options table gives the default without querying.
            if (!actDb.checkTabelleVorhanden(actTabelle))
                return defaultValue;


            // If the row is missing, the default goes through nzStr and stringToDataNeutral as
            // well, so it comes back converted to datentyp, not unchanged.
            string wert = ModulDatentypen.nzStr(actDb.dLookup(actTabelle, "value", feld, defaultValue, actIDFeld));
            return ModulDatentypen.stringToDataNeutral(wert, datentyp);
        }
    }


}
