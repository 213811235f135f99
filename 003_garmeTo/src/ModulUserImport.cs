/*
 * Copies users, groups, memberships and rights from the brimeVex tables users_groups and
 * user_rights into APIGroups, APIGroupMembers, APIObjectRights and APIPropertyRights. syncUser
 * reads an import request from the info record and calls importUser for all users or for listed
 * IDs. importUser writes each user or group and its parent membership, and calls importRights for
 * its rights. Every record written in one run is stamped with the same changeAt, and delOldRecords
 * is then called with that timestamp and the brimeVex record type. Existing rows of another record
 * type are left untouched by every update path.
 */
using System;

namespace garmeTo
{
    public static class ModulUserImport
    {
        public const string IDObjektUserGroupbrimeVex = "43957379";
        /// <summary>
        /// A users_groups row whose system_idobject equals this value is imported as a group; any
        /// other value makes it a user.
        /// </summary>
        public const string IDObjektGroupbrimeVex = "43957380";
        public const string IDObjektUserbrimeVex = "43957381";

        /// <summary>
        /// When nurIDUser is empty, all non-deleted rows except kundenportal are imported and the
        /// global cleanup at the end runs; otherwise only the row with that system_id is imported.
        /// </summary>
        public static void importUser(ClassDatenbank db, ClassFortschritt fortschritt, string nurIDUser = "")
        {
            string IDGruppe;
            string filterBed;
            string userInfo;
            DateTime? delAt;
            bool IDObjektistGruppe;
            int zeile = 1;
            // One timestamp for the whole run; importRights, importMitgliedschaft and every
            // delOldRecords call receive this same value.
            DateTime changeAt = DateTime.Now;

            // Unlike the full-run filter, the single-ID filter does not exclude deleted rows.
            if (string.IsNullOrEmpty(nurIDUser))
                filterBed = "system_id<>'kundenportal' AND system_delete_at is null";
            else
                filterBed = "system_id=" + db.objToSqlConst(nurIDUser);

            ClassDbRecordList userList = db.loadRecords("users_groups", filterBed);

            foreach (ClassDbRecord updateuser in userList)
            {
                IDGruppe = ModulDatentypen.nzStr(updateuser.getValue("system_id"));
                // The group flag selects the system-field set for copySystemFelder and decides
                // whether user-only fields are copied.
                IDObjektistGruppe = ModulDatentypen.nzStr(updateuser.getValue("system_idobject")) == ModulUserImport.IDObjektGroupbrimeVex;
                userInfo = ModulDatentypen.nzStr(updateuser.getValue("name"));

                // For a row with no APIGroups record yet, a value here skips the row entirely,
                // including its rights.
                delAt = (DateTime?)updateuser.getValue("system_delete_at");

                if (fortschritt != null)
                {
                    fortschritt.updateInfo("Importiere Dorbenex-Benutzer: " + userInfo);
                    // Passes userList.Count and the 1-based counter zeile, so the first row
                    // reports 1 of N.
                    fortschritt.updateProgbar(userList.Count, zeile);

                    //  bei verarbeiteten Datensätzen muss auch der Fortschrittsindikator neu gesetzt werden.
                    zeile++;
                }

                filterBed = "system_id=" + db.objToSqlConst(IDGruppe);
                ClassDbRecord usergroup = db.loadRecordSel("APIGroups", filterBed);

                bool newGroup = usergroup == null;
                if (newGroup)
                {
                    if (delAt.HasValue)
                        continue;

                    usergroup = new ClassDbRecord();

                    if (!IDObjektistGruppe)
                        //  der Benutzer ist nach dem Import sofort freigeschaltet
                        usergroup.setValue("status", ModulDatenordner.typUserStatus.freigeschaltet);
                }
                else
                {
                    // A changed password resets status and the failed-login counter; if the
                    // ownership check below drops the record, these changes are never saved.
                    if (ModulDatentypen.nzStr(updateuser.getValue("password")) != ModulDatentypen.nzStr(usergroup.getValue("password")))
                    {   // das Passwort wurde geändert, daher den Benutzer wieder freischalten.
                        usergroup.setValue("status", ModulDatenordner.typUserStatus.freigeschaltet);
                        usergroup.setValue("failedLoginCount", 0);
                    }

                    if (ModulDatentypen.nzInt(usergroup.getValue("system_recordTyp")) != (int)ModulDatenbank.RecordTyp.brimeVex)
                        //  gehört nicht der brimeVex Importier-Software, darf daher auch nicht überschrieben werden (z.B. Kundenportal)
                        usergroup = null;
                }

                // usergroup is null here only for a record of another record type; importRights
                // below still runs for it.
                if (usergroup != null)
                {
                    // Only users receive email (set to the name), password, the filter flags, the
                    // employee ID stored as IDAdresse and the parent group ID.
                    ModulImport.copySystemFelder(updateuser, usergroup, IDObjektistGruppe ? "groups" : "users");
                    usergroup.setValue("system_last_change_at", changeAt);
                    usergroup.setValue("name", userInfo);
                    if (!IDObjektistGruppe)
                    {// Benutzer
                        usergroup.setValue("email", userInfo);
                        ModulImport.copyFeld(updateuser, usergroup, "password", "", false);
                        ModulImport.copyFeld(updateuser, usergroup, "keinBenutzerFilter", "", true);
                        ModulImport.copyFeld(updateuser, usergroup, "showRecordsWithoutUser", "", true);
                        ModulImport.copyFeld(updateuser, usergroup, "kundenportalbenutzeranlegensperren", "", true);
                        ModulImport.copyFeld(updateuser, usergroup, "IDMitarbeiter", "IDAdresse", false);
                        ModulImport.copyFeld(updateuser, usergroup, "touchVollversion", "", true);
                        ModulImport.copyFeld(updateuser, usergroup, "IDparent_user_group", "", false);
                        // salt is copied only when the source has that column, so sources without
                        // it still import.
                        if (updateuser.existFeld("salt"))
                            ModulImport.copyFeld(updateuser, usergroup, "salt", "", false);
                    }

                    // Marking the row with the brimeVex type lets later runs pass the ownership
                    // check and overwrite it.
                    usergroup.setValue("system_recordTyp", (int)ModulDatenbank.RecordTyp.brimeVex);
                    //  insert or update
                    db.update("APIGroups", "system_id", usergroup, newGroup);

                    // Read from the source row, so a parent membership is written for groups too,
                    // although IDparent_user_group is copied into APIGroups only for users.
                    string IDVaterGruppe = ModulDatentypen.nzStr(updateuser.getValue("IDparent_user_group"));

                    if (!string.IsNullOrEmpty(IDVaterGruppe))
                        // Mitgliedschaft des neuen Benutzers in der Vatergruppe (Bediener-Recht)
                        importMitgliedschaft(db, IDVaterGruppe, IDGruppe, changeAt);

                    //  alte iDMembers des Batches auf gelöscht stellen
                    //  die IDMembers werden ohne system_last_change_at auf neuen Stand gebracht
                    string sBedGruppenMitglieder = "IDMember=" + db.objToSqlConst(IDGruppe);
                    // Runs after importMitgliedschaft, which stamps the parent membership with
                    // this same changeAt.
                    ModulImport.delOldRecords(db, "APIGroupMembers", changeAt, ModulDatenbank.RecordTyp.brimeVex, sBedGruppenMitglieder);
                }

                //  Rechte der Gruppe importieren
                importRights(db, IDGruppe, userInfo, changeAt);
            }

            // The global cleanup runs only on a full import; after a single-ID run, other users'
            // rows would not carry this changeAt.
            if (string.IsNullOrEmpty(nurIDUser))
            {
                //  alte Datensätze löschen
                ModulImport.delOldRecords(db, "apigroups", changeAt, ModulDatenbank.RecordTyp.brimeVex);
                ModulImport.delOldRecords(db, "apigroupmembers", changeAt, ModulDatenbank.RecordTyp.brimeVex);
                ModulImport.delOldRecords(db, "apiobjectrights", changeAt, ModulDatenbank.RecordTyp.brimeVex);
                ModulImport.delOldRecords(db, "apipropertyrights", changeAt, ModulDatenbank.RecordTyp.brimeVex);
            }
        }

        /// <summary>
        /// Imports the rights of one user or group. Each row's system_idobject selects object right
        /// or property right, and other rows are ignored. Targets are found by the source row's
        /// system_id; new deleted rows are skipped and rows of another record type are left
        /// untouched.
        /// </summary>
        private static void importRights(ClassDatenbank db, string IDBenutzerGruppe, string benutzerInfo, DateTime changeAt)
        {
            string filterBed = "IDuser_group=" + db.objToSqlConst(IDBenutzerGruppe);
            ClassDbRecordList rightList = db.loadRecords("user_rights", filterBed);

            string IDRecht;
            string IDObjekt;
            string IDZielObjekt;
            DateTime? delAt;

            foreach (ClassDbRecord neuRecht in rightList)
            {
                IDRecht = ModulDatentypen.nzStr(neuRecht.getValue("system_id"));
                IDObjekt = ModulDatentypen.nzStr(neuRecht.getValue("system_idobject"));
                IDZielObjekt = ModulDatentypen.nzStr(neuRecht.getValue("idObject"));
                delAt = (DateTime?)neuRecht.getValue("system_delete_at");

                filterBed = "system_id=" + db.objToSqlConst(IDRecht);

                if (IDObjekt == ModulImport.IDObjektObjRechte)
                {
                    ClassDbRecord objRight = db.loadRecordSel("APIObjectRights", filterBed);

                    bool recordNew = (objRight == null);
                    if (recordNew)
                    {
                        if (delAt.HasValue)
                            continue;

                        objRight = new ClassDbRecord();
                        ModulImport.copyFeld(neuRecht, objRight, "IDuser_group", "idGroup", false);
                        ModulImport.copySystemFelder(neuRecht, objRight, "objectRights");
                    }
                    else
                        if (ModulDatentypen.nzInt(objRight.getValue("system_recordTyp")) != (int)ModulDatenbank.RecordTyp.brimeVex)
                    {
                        //  gehört nicht der brimeVex Importier-Software, darf daher auch nicht überschrieben werden (z.B. Kundenportal)
                        objRight = null;
                    }

                    if (objRight != null)
                    {//  die datenbank soll immer überschrieben werden, auch wenn das Recht zuvor gelöscht wurde.
                        objRight.setValue("system_last_change_at", changeAt);
                        objRight.setValue("idObject", IDZielObjekt);
                        // A null delAt clears an earlier deletion mark.
                        objRight.setValue("system_delete_at", delAt);
                        ModulImport.copyFeld(neuRecht, objRight, "selection", "", false);

                        // Object rights take three flags, open, change and delete, mapped by
                        // copyRecht into rightRead, rightWrite and rightDelete.
                        copyRecht(neuRecht, objRight, "open", "rightRead");
                        copyRecht(neuRecht, objRight, "change", "rightWrite");
                        copyRecht(neuRecht, objRight, "delete", "rightDelete");

                        // info joins the user or group name and the target object's name, e.g.
                        // Sales and Orders give Sales-Orders.
                        string info = ModulDatentypen.nzStr(db.dLookup("objects", "name", IDZielObjekt));
                        string sRecordInfo = benutzerInfo + "-" + info;
                        objRight.setValue("info", sRecordInfo);
                        objRight.setValue("system_recordTyp", (int)ModulDatenbank.RecordTyp.brimeVex);
                        db.update("APIObjectRights", "system_id", objRight, recordNew);
                    }
                }
                else if (IDObjekt == ModulImport.IDObjektFeldRechte)
                {
                    ClassDbRecord propRight = db.loadRecordSel("APIPropertyRights", filterBed);

                    bool recordNew = (propRight == null);
                    if (recordNew)
                    {
                        if (delAt.HasValue)
                            continue;

                        propRight = new ClassDbRecord();
                        ModulImport.copyFeld(neuRecht, propRight, "IDuser_group", "idGroup", false);
                        ModulImport.copySystemFelder(neuRecht, propRight, "propertyRights");
                    }
                    else
                        if (ModulDatentypen.nzInt(propRight.getValue("system_recordTyp")) != (int)ModulDatenbank.RecordTyp.brimeVex)
                    {
                        //  gehört nicht der brimeVex Importier-Software, darf daher auch nicht überschrieben werden (z.B. Kundenportal)
                        propRight = null;
                    }

                    if (propRight != null)
                    {// die datenbank soll immer überschrieben werden, auch wenn das Recht zuvor gelöscht wurde.
                        // The deletion mark is set before the property lookup but is saved only if
                        // a property is found.
                        propRight.setValue("system_delete_at", delAt);

                        //  bound_on entspricht dem Feldnamen in brimeVex
                        string boundOn = ModulDatentypen.nzStr(neuRecht.getValue("IDproperty"));

                        string idProp = getIDProperty(db, IDZielObjekt, boundOn);
                        // If no property matches, nothing is written and the record keeps its
                        // older system_last_change_at when delOldRecords runs below.
                        if (!string.IsNullOrEmpty(idProp))
                        {// nur Felder übernehmen, zu denen es eine Property gibt.
                            propRight.setValue("system_last_change_at", changeAt);
                            propRight.setValue("idObject", IDZielObjekt);
                            propRight.setValue("IDproperty", idProp);
                            // Property rights take only open and change; there is no delete flag.
                            copyRecht(neuRecht, propRight, "open", "rightRead");
                            copyRecht(neuRecht, propRight, "change", "rightWrite");
                            propRight.setValue("info", boundOn);
                            propRight.setValue("system_recordTyp", (int)ModulDatenbank.RecordTyp.brimeVex);
                            db.update("APIPropertyRights", "system_id", propRight, recordNew);
                        }
                    }
                }
            }

            // alte Datensätze löschen
            ModulImport.delOldRecords(db, "apiobjectrights", changeAt, ModulDatenbank.RecordTyp.brimeVex, "idgroup=" + db.objToSqlConst(IDBenutzerGruppe));
            // Both cleanups are limited to this group's rights through idgroup.
            ModulImport.delOldRecords(db, "apipropertyrights", changeAt, ModulDatenbank.RecordTyp.brimeVex, "idgroup=" + db.objToSqlConst(IDBenutzerGruppe));
        }

        /// <summary>
        /// Walks the base-object chain: looks for a property of IDObjekt with this bound_on,
        /// otherwise moves to its basicIDobject. For example, object A with base B, and B without a
        /// base, checks A, then B, then returns the empty string.
        /// </summary>
        private static string getIDProperty(ClassDatenbank db, string IDObjekt, string boundOn)
        {
            while (!string.IsNullOrEmpty(IDObjekt))
            {
                string filterBed = "IDobject=" + db.objToSqlConst(IDObjekt) + " AND bound_on=" + db.objToSqlConst(boundOn);
                string matchProp = ModulDatentypen.nzStr(db.dLookupSel("properties", "system_id", filterBed));
                if (!string.IsNullOrEmpty(matchProp))
                    return matchProp;
                IDObjekt = ModulDatentypen.nzStr(db.dLookup("objects", "basicIDobject", IDObjekt));
            }
            return "";
        }

        /// <summary>
        /// nachFeld defaults to vonFeld when omitted.
        /// </summary>
        private static void copyRecht(ClassDbRecord von, ClassDbRecord nach, string vonFeld, string nachFeld = null)
        {
            if (string.IsNullOrEmpty(nachFeld))
                nachFeld = vonFeld;

            // Value 2 is stored as 0 and every other value as read, e.g. 1 stays 1.
            int right = ModulDatentypen.nzInt(von.getValue(vonFeld));
            if (right == 2)
                right = 0;

            nach.setValue(nachFeld, right);
        }

        private static void importMitgliedschaft(ClassDatenbank db, string IDGruppe, string IDMitglied, DateTime changeAt)
        {
            ClassDbRecord rec;

            // A membership is found by the pair IDGroup and IDMember, so a new record needs a
            // fresh GUID as system_id.
            string filterBed = "IDGroup=" + db.objToSqlConst(IDGruppe) + " AND IDMember=" + db.objToSqlConst(IDMitglied);
            rec = db.loadRecordSel("APIGroupMembers", filterBed);

            bool neuerRec = (rec == null);

            if (neuerRec)
            {// dann den Datensatz neu anlegen.
                rec = new ClassDbRecord();
                rec.setValue("system_id", ModulSystem.newGUID());
                rec.setValue("system_idobject", "groupMembers");
                rec.setValue("IDGroup", IDGruppe);
                rec.setValue("IDMember", IDMitglied);
            }
            else
                if (ModulDatentypen.nzInt(rec.getValue("system_recordTyp")) != (int)ModulDatenbank.RecordTyp.brimeVex)
            {
                //  gehört nicht der brimeVex Importier-Software, darf daher auch nicht überschrieben werden (z.B. Kundenportal)
                rec = null;
            }

            if (rec != null)
            {//  die datenbank soll immer überschrieben werden, auch wenn das Recht zuvor gelöscht wurde.
                rec.setValue("system_recordTyp", (int)ModulDatenbank.RecordTyp.brimeVex);
                rec.setValue("system_last_change_at", changeAt);

                // insert or update
                db.update("APIGroupMembers", "system_id", rec, neuerRec);
            }
        }

        /// <summary>
        /// The info record with id 1 may hold apiImportBenutzer, either * for all users or IDs
        /// separated by |. Returns false when there is no request and immerAlle is false, otherwise
        /// true.
        /// </summary>
        public static bool syncUser(ClassDatenbank actDb, ClassFortschritt fortschritt = null, bool immerAlle = false)
        {
            const string requestFieldName = "apiImportBenutzer";
            ClassDbRecord moduleRec = actDb.loadRecord("info", "1", "*", "id");

            // Without the column the request counts as empty, so only immerAlle can start an
            // import.
            bool hatFeld = moduleRec.existFeld(requestFieldName);
            string requestInfo = hatFeld ? ModulDatentypen.nzStr(moduleRec.getValue(requestFieldName)) : "";

            if (!immerAlle && string.IsNullOrEmpty(requestInfo))
                return false;

            // The request is cleared before importing, so it is consumed even if an import call
            // throws.
            if (hatFeld)
            {
                ClassDbRecord resetRec = new ClassDbRecord();
                resetRec.setValue("id", "1");
                resetRec.setValue(requestFieldName, null);
                actDb.update("info", "id", resetRec, false);
            }

            if (immerAlle || requestInfo == "*")
                importUser(actDb, fortschritt);
            else
                foreach (string IDNutzer in requestInfo.Split('|'))
                {
                    importUser(actDb, fortschritt, IDNutzer);
                }

            return true;
        }
    }
}
