using System;
using System.Collections.Generic;
using static garmeTo.ModulDatentypen;
using static garmeTo.ModulDatenbank;


namespace garmeTo
{
    /// <summary>
    /// Klasse zur Verwaltung von Preferences
    /// </summary>
    public class ClassPreferences
    {
        /// <summary>
        /// Preferencestypen 
        /// </summary>
        public enum typPreference
        {
            /// <summary>
            /// Globale Preferences (z.B. Standardwerte für alle neuen Benutzer)
            /// </summary>
            global = 0,
            /// <summary>
            /// Benutzerspezifische Preferences (überschreiben globale)
            /// </summary>
            user = 1,
            /// <summary>
            /// Administrative Preferences (haben keine verwendung)
            /// </summary>
            admin = 2,
            /// <summary>
            /// Systembezogene Preferences (nicht verwendet)
            /// </summary>
            system = 3,
            /// <summary>
            /// Anwendungsbezogene Preferences (ohne Sitzung lesbar, Änderung nur für Admins)
            /// </summary>
            application = 4,
            /// <summary>
            /// Eigenschaftsbeschreibungen (Änderung nur für Admins)
            /// </summary>
            propertyDescription = 5,
        }

        /// <summary>
        /// Datenbank in der die Preferences gespeichert sind
        /// </summary>
        private ClassDatenbank actDb;

        /// <summary>
        /// Name der Tabelle der Preferences
        /// </summary>
        private string actTabelle;

        /// <summary>
        /// Gibt an, ob der Datencache verwendet wird
        /// </summary>
        public bool actCacheEnabled { get; private set; }

        /// <summary>
        /// Datencache, enthält alle Preferences die bereits geladen wurden
        /// </summary>
        public Dictionary<string, object> actPreferences = new Dictionary<string, object>();

        /// <summary>
        /// Konstruktor
        /// </summary>
        /// <param name="db">Datenbank in der die Preferences gespeichert sind</param>
        /// <param name="tabelle">Name der Tabelle in der die Preferences gespeichert sind</param>
        /// <param name="cacheEnabled">Standard = true, Zwischenpuffer für Preferences aktivieren</param>
        public ClassPreferences(ClassDatenbank db, string tabelle, bool cacheEnabled = true)
        {
            actDb = db;
            actTabelle = tabelle;
            actCacheEnabled = cacheEnabled;
        }

        /// <summary>
        /// Liefert den gewünschten Preferences-Wert
        /// </summary>
        /// <param name="IDAgentur">agentur</param>
        /// <param name="IDUser">benutzer</param>
        /// <param name="IDPreference">gesuchte preference</param>
        /// <param name="typ">Preference-typ</param>
        /// <param name="standardWert">default-Wert, falls festgelegt, dann wird der Wert unverändert zurückgegeben</param>
        /// <param name="saveMode">nimmt an, dass die ID-preferences nicht lokal/global geschachtelt sind (z.B. für Workflow-ID), typisch ist <code>false</code></param>
        /// <returns>Value der gesuchen Preference oder Standardwert des Users</returns>
        public object getPreference(string IDAgentur, string IDUser, string IDPreference, typPreference typ,  object standardWert, bool saveMode)
        {

            // The cache key contains typ but not saveMode, so the same IDs with a different
            // saveMode share one cache entry.
            string key = getKey(IDAgentur, IDUser, IDPreference, typ); 
            object res = false;

            if (actCacheEnabled)
            {
                lock (actPreferences)
                {
                    // The lookup and the database load run under the lock, so concurrent callers
                    // load a key only once, at the cost of serializing database reads.
                    if (actPreferences.ContainsKey(key))
                        res = actPreferences[key];
                    else
                    {
                        res = getPreferenceEx(IDAgentur, IDUser, IDPreference, typ, standardWert, saveMode);
                        // The default is cached as well when nothing was found, so a later
                        // standardWert for the same key is ignored.
                        actPreferences.Add(key, res);
                    }
                }
            }
            else
            {
                res = getPreferenceEx(IDAgentur, IDUser, IDPreference, typ, standardWert, saveMode);
            }


            return res;

        }

        /// <summary>
        /// Funktion legt Wert für bestimmte preference fest
        /// </summary>
        /// <param name="IDAgentur"></param>
        /// <param name="IDUser"></param>
        /// <param name="IDPreference"></param>
        /// <param name="typ"></param>
        /// <param name="wert"></param>
        /// <param name="datatype"></param>
        /// <returns>true, wenn der Wert in die Datenbank gespeichert wird, ansonsten false</returns>
        public bool setPreference(string IDAgentur, string IDUser, string IDPreference, typPreference typ, object wert, dbFeldTyp datatype)
        {

            string key = getKey(IDAgentur, IDUser, IDPreference, typ);

            if(actCacheEnabled)
            {
                // im Cache steht der Wert im Typ, den das Lesen aus der Datenbank liefert (z.B. Int64 aus JSON als int)
                wert = stringToDataNeutral(dataToStringNeutral(wert, datatype), datatype);
                lock(actPreferences)
                {
                    object cacheValue;
                    bool existsInCache = actPreferences.ContainsKey(key);
                    if(existsInCache)
                    {
                        cacheValue = actPreferences[key];
                        // An unchanged value skips the write and returns false; a cached null is
                        // always written again.
                        if (cacheValue != null && cacheValue.Equals(wert))
                        {
                            return false;
                        }
                    }

                    // The cache is updated only after the database write, so a failed write leaves
                    // the cache unchanged.
                    setPreferenceEx(IDAgentur, IDUser, IDPreference, typ, wert, datatype);

                    if (existsInCache)
                        actPreferences[key] = wert;
                    else
                        actPreferences.Add(key, wert);
                }
            }
            else
            {
                setPreferenceEx(IDAgentur, IDUser, IDPreference, typ, wert, datatype);
            }

            return true;
        }

        private object getPreferenceEx(string IDAgentur, string IDUser, string IDPreference, typPreference typ, object standardWert = null, bool saveMode = false)
        {
            string sel;
            ClassDbRecord rec;

            // In saveMode, all preferences of the owner are loaded and the ID is matched in memory
            // without regard to case.
            string pref = saveMode ? "" : IDPreference;

            sel = getPreferenceSelektion(IDAgentur, IDUser, pref, typ);

            if(saveMode)
            {
                rec = actDb.loadRecords(actTabelle, sel, "propid,value,datatype", "", 0).Find(r => nzStr(r.getValue("propid")).Equals(IDPreference, StringComparison.InvariantCultureIgnoreCase));
            }
            else
            {
                rec = actDb.loadRecordSel(actTabelle, sel, "value,datatype", "");
            }

            if (rec == null)
                return standardWert;

            // Throws if the stored value or datatype has an unexpected type; a NULL value becomes
            // the column's initial value from loadRecords.
            var s = (string)rec.getValue("value");
            var datatype = (dbFeldTyp)rec.getValue("datatype");

            return stringToDataNeutral(s, datatype);
        }

        private void setPreferenceEx(string IDAgentur, string IDUser, string IDPreference, typPreference typ, object wert, dbFeldTyp datatype)
        {
            string sel;
            bool neu;

            // The existing row is looked for with the same selection used for reading, so reads
            // and writes address the same record.
            sel = getPreferenceSelektion(IDAgentur, IDUser, IDPreference, typ);
            var rec = actDb.loadRecordSel(actTabelle, sel, "*", "");
            neu = (rec == null);

            if (neu)
            {
                string obj;

                obj = getPreferenceObjekt(typ);

                rec = new ClassDbRecord();
                // A new record gets a fresh GUID and an owner; IDUser is filled only for user
                // preferences.
                rec.setValue("system_id", ModulSystem.newGUID());
                rec.setValue("system_idobject", obj);

                rec.setValue("IDAgentur", IDAgentur);
                if (typ == typPreference.user)
                    rec.setValue("IDUser", IDUser);
                rec.setValue("propID", IDPreference);
            }

            // The value is always stored as neutral text along with its type, so reading can
            // convert it back.
            rec.setValue("datatype", datatype);
            string s = dataToStringNeutral(wert, datatype);
            rec.setValue("value", s);

            ModulData.saveRecordIntern(actDb, actTabelle, rec, neu);
        }

        /// <summary>
        /// Liefert die SQL-Where-Klausel für Zugriff in Preferences-Tabelle
        /// </summary>
        /// <param name="IDAgentur">aktuelle Agentur</param>
        /// <param name="IDUser">aktueller Benutzer</param>
        /// <param name="IDPreference">gesuchte preference</param>
        /// <param name="typ">entsprechender Typ der Preference</param>
        /// <returns>generierte SQL-Where-Klausel (ohne Where) für Sucheanfrage</returns>
        private string getPreferenceSelektion(string IDAgentur, string IDUser, string IDPreference, typPreference typ)
        {
            string res = "";
            string obj;

            obj = getPreferenceObjekt(typ);

            // Global preferences filter only by object and, when given, agency; the user filter
            // applies only to typ user.
            res = "system_idobject=" + sqlStringKonstEx(obj, "'", false, false);
            if (!string.IsNullOrEmpty(IDPreference))
                res = appendBedingung(res, "propID=" + sqlStringKonstEx(IDPreference, "'", false, false), "AND");
            if (!string.IsNullOrEmpty(IDAgentur))
                res = res + " AND IDAgentur=" + sqlStringKonstEx(IDAgentur, "'", false, false);
            if (typ == typPreference.user)
                res = res + " AND IDUser=" + sqlStringKonstEx(IDUser, "'", false, false);

            return res;
        }

        /// <summary>
        /// Liefert den benötigten PreferenceObjekt-Namen
        /// </summary>
        /// <param name="typ">gewünschter preference-typ</param>
        /// <returns>entsprechender Namen</returns>
        private string getPreferenceObjekt(typPreference typ)
        {
            // An undefined enum value gives an empty object name, which matches only rows with an
            // empty system_idobject.
            switch (typ)
            {
                case typPreference.global:
                    return "preferencesGlobal";

                case typPreference.user:
                    return "preferencesUsers";

                case typPreference.admin:
                    return "preferencesAdmins";

                case typPreference.system:
                    return "preferencesSystem";

                case typPreference.application:
                    return "preferencesApplication";

                case typPreference.propertyDescription:
                    return "preferencesPropertyDescription";

                default:
                    return "";
            }
        }

        /// <summary>
        /// Liefert den notwendigen Key für die HashTable um die Anfragezeit zu reduzieren
        /// </summary>
        /// <param name="IDAgentur"></param>
        /// <param name="IDUser"></param>
        /// <param name="IDPreference"></param>
        /// <param name="typ"></param>
        /// <returns></returns>
        private string getKey(string IDAgentur, string IDUser, string IDPreference, typPreference typ)
        {
            // Parts are joined with commas and empty parts are skipped, e.g. ("A", "", "p", user) gives
            // "A,p,user", the same as ("", "A", "p", user).
            string res = "";
            if (!string.IsNullOrEmpty(IDAgentur))
            {
                if (!string.IsNullOrEmpty(res))
                    res += ",";
                res += IDAgentur;
            }
            if (!string.IsNullOrEmpty(IDUser))
            {
                if (!string.IsNullOrEmpty(res))
                    res += ",";
                res += IDUser;
            }
            if (!string.IsNullOrEmpty(res))
                res += ",";
            res += IDPreference + "," + typ;

            return res;
        }
    }


}
