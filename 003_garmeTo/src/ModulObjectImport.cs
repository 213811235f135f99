/*
 * Copies object and property definitions from the "objects" and "properties" tables into
 * "APIObjects" and "APIProperties". Every record written in one run is stamped with the same
 * change time, and delOldRecords is then called with that time. syncObjects is the entry point: it
 * reads pending object ids from the "info" record, clears that marker, opens a second database
 * when none is passed, and hands off to importObjectsEx. importObjectsEx calls importObjects
 * either once for all objects or once per id. importObjects writes each object and then calls
 * importProperties with the object's form and list order, which set property sort and list
 * visibility; getFormat and getAuswahlliste each derive one property column.
 */
using System;
using System.Linq;

namespace garmeTo
{
    public static class ModulObjectImport
    {
        /// <summary>
        /// Each entry is an object id and a lower-cased bound_on value joined by "_", the same key
        /// importProperties builds. Properties whose key appears here are neither inserted nor
        /// updated.
        /// </summary>
        public static readonly string[] nichtImportierteFelder = {
            "523458883_plz",
            "523458883_ort",
            "-7_blz",
            "-7_bic"
        };
        /// <summary>
        /// A null or empty nurIDObjekt selects every object of the application through
        /// getbrimeVexObjSelektion; any other value selects only the object with that system_id.
        /// Objects are read ordered by name, and importProperties runs once per object read.
        /// </summary>
        public static void importObjects(ClassDatenbank db, string IDApplikation, ClassFortschritt fortschritt, string nurIDObjekt, ClassDatenbank initDb)
        {
            string sel, objSystemId;
            ClassDbRecordList tblReclist;
            ClassDbRecord rDorbenex;
            bool istNeu;
            string boundon;
            string[] formOrder;
            string[] listOrder;
            string objName;
            DateTime? systemDeleteAt;
            // One timestamp for the whole run. It is written as system_last_change_at on every
            // object and passed to importProperties and delOldRecords, so all records of one run
            // carry the same value.
            DateTime t = DateTime.Now;
            if (string.IsNullOrEmpty(nurIDObjekt))
            {
                sel = ModulImport.getbrimeVexObjSelektion(IDApplikation, "system_id", true, false);
            }
            else
            {
                sel = "system_id=" + db.objToSqlConst(nurIDObjekt);
            }
            tblReclist = db.loadRecords("objects", sel, "*", "name");
            // Counter of processed objects for the progress bar; it only advances when fortschritt
            // is not null.
            int i = 1;
            string tblName;
            foreach (var robj in tblReclist)
            {
                objSystemId = robj.getValue("system_id").nzStr();
                objName = robj.getValue("name").nzStr();
                systemDeleteAt = (DateTime?)robj.getValue("system_delete_at");
                tblName = robj.getValue("table_name").nzStr();
                if (fortschritt != null)
                {
                    fortschritt.updateInfo("Importiere Dorbenex-Objekt: " + objName);
                    // Passes the total and the 1-based position, e.g. the third of 10 objects
                    // reports (10, 3).
                    fortschritt.updateProgbar(tblReclist.Count, i);
                    i++;
                }
                sel = "system_id=" + db.objToSqlConst(objSystemId);
                rDorbenex = db.loadRecordSel("APIObjects", sel, "*");
                // istNeu decides between insert and update in the db.update call below.
                istNeu = (rDorbenex == null);
                if (istNeu)
                {
                    // A deleted source object without a target record is skipped entirely. The
                    // continue also jumps past importProperties, so its properties are not
                    // imported either.
                    if (systemDeleteAt != null)
                    {
                        continue;
                    }
                    rDorbenex = new ClassDbRecord();
                    // System fields are copied only for new records, so an existing target keeps
                    // its own system fields.
                    ModulImport.copySystemFelder(robj, rDorbenex, "objects");
                }
                else
                {
                    // A target of another record type is not overwritten: setting it to null skips
                    // the object write, but its properties are still imported below.
                    if (rDorbenex.getValue("system_recordtyp").nzInt() != (int)ModulDatenbank.RecordTyp.brimeVex)
                    {
                        rDorbenex = null;
                    }
                }
                if (rDorbenex != null)
                {
                    rDorbenex.setValue("system_last_change_at", t);
                    rDorbenex.setValue("name", objName);
                    // Written even when null, so a source object that is no longer deleted also
                    // clears the deletion date on the target.
                    rDorbenex.setValue("system_delete_at", systemDeleteAt);
                    ModulImport.copyFeld(robj, rDorbenex, "is_group");
                    ModulImport.copyFeld(robj, rDorbenex, "order_by");
                    ModulImport.copyFeld(robj, rDorbenex, "group", "group_field");
                    ModulImport.copyFeld(robj, rDorbenex, "address_field");
                    ModulImport.copyFeld(robj, rDorbenex, "selection");
                    ModulImport.copyFeld(robj, rDorbenex, "parent_field");
                    ModulImport.copyFeld(robj, rDorbenex, "image_index");
                    ModulImport.copyFeld(robj, rDorbenex, "syncField");
                    ModulImport.copyFeld(robj, rDorbenex, "no_user_filter", "", true);
                    ModulImport.copyFeld(robj, rDorbenex, "idapplication");
                    rDorbenex.setValue("table_name", tblName);
                    // form_order is copied onto the object only for the table data_adressen,
                    // compared case-insensitively.
                    if (tblName.ToLower() == "data_adressen")
                    {
                        ModulImport.copyFeld(robj, rDorbenex, "form_order", "", false);
                    }
                    // An empty basicIDObject is derived from the table name. For example,
                    // "Data_Buchungen" lower-cases to "data_buchungen" and becomes "provision";
                    // any table not listed becomes "verwaltung".
                    boundon = robj.getValue("basicIDObject").nzStr();
                    if (string.IsNullOrEmpty(boundon))
                    {
                        switch(tblName.ToLower())
                        {
                            case "data_provisiondiscounts":
                            case "data_provisiondefinitionsagencies":
                            case "data_provisiondefinitionsemployees":
                            case "data_provisiondefinitionsrisks":
                            case "data_provisionemployeeallocation":
                            case "data_buchungen":
                            case "data_vermittleraufteilungen":
                            case "data_vermittlerprovisionen":
                                boundon = "provision";
                                break;
                            default:
                                boundon = "verwaltung";
                                break;
                        }
                    }
                    rDorbenex.setValue("basicIDObject", boundon);
                    ModulImport.copyFeld(robj, rDorbenex, "objektversionsystem", "version_object");
                    ModulImport.copyFeld(robj, rDorbenex, "tabellenversionsystem", "version_database");
                    // Every written object gets this record type, which is what the record-type
                    // check above tests on later runs.
                    rDorbenex.setValue("system_recordTyp", ModulDatenbank.RecordTyp.brimeVex);
                    db.update("APIObjects", 
                        "system_id", 
                        rDorbenex, 
                        istNeu);
                }
                // *_FormOrder und *_ListOrder werden in importProperties gesetzt.
                formOrder = robj.getValue("form_order").nzStr().ToLower().Split(';');
                // Both orders are lower-cased because importProperties compares them with the
                // lower-cased bound_on. An empty field splits into a single empty entry.
                listOrder = robj.getValue("list_order").nzStr().ToLower().Split(';');
                // Runs for every object that was not skipped, even when the object record itself
                // was left unchanged because it has another record type.
                importProperties(db, objSystemId, IDApplikation, formOrder, listOrder, t, initDb);
            }
            // Cleanup of both tables runs only for a full import, and with an empty filter. A
            // single-object run relies on the per-object cleanup at the end of importProperties.
            if (string.IsNullOrEmpty(nurIDObjekt))
            {
                ModulImport.delOldRecords(db, "APIObjects", t, ModulDatenbank.RecordTyp.brimeVex, "");
                ModulImport.delOldRecords(db, "apiproperties", t, ModulDatenbank.RecordTyp.brimeVex, "");
            }
        }

        /// <summary>
        /// Reads the object's properties, excluding types 4 and 11 and those with an sqlFunktion.
        /// It inserts or updates each one in APIProperties stamped with changeAt, then calls
        /// delOldRecords for this object only.
        /// </summary>
        private static void importProperties(ClassDatenbank db, string IDObjekt, string IDApplikation, 
                                             string[] formOrder, string[] listOrder, 
                                             DateTime changeAt, ClassDatenbank initDb)
        {
            string sel = ModulImport.getbrimeVexObjSelektion(IDApplikation, "IDobject", true, false) + 
                            " AND IDobject=" + db.objToSqlConst(IDObjekt) +
                            " AND NOT type IN (4,11) AND sqlFunktion is null";
            var tblRecList = db.loadRecords("properties", sel, "*", "");
            string systemId;
            DateTime? t;
            ClassDbRecord rDorbenex;
            bool istNeu;
            foreach (var r in tblRecList)
            {
                bool continueForEach = false;
                string boundon = r.getValue("bound_on").nzStr().ToLower();
                // For example, IDObjekt "523458883" with bound_on "PLZ" gives the key
                // "523458883_plz", which is listed, so that property is skipped.
                if (!nichtImportierteFelder.Contains(IDObjekt + "_" + boundon))
                {
                    systemId = r.getValue("system_id").nzStr();
                    t = (DateTime?)r.getValue("system_delete_at");
                    sel = "system_id=" + db.objToSqlConst(systemId);
                    rDorbenex = db.loadRecordSel("APIProperties", sel, "*");
                    istNeu = (rDorbenex == null);
                    if (istNeu)
                    {
                        // A deleted source property without a target record is not created.
                        if (t != null)
                        {
                            continue;
                        }
                        rDorbenex = new ClassDbRecord();
                        ModulImport.copyFeld(r, rDorbenex, "idObject");
                        ModulImport.copySystemFelder(r, rDorbenex, "properties");
                        // New records start with "standard" read and write groups; values found in
                        // initDb further down replace these.
                        rDorbenex.setValue("groupRead", "standard");
                        rDorbenex.setValue("groupWrite", "standard");
                    }
                    else
                    {
                        // A target of another record type keeps its fields: the flag skips every
                        // assignment below.
                        if (rDorbenex.getValue("system_recordTyp").nzInt() != (int)ModulDatenbank.RecordTyp.brimeVex)
                        {
                            continueForEach = true;
                        }
                    }
                    if (!continueForEach)
                    {
                        rDorbenex.setValue("system_last_change_at", changeAt);
                        rDorbenex.setValue("bound_on", boundon);
                        rDorbenex.setValue("system_delete_at", t);
                        ModulImport.copyFeld(r, rDorbenex, "name");
                        ModulImport.copyFeld(r, rDorbenex, "IDobject");
                        ModulImport.copyFeld(r, rDorbenex, "show_in_brief_info", "", true);
                        ModulImport.copyFeld(r, rDorbenex, "istEchteRelation", "", true);
                        ModulImport.copyFeld(r, rDorbenex, "listValues");
                        ModulImport.copyFeld(r, rDorbenex, "isAutoBerichtFeld", "", true);
                        ModulImport.copyFeld(r, rDorbenex, "ampelFeldtyp");
                        ModulImport.copyFeld(r, rDorbenex, "ampelIndex");
                        ModulImport.copyFeld(r, rDorbenex, "hide_name", "", true);
                        ModulImport.copyFeld(r, rDorbenex, "is_compare_field", "", true);
                        ModulImport.copyFeld(r, rDorbenex, "field_size");
                        ModulImport.copyFeld(r, rDorbenex, "istIndiziert", "", true);
                        ModulImport.copyFeld(r, rDorbenex, "objektFeld");
                        ModulImport.copyFeld(r, rDorbenex, "idapplication");
                        ModulImport.copyFeld(r, rDorbenex, "id_auto_value");
                        ModulImport.copyFeld(r, rDorbenex, "show_derivation");
                        var defaultValue = r.getValue("default_value").nzStr();
                        // Default values starting with "=" or containing "{" are stored as empty,
                        // e.g. "=heute" becomes "". Any other value is copied unchanged.
                        if (defaultValue.StartsWith("=") || defaultValue.Contains("{"))
                        {
                            defaultValue = "";
                        }
                        rDorbenex.setValue("default_value", defaultValue);
                        int datatypDb = r.getValue("datatype_database").nzInt();
                        // Database type 8 is stored as 3 and 11 as 2; all other values pass
                        // through unchanged.
                        if (datatypDb == 8)
                        {
                            datatypDb = 3;
                        }
                        else if (datatypDb == 11)
                        {
                            datatypDb = 2;
                        }
                        rDorbenex.setValue("datatype_database", datatypDb);
                        int datatypUser = r.getValue("datatype_user").nzInt();
                        string datenstr1 = "";
                        // Same mapping for the user type. For 11 it also prepares a fixed
                        // three-entry list, used as listValues only when the property has no
                        // IDList.
                        if (datatypUser == 8)
                        {
                            datatypUser = 3;
                        }
                        else if (datatypUser == 11)
                        {
                            datatypUser = 2;
                            datenstr1 = "0=unbekannt;1=ja;2=nein";
                        }
                        rDorbenex.setValue("datatype_user", datatypUser);
                        string tableSub = r.getValue("idSub_Object").nzStr();
                        // One fixed source value is replaced by "objects". The type-8 check runs
                        // afterwards, so for type 8 ClassObject.IDObjektDokumente always wins.
                        if (tableSub == "984577711")
                        {
                            tableSub = "objects";
                        }
                        if (r.getValue("type").nzInt() == 8)
                        {
                            tableSub = ClassObject.IDObjektDokumente;
                        }
                        rDorbenex.setValue("idSub_Object", tableSub);
                        // hide_relation is only written when a sub object is set, as the inverse
                        // of show_as_relation.
                        if (!string.IsNullOrEmpty(tableSub))
                        {
                            var showAsRelation = r.getValue("show_as_relation").nzBool();
                            rDorbenex.setValue("hide_relation", !showAsRelation);
                        }
                        var format = getFormat(r);
                        rDorbenex.setValue("format", format);
                        string liste;
                        // A referenced list takes precedence over the fixed list; either result
                        // overwrites the listValues copied earlier.
                        string idList = r.getValue("IDList").nzStr();
                        if (!string.IsNullOrEmpty(idList))
                        {
                            liste = getAuswahlliste(db, idList);
                        }
                        else
                        {
                            liste = datenstr1;
                        }
                        rDorbenex.setValue("listValues", liste);
                        // showInList is true when bound_on appears in list_order.
                        int index = Array.IndexOf(listOrder, boundon);
                        rDorbenex.setValue("showInList", (index != -1));
                        index = Array.IndexOf(formOrder, boundon);
                        // sort is the 1-based form_order position times 10, e.g. "name;plz;ort"
                        // with bound_on "plz" gives index 1, so sort 20. A property missing from
                        // form_order keeps -1.
                        if (index != -1) index = (index + 1) * 10;
                        rDorbenex.setValue("sort", index);
                        rDorbenex.setValue("system_recordTyp", ModulDatenbank.RecordTyp.brimeVex);
                        // Group rights are looked up by system_id in initDb's apiproperties and,
                        // when found, override both the defaults and the existing values.
                        var rgroup = initDb.loadRecord("apiproperties", systemId, "groupread,groupwrite", "system_id");
                        if (rgroup != null)
                        {
                            rDorbenex.setValue("groupread", rgroup.getValue("groupread"));
                            rDorbenex.setValue("groupwrite", rgroup.getValue("groupwrite"));
                        }
                        // The source segment is set first so that a matching propertyoptions row
                        // can replace it.
                        ModulImport.copyFeld(r, rDorbenex, "segment");
                        // Das um die FTs erweiterte Segment hat Vorrang, wenn in der Tabelle Eigenschaften vorhanden.
                        if (db.checkTabelleVorhanden("propertyoptions"))
                        {
                            // Matches the property by bound_on and object id together with a fixed
                            // system_idobject, ignoring deleted rows; that row's datenstr1 becomes
                            // the segment.
                            var rPropopt = db.loadRecordSel("propertyoptions", 
                                "gebundenan=" + db.objToSqlConst(boundon) + " and system_idobject='65e2848f-12e4-468a-9df1-70a368721c23'" + 
                                " and idobjekt=" + db.objToSqlConst(IDObjekt) + " and system_delete_at is null", "*");
                            if (rPropopt != null)
                            {
                                ModulImport.copyFeld(rPropopt, rDorbenex, "datenstr1", "segment");
                            }
                        }
                    }
                    db.update("APIProperties", "system_id", rDorbenex, istNeu);
                }
            }
            // Cleanup is limited to this object's properties through the IDobject filter, so it
            // also runs on single-object imports.
            ModulImport.delOldRecords(db, "APIProperties", changeAt, ModulDatenbank.RecordTyp.brimeVex, "IDobject=" + db.objToSqlConst(IDObjekt));
        }
        /// <summary>
        /// Checks run in order of precedence: type 8 gives "image", then datatype_user 6 with
        /// notizTyp 0 or 2 gives "rtf" or "html", and otherwise idcommand decides. For example,
        /// datatype_user 6, notizTyp 1 and idcommand "3" falls through to "email"; no match gives
        /// "".
        /// </summary>
        private static string getFormat(ClassDbRecord von)
        {
            if (von.getValue("type").nzInt() == 8)
            {
                return "image";
            }
            if (von.getValue("datatype_user").nzInt() == 6)
            {
                switch (von.getValue("notizTyp").nzInt())
                {
                    case 0: return "rtf";
                    case 2: return "html";
                }
            }
            switch (von.getValue("idcommand").nzStr())
            {
                case "1": return "phonenumber";
                case "2": return "url";
                case "3": return "email";
                default: return "";
            }

        }

        /// <summary>
        /// Builds a semicolon-separated list from List_Values ordered by name. An empty IDList or a
        /// missing Lists record gives "". For an encoded list the rows (name "ja", value "1") and
        /// (name "nein", value "2") give "1=ja;2=nein"; otherwise they give "ja;nein".
        /// </summary>
        private static string getAuswahlliste(ClassDatenbank db, string IDList)
        {
            if (string.IsNullOrEmpty(IDList))
            {
                return "";
            }
            var rList = db.loadRecord("Lists", IDList, "*", "system_id");
            if (rList == null)
            {
                return "";
            }
            bool coded = rList.getValue("encoded").nzBool();
            string sel = "IDlist=" + db.objToSqlConst(IDList);
            ClassDbRecordList recList = db.loadRecords("List_Values", sel, "*", "name");
            string name, wert;
            string erg = "";
            foreach (ClassDbRecord r in recList)
            {
                name = r.getValue("name").nzStr();
                wert = r.getValue("value").nzStr();
                // The separator is added only before the second and later entries, so the result
                // has no leading or trailing ";".
                if (!string.IsNullOrEmpty(erg))
                {
                    erg += ";";
                }
                if (coded)
                {
                    erg += wert + "=" + name;
                }
                else
                {
                    erg += name;
                }
            }
            return erg;
        }
        /// <summary>
        /// Returns false without importing when immerAlle is false and no object ids are pending;
        /// otherwise it imports and returns true. The pending value is either "*" for all objects
        /// or ids separated by "|".
        /// </summary>
        public static bool syncObjects(ClassDatenbank actDb, ClassFortschritt fortschritt, bool immerAlle, ClassDatenbank initDb = null)
        {
            ClassDbRecord infoRec = actDb.loadRecord("info", "1", "*", "id");
            // The info record may lack the field apiImportObjekte; then no ids are pending, and
            // only immerAlle can start an import.
            bool istImportNow = infoRec.existFeld("apiImportObjekte");
            string objektIds = istImportNow ? infoRec.getValue("apiImportObjekte").nzStr() : "";
            if (!immerAlle && string.IsNullOrEmpty(objektIds))
            {
                return false;
            }
            string idAppl = infoRec.getValue("idapplication").nzStr();
            if (istImportNow)
            {
                // A partial record holding only the key and the cleared field, written as an
                // update, resets the pending marker before the import starts.
                ClassDbRecord r = new ClassDbRecord();
                r.setValue("id", "1");
                r.setValue("apiImportObjekte", null);
                actDb.update("info", "id", r, false);
            }
            // A caller-supplied initDb is used as is. Otherwise the init database below the
            // install path is opened here, and the using block disposes of it once the import
            // finishes.
            if (initDb != null)
            {
                importObjectsEx(actDb, fortschritt, immerAlle, objektIds, idAppl, initDb);
            }
            else
            {
                using (var dorbenexInitDb = ModulDatenbank.getDatenbank(ModulDatenordner.getInitDatenbank(ModulSystem.InstallPfad())))
                {
                    dorbenexInitDb.open();
                    importObjectsEx(actDb, fortschritt, immerAlle, objektIds, idAppl, dorbenexInitDb);
                }
            }
            return true;
        }
        private static void importObjectsEx(ClassDatenbank actDb, ClassFortschritt fortschritt, 
                                            bool immerAlle, string objektIds, string idAppl,
                                            ClassDatenbank initDb)
        {
            // immerAlle or "*" triggers one full run with an empty id, which includes the global
            // cleanup. Otherwise each "|"-separated id is imported alone, e.g. "12|34" gives two
            // single-object runs.
            if (immerAlle || objektIds == "*")
            {
                importObjects(actDb, idAppl, fortschritt, "", initDb);
            }
            else
            {
                foreach(string idObj in objektIds.Split('|'))
                {
                    importObjects(actDb, idAppl, fortschritt, idObj, initDb);
                }
            }
        }
    }
}
