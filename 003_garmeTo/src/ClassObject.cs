/*
 * Holds one object definition loaded from an APIObjects record: its table, filter fields, form
 * order and group read/write IDs. Other code queries it as a schema and hierarchy node. An object
 * may point to a basic object, and init copies unset settings from that object, so settings
 * inherit down the whole chain. Properties, relations, derivations, sync properties and the column
 * list are loaded lazily from the database and cached under lock(this). refresh clears most of
 * these caches and runs init again. Group objects own no rows themselves; their selection expands
 * to the IDs of all non-group derivations beneath them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.ServiceModel;
using System.Security.Cryptography;

namespace garmeTo
{
    public class ClassObject
    {
        /// <summary>
        /// Fixed object IDs that the rights code compares against; for example, active contracts
        /// and documents are exempt from the customer-portal archive rule in
        /// ClassObjectRightGesamt.
        /// </summary>
        public const string IDObjektDokumente = "-8";
        public const string IDObjektKundenAktive = "96357322";
        public const string IDObjektVerträge = "-5";
        public const string IDObjektVerträgeAktive = "-54346245";
        public const string IDObjektSchäden = "-57";
        public const string IDObjektAufgabenTermine = "-58";
        public const string IDObjektApplikationen = "bb4530af-08fb-4baf-ab19-da12ee71b874";

        public ClassDatenordner actDatenordner;
        public ClassDbRecord actRecord;

        public string actID;
        public string actName;
        public string actDbSource;
        public string actZusatzSelection;

        public bool actIsObjectGroup;
        public bool actNoAdressFilter;

        public string actOrderBy;
        public string actGroupField;
        public string actAddressField;
        public string actParentField;
        public string actImageIndex;

        public DateTime? actVersionObject;
        public DateTime? actVersionDatabase;

        /// <summary>
        /// ID of a group that gets rights on this object without further checks. ModulObjectRight
        /// grants read when a group's ID equals actGroupRead, and grants write and delete when it
        /// equals actGroupWrite.
        /// </summary>
        public string actGroupRead;
        public string actGroupWrite;

        public string actIDBasicObject;
        public ClassObject actBasicObject;

        public Dictionary<string, ClassProperty> actProperties;
        public Dictionary<string, ClassRelation> actRelations;
        /// <summary>
        /// Derivations keyed by ID. getAbleitungen creates this dictionary if needed but does not
        /// fill it; it only checks its size against the database. actAlleAbleitungenBestimmt
        /// records that this check has passed.
        /// </summary>
        public Dictionary<string, ClassObject> actAbleitungen;
        private bool actAlleAbleitungenBestimmt;
        /// <summary>
        /// Cached bracketed column list built by getAllFields; refresh does not reset it.
        /// </summary>
        private string actAllFields;
        public bool actbrimeVex;
        public bool actNoUserFilter;
        public string[] actFormOrder;

        public string actSyncField;
        public Dictionary<string, ClassProperty> actSyncProperties;

        /// <summary>
        /// Random value in the range 0 to 998, drawn once per instance.
        /// </summary>
        public int id = new Random().Next(999);

        #region Initialisierung/Refresh
        public ClassObject(ClassDatenordner service, ClassDbRecord record)
        {
            actDatenordner = service;
            init(record);
        }

        /// <summary>
        /// Called from the constructor and again from refresh with a freshly loaded record. Table,
        /// order, group, address and parent field names are lower-cased, so generated column lists
        /// and comparisons use one spelling.
        /// </summary>
        private void init(ClassDbRecord record)
        {
            actRecord = record;

            actID = ModulDatentypen.nzStr(actRecord.getValue("system_id"));
            actName = ModulDatentypen.nzStr(actRecord.getValue("name"));
            actIsObjectGroup = ModulDatentypen.nzBool(actRecord.getValue("is_group"));
            actNoAdressFilter = ModulDatentypen.nzBool(actRecord.getValue("no_adress_filter"));
            actDbSource = ModulDatentypen.nzStr(actRecord.getValue("table_name")).ToLower();
            actOrderBy = ModulDatentypen.nzStr(actRecord.getValue("order_by")).ToLower();
            actGroupField = ModulDatentypen.nzStr(actRecord.getValue("group_field")).ToLower();
            actAddressField = ModulDatentypen.nzStr(actRecord.getValue("address_field")).ToLower();
            actParentField = ModulDatentypen.nzStr(actRecord.getValue("parent_field")).ToLower();
            actImageIndex = ModulDatentypen.nzStr(actRecord.getValue("image_index"));
            // An image index of "0" counts as unset, so a derived object with index 0 still
            // inherits the basic object's index further down.
            if (actImageIndex == "0") actImageIndex = "";
            actIDBasicObject = ModulDatentypen.nzStr(actRecord.getValue("basicIDobject"));
            actZusatzSelection = ModulDatentypen.nzStr(actRecord.getValue("selection"));
            // Direct casts: these columns must hold a DateTime or null, otherwise the cast throws
            // InvalidCastException.
            actVersionObject = (DateTime?)actRecord.getValue("version_object");
            actVersionDatabase = (DateTime?)actRecord.getValue("version_database");

            actGroupRead = ModulDatentypen.nzStr(record.getValue("groupRead"));
            actGroupWrite = ModulDatentypen.nzStr(record.getValue("groupWrite"));

            // Only counts as an Dorbenex object when the Datenordner runs in Dorbenex mode and the ID
            // also exists in the "objects" table.
            actbrimeVex = actDatenordner != null && actDatenordner.actbrimeVex &&
                !ModulDatentypen.isNull(actDatenordner.actDb.dLookup("objects", "system_id", actID, null, "system_id"), ModulDatentypen.dbFeldTyp.typText);

            actNoUserFilter = ModulDatentypen.nzBool(actRecord.getValue("no_user_filter"));

            actSyncField = ModulDatentypen.nzStr(actRecord.getValue("syncField"));

            // form_order is a semicolon-separated list, lower-cased before splitting; for example,
            // "Name;Ort" becomes ["name","ort"].
            string formOrder = ModulDatentypen.nzStr(actRecord.getValue("form_order"));
            if (!string.IsNullOrEmpty(formOrder))
            {
                actFormOrder = formOrder.ToLower().Split(';');
            }

            // The result of getObject is dereferenced at once, so the basic object must be
            // resolvable here. That object ran init itself, so its values already include what it
            // inherited, and copying one level covers the whole chain.
            if (!string.IsNullOrEmpty(actIDBasicObject))
            {
                actBasicObject = actDatenordner.getObject(actIDBasicObject, true);

                // Einstellungen des Basisobjektes wenn nicht an der Ableitung vorhanden
                if (string.IsNullOrEmpty(actAddressField)) actAddressField = actBasicObject.actAddressField;
                if (string.IsNullOrEmpty(actParentField)) actParentField = actBasicObject.actParentField;
                if (string.IsNullOrEmpty(actImageIndex)) actImageIndex = actBasicObject.actImageIndex;
                if (string.IsNullOrEmpty(actSyncField)) actSyncField = actBasicObject.actSyncField;
                if (string.IsNullOrEmpty(actOrderBy)) actOrderBy = actBasicObject.actOrderBy;
                if (string.IsNullOrEmpty(actGroupField)) actGroupField = actBasicObject.actGroupField;
                // For the basic object IDs -6 and -62, the basic object's form order always
                // replaces this object's own. Otherwise it is only a fallback when this object has
                // none.
                if (actFormOrder == null || actIDBasicObject == "-6" || actIDBasicObject == "-62")
                {
                    actFormOrder = actBasicObject.actFormOrder;
                }
            }

            // Writes the effective values, possibly inherited and lower-cased, back into the
            // record, so code reading the record instead of the fields sees the same settings.
            record.setValue("table_name", actDbSource);
            record.setValue("address_field", actAddressField);
            record.setValue("parent_field", actParentField);
            record.setValue("image_index", actImageIndex);
            record.setValue("order_by", actOrderBy);
            record.setValue("group_field", actGroupField);
            record.setValue("syncField", actSyncField);
        }


        /// <summary>
        /// Drops the lazily loaded caches, reloads the APIObjects row by system_id and runs init
        /// again, all under lock(this). If the row is gone and throwExceptions is false, the caches
        /// stay cleared while the other fields keep their old values. The derivation dictionary is
        /// kept and only its verified flag is reset, so the next getAbleitungen checks it again.
        /// </summary>
        public void refresh(bool throwExceptions = true)
        {
            lock (this)
            {
                actProperties = null;
                actRelations = null;
                actAlleAbleitungenBestimmt = false;
                actSyncProperties = null;

                ClassDbRecord record = actDatenordner.actDb.loadRecord("APIObjects", actID, "*", "system_id");
                if (record == null)
                {
                    if (throwExceptions)
                    {
                        throw new NotSupportedException("Objekt '" + actID + "' nicht gefunden");
                    }
                    else
                    {
                        return;
                    }
                }
                init(record);
            }
        }
        #endregion

        #region allgemein
        /// <summary>
        /// Follows basic objects upward for as long as the next one has a table. For example, C
        /// (table "c") -&gt; B (table "b") -&gt; A (no table) returns B. An object whose basic
        /// object has no table returns itself.
        /// </summary>
        public ClassObject getRootSource()
        {
            ClassObject objekt = this;
            while (objekt.actBasicObject != null && !string.IsNullOrEmpty(objekt.actBasicObject.actDbSource))
            {
                objekt = objekt.actBasicObject;
            }
            return objekt;
        }

        /// <summary>
        /// Builds "[col1],[col2]" from the table's column schema, lower-cased and without
        /// system_changes, and caches it. A table without columns leaves an empty string, which is
        /// rebuilt on every call.
        /// </summary>
        public string getAllFields()
        {
            lock (this)
            {
                if (string.IsNullOrEmpty(actAllFields))
                {
                    System.Data.DataTable schema = actDatenordner.actDb.getColumnSchemaData(actDbSource);
                    actAllFields = "";
                    foreach (System.Data.DataRow feld in schema.Rows)
                    {
                        string name = ((string)feld["COLUMN_NAME"]).ToLower();
                        if (name != "system_changes")
                        {
                            if (!string.IsNullOrEmpty(actAllFields)) actAllFields += ",";
                            actAllFields += "[" + name + "]";
                        }
                    }
                }
            }
            return actAllFields;
        }

        /// <summary>
        /// Returns null for non-group objects. Locks the shared object collection first and then
        /// this instance, the same order getExplizitRelations uses.
        /// </summary>
        public Dictionary<string, ClassObject> getAbleitungen()
        {
            if (!actIsObjectGroup)
            {
                return null;
            }

            lock (actDatenordner.actObjects)
            {
                lock (this)
                {
                    if (!actAlleAbleitungenBestimmt)
                    {
                        if (actAbleitungen == null)
                        {
                            actAbleitungen = new Dictionary<string, ClassObject>();
                        }

                        // Selects the non-deleted objects whose basicIDobject is this object,
                        // limited by the current application selection. Each one is resolved
                        // through getObject and must name this object as its basic object,
                        // otherwise the call throws.
                        string sel = "basicIDobject=" + actDatenordner.actDb.objToSqlConst(actID) + " AND system_delete_at is null";
                        sel = ModulDatenbank.appendBedingung(sel, actDatenordner.getApplikationSelektion(), "AND");
                        ClassDbRecordList records = actDatenordner.actDb.loadRecords("APIObjects", sel, "system_id", "", 0);
                        foreach (ClassDbRecord record in records)
                        {
                            string ID = ModulDatentypen.nzStr(record.getValue("system_id"));
                            ClassObject Objekt = actDatenordner.getObject(ID, true);
                            if (Objekt.actBasicObject.actID != actID)
                            {
                                throw new InvalidOperationException("Ungüliges Basis-Objekt");
                            }
                        }
                        // The loaded record count must equal the dictionary's size. On a mismatch
                        // the call throws and the flag stays false, so the check runs again on the
                        // next call.
                        if (records.Count != actAbleitungen.Count)
                        {
                            throw new InvalidOperationException("Unerwartete Anzahl von Ableitungen für '" + actName + " (" + actID + ")'");
                        }
                        actAlleAbleitungenBestimmt = true;
                    }
                }
            }
            return actAbleitungen;
        }

        public Dictionary<string, ClassObject> getAlleAbleitungen()
        {
            Dictionary<string, ClassObject> alleAbleitungen = new Dictionary<string, ClassObject>();
            doGetAlleAbleitungen(alleAbleitungen);
            return alleAbleitungen;
        }


        /// <summary>
        /// Depth-first collection of non-group objects only. A group adds nothing itself and
        /// recurses into its derivations. A leaf reached twice makes Dictionary.Add throw
        /// ArgumentException.
        /// </summary>
        public void doGetAlleAbleitungen(Dictionary<string, ClassObject> alleAbleitungen)
        {
            if (!actIsObjectGroup)
            {
                alleAbleitungen.Add(actID, this);
            }
            else
            {
                foreach (KeyValuePair<string, ClassObject> ableitung in getAbleitungen())
                {
                    ableitung.Value.doGetAlleAbleitungen(alleAbleitungen);
                }
            }
        }

        /// <summary>
        /// A plain object yields system_idobject=&lt;its ID&gt;. A group yields system_idobject IN
        /// (...) over all leaf derivations, each ID formatted by sqlStringKonstEx; for example,
        /// leaves 10 and 11 give an IN list of those two. A group without leaves returns
        /// ModulDatenbank.leereSelektion.
        /// </summary>
        public string getIDObjektSelektion()
        {
            string selObjekt = "";

            if (!actIsObjectGroup)
            {
                return "system_idobject=" + ModulDatenbank.sqlStringKonstEx(actID, "'", false, false);
            }
            else
            {
                Dictionary<string, ClassObject> ableitungen = getAlleAbleitungen();
                if (ableitungen.Count == 0)
                {
                    return ModulDatenbank.leereSelektion;
                }
                else
                {
                    foreach (KeyValuePair<string, ClassObject> ableitung in ableitungen)
                    {
                        if (!string.IsNullOrEmpty(selObjekt))
                        {
                            selObjekt += ",";
                        }
                        selObjekt += ModulDatenbank.sqlStringKonstEx(ableitung.Value.actID, "'", false, false);
                    }
                    return "system_idobject IN (" + selObjekt + ")";
                }
            }
        }

        #endregion

        #region Properties 
        /// <summary>
        /// Returns the properties the user may read, or all of them when benutzer is null. When
        /// actFormOrder is set, names in the form order come first in that order and the rest
        /// follow in their previous order.
        /// </summary>
        public Dictionary<string, ClassProperty> getProperties(ClassUser benutzer)
        {
            Dictionary<string, ClassProperty> properties = new Dictionary<string, ClassProperty>();
            getPropertiesEx(benutzer, properties);

            if (actFormOrder != null)
            {
                Dictionary<string, ClassProperty> sortProperties = new Dictionary<string, ClassProperty>();
                Dictionary<string, ClassProperty> basicProperties = new Dictionary<string, ClassProperty>();
                // Unfiltered set used only to read segments, so a segment from a property the user
                // cannot read still carries forward to later properties.
                getPropertiesEx(null, basicProperties);

                string segment = "";

                for (int i = 0; i < actFormOrder.Length; i++)
                {
                    string name = actFormOrder[i];

                    if (basicProperties.ContainsKey(name))
                    {
                        // The current segment is the last non-empty segment met so far in form
                        // order.
                        string akt = ModulDatentypen.nzStr(basicProperties[name].actRecord.getValue("segment"));
                        if (!string.IsNullOrEmpty(akt) && segment != akt)
                        {
                            segment = akt;
                        }
                    }


                    if (properties.ContainsKey(name))
                    {
                        ClassProperty prop = properties[name];
                        sortProperties.Add(name, prop);
                        properties.Remove(name);

                        // A property without its own segment gets the current one written into its
                        // record. That record belongs to the cached property instance, so the
                        // change persists for later callers. For example, with order a,b,c, a in
                        // segment "Kopf", and b and c without a segment, b and c are both set to
                        // "Kopf".
                        if (!string.IsNullOrEmpty(segment) && string.IsNullOrEmpty((string)prop.actRecord.getValue("segment")))
                        {
                            prop.actRecord.setValue("segment", segment);
                        }
                    }
                }
                foreach (KeyValuePair<string, ClassProperty> pair in properties)
                {
                    sortProperties.Add(pair.Key, pair.Value);
                }
                properties = sortProperties;
            }
            return properties;
        }
        /// <summary>
        /// Fills the dictionary from the root of the basic chain downward, so a derived object's
        /// explicit property replaces an inherited one with the same key. The inherited entry is
        /// removed before the right check, so an override the user may not read hides that key
        /// entirely rather than falling back to the base version. Returns the dictionary that was
        /// passed in.
        /// </summary>
        public Dictionary<string, ClassProperty> getPropertiesEx(ClassUser benutzer, Dictionary<string, ClassProperty> properties)
        {
            if (actBasicObject != null)
            {
                actBasicObject.getPropertiesEx(benutzer, properties);
            }

            // Explizite Eigenschaften diesem Objektes
            foreach (KeyValuePair<string, ClassProperty> actPair in getExplizitProperties())
            {
                if (properties.ContainsKey(actPair.Key))
                {
                    properties.Remove(actPair.Key);
                }
                ClassProperty prop = actPair.Value;
                if (benutzer == null || ModulPropertyRight.getPropertyRight(benutzer, this, prop, ClassRight.typRechteTyp.read) == ClassRight.typRecht.erlaubt)
                {
                    properties.Add(actPair.Key, actPair.Value);
                }
            }
            return properties;
        }

        /// <summary>
        /// Loads and caches this object's own non-deleted APIProperties rows for the current
        /// application, ordered by sort and then name, keyed by each property's actDbSource. Two
        /// rows with the same actDbSource make Add throw.
        /// </summary>
        private Dictionary<string, ClassProperty> getExplizitProperties()
        {
            lock (this)
            {
                if (actProperties == null)
                {
                    actProperties = new Dictionary<string, ClassProperty>();

                    string sel = "idObject=" + ModulDatenbank.sqlStringKonstEx(actID, "'", false, false) + " AND system_delete_at is null";
                    sel = ModulDatenbank.appendBedingung(sel, actDatenordner.getApplikationSelektion(), "AND");
                    ClassDbRecordList records = actDatenordner.actDb.loadRecords("APIProperties", sel, "*", "sort, name", 0);

                    foreach (ClassDbRecord record in records)
                    {
                        ClassProperty Eigenschaft = new ClassProperty(this, record);
                        actProperties.Add(Eigenschaft.actDbSource, Eigenschaft);
                    }
                }
            }
            return actProperties;
        }
        #endregion

        #region Beziehungen
        /// <summary>
        /// An object without a basic object returns its cached explicit-relations dictionary
        /// itself, so callers share that instance.
        /// </summary>
        public Dictionary<string, ClassRelation> getRelations(ClassUser benutzer)
        {
            Dictionary<string, ClassRelation> ergebnis = new Dictionary<string, ClassRelation>();

            if (string.IsNullOrEmpty(actIDBasicObject))
            {
                // Grundobjekt
                return getExplizitRelations();
            }
            else
            {
                ergebnis = new Dictionary<string, ClassRelation>();

                // Ableitung
                for (ClassObject OAbl = this; OAbl != null; OAbl = OAbl.actBasicObject)
                {
                    // Walks from this object up through its basic objects; the first object in the
                    // chain to supply a key wins. A relation the user may not read does not claim
                    // its key, so a relation with the same key further up can still be added.
                    foreach (KeyValuePair<string, ClassRelation> actPair in OAbl.getExplizitRelations())
                    {
                        if (!ergebnis.ContainsKey(actPair.Key))
                        {
                            ClassRelation relation = actPair.Value;

                            if (benutzer == null || ModulObjectRight.getObjectRight(benutzer, relation.actSubObject, ClassRight.typRechteTyp.read).istErlaubt())
                            {
                                ergebnis.Add(actPair.Key, relation);
                            }
                        }
                    }
                }
                return ergebnis;
            }
        }

        /// <summary>
        /// Caches the relations in which this object is the sub-object: APIProperties rows with
        /// idSub_Object equal to this ID that are neither hidden nor deleted. Objects and
        /// derivations are resolved inside, so the object collection is locked first and then this
        /// instance, as in getAbleitungen.
        /// </summary>
        private Dictionary<string, ClassRelation> getExplizitRelations()
        {
            lock (actDatenordner.actObjects)
            {
                lock (this)
                {
                    if (actRelations == null)
                    {
                        actRelations = new Dictionary<string, ClassRelation>();

                        string sel = "idSub_Object=" + ModulDatenbank.sqlStringKonstEx(actID, "'", false, false) + " AND hide_relation=0 AND system_delete_at is null";
                        sel = ModulDatenbank.appendBedingung(sel, actDatenordner.getApplikationSelektion(), "AND");
                        ClassDbRecordList records = actDatenordner.actDb.loadRecords("APIProperties", sel, "*", "", 0);

                        foreach (ClassDbRecord record in records)
                        {

                            ClassObject superObj = actDatenordner.getObject(ModulDatentypen.nzStr(record.getValue("idObject")), true);
                            // When the owning object has no table, or the row sets
                            // show_derivation, one relation is created per leaf derivation of the
                            // owner. Otherwise a single relation points at the owner. Relations
                            // are keyed by actID, and a duplicate key throws.
                            if (string.IsNullOrEmpty(superObj.actDbSource) || ModulDatentypen.nzBool(record.getValue("show_derivation")))
                            {
                                foreach (KeyValuePair<string, ClassObject> objPair in superObj.getAlleAbleitungen())
                                {
                                    ClassRelation relation = new ClassRelation(this, record, objPair.Value);
                                    actRelations.Add(relation.actID, relation);
                                }
                            }
                            else
                            {
                                ClassRelation relation = new ClassRelation(this, record, superObj);
                                actRelations.Add(relation.actID, relation);
                            }
                        }
                    }
                }
            }
            return actRelations;
        }
        #endregion

        #region Hilfsfunktionen 
        /// <summary>
        /// Caches, from the unfiltered and form-ordered properties, those marked immerAbgleichen or
        /// abgleichenFallsAusgefüllt. refresh clears this cache.
        /// </summary>
        public Dictionary<string, ClassProperty> getSyncEigenschaften()
        {
            lock (this)
            {
                if (actSyncProperties == null)
                {
                    actSyncProperties = new Dictionary<string, ClassProperty>();
                    foreach (KeyValuePair<string, ClassProperty> actPair in getProperties(null))
                    {
                        ClassProperty prop = actPair.Value;
                        if (prop.actTypAbgleichFeld == ClassProperty.typAbgleichFeld.immerAbgleichen || prop.actTypAbgleichFeld == ClassProperty.typAbgleichFeld.abgleichenFallsAusgefüllt)
                        {
                            actSyncProperties.Add(actPair.Key, prop);
                        }
                    }
                }
            }
            return actSyncProperties;
        }

        /// <summary>
        /// Searches all properties of the chain and ignores user rights.
        /// </summary>
        public ClassProperty findProperty(string feld, bool exceptionIfNotFound = true)
        {
            return ModulDatenordner.findPropertyEx(getProperties(null), feld, exceptionIfNotFound);
        }

        public bool istAbleitungOderGleich(string IDBasisObjekt)
        {
            if (actID == IDBasisObjekt)
            {
                return true;
            }
            else
            {
                return istAbleitung(IDBasisObjekt);
            }
        }
        /// <summary>
        /// Strict ancestor test: returns true only if the ID appears among the basic objects above
        /// this one. istAbleitungOderGleich also accepts the object itself.
        /// </summary>
        public bool istAbleitung(string IDBasisObjekt)
        {
            for (ClassObject Basis = actBasicObject; Basis != null; Basis = Basis.actBasicObject)
            {
                if (Basis.actID == IDBasisObjekt)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Column list for the user's readable properties, with system_id and system_idobject
        /// placed in front when no property supplies them. For example, readable name and ort give
        /// "[system_id],[system_idobject],[name],[ort]".
        /// </summary>
        public string getFelder(ClassUser benutzer)
        {
            string felder = "";

            Dictionary<string, ClassProperty> properties = getProperties(benutzer);

            if (!properties.ContainsKey("system_id")) { felder = addFeld(felder, "system_id"); }
            if (!properties.ContainsKey("system_idobject")) { felder = addFeld(felder, "system_idobject"); }

            foreach (KeyValuePair<string, ClassProperty> pair in properties)
            {
                felder = addFeld(felder, pair.Key);
            }
            return felder;
        }

        private string addFeld(string felder, string feld)
        {
            if (!string.IsNullOrEmpty(felder)) felder += ",";
            felder += "[" + feld.ToLower() + "]";
            return felder;
        }
        #endregion

        /// <summary>
        /// Comma-separated list of all ancestor IDs, nearest first. For C -&gt; B -&gt; A it
        /// returns "B,A"; an object without a basic object gives an empty string.
        /// </summary>
        public string getBasicObjects()
        {
            string s = "";
            for (ClassObject obj = actBasicObject; obj != null; obj = obj.actBasicObject)
            {
                if (!string.IsNullOrEmpty(s))
                {
                    s += ",";
                }
                s += obj.actID;
            }
            return s;
        }
    }
}
