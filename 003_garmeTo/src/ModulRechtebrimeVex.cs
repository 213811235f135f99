using System;
using System.Collections.Generic;

namespace garmeTo
{
    /// <summary>module for creating Benutzerrechte.</summary>
    public static class ModulRechtebrimeVex
    {
        /// <summary>returns condition for SELECT of btpRecord objects (where benutzerspezifisch generated)</summary>
        /// <param name="benutzer">Benutzer</param>
        /// <param name="def">object</param>
        /// <param name="aktion">right type (Write, Read, Delete)</param>
        /// <param name="rechteSelektion">ref string(new created by function)</param>
        public static void doGetSelektion(ClassUser benutzer, ClassObject def, ClassRight.typRechteTyp aktion, ref string rechteSelektion)
        {
            // Object groups only contribute through their derived objects; they add no clause of
            // their own.
            if (!def.actIsObjectGroup)
            {
                // A missing or inheriting right resolves to allowed here, so a group without
                // explicit entries sees everything.
                ClassObjectRight r = doGetDefRecht(benutzer, def);
                string s;
                if (r.getRecht(aktion) == ClassRight.typRecht.erlaubt)
                    s = r.getSelektion(benutzer);
                else
                    s = ModulDatenbank.leereSelektion;
                // Each clause is tied to its own object ID so that the OR of all clauses cannot
                // leak rows of another object type.
                s = ModulDatenbank.appendBedingung(s, "system_idobject=" + ModulDatenbank.sqlStringKonstEx(def.actID), "AND");
                // Clauses are joined with OR: a record is visible if any object in the derivation
                // tree grants the action on it.
                rechteSelektion = ModulDatenbank.appendBedingung(rechteSelektion, s, "OR");
            }
            // Recursion covers every derived object, so the selection for a base object also
            // includes all records of its subtypes.
            Dictionary<string, ClassObject> ableitungen = def.getAbleitungen();
            if (ableitungen != null)
            {
                foreach (ClassObject o in ableitungen.Values)
                {
                    doGetSelektion(benutzer, o, aktion, ref rechteSelektion);
                }
            }
        }

        /// <summary>Evaluiert das Recht, das der Benutzer auf das angegebene Object hat.
        /// Erbt von der im brimeVex eingetragenen Gruppe.</summary>
        /// <param name="def"></param>
        /// <returns></returns>
        public static ClassObjectRight doGetDefRecht(ClassUser benutzer, ClassObject def)
        {
            // Inheritance from the parent group is included, so the result already reflects the
            // whole group chain.
            ClassObjectRight rechtObj = getDefRechtDirekt(benutzer, def, true);
            if (rechtObj == null)
                rechtObj = createRecht(benutzer, def, ClassRight.typRecht.erlaubt);
            else
                if (checkErbenVorhanden(rechtObj.actRecht))
                {
                    // The right may be the instance stored on the group; it is copied before
                    // replacing "standard" so the cached right is not changed.
                    rechtObj = copyObjRight(rechtObj);
                    // Any field still on "standard" after inheritance defaults to allowed, e.g.
                    // Read=standard, Write=verboten gives Read=erlaubt, Write=verboten.
                    erbenErsetzen(rechtObj.actRecht, ClassRight.typRecht.erlaubt);
                }
            return rechtObj;
        }

        /// <summary>brimeVex: Erzeugt neues Recht</summary>
        public static ClassObjectRight createRecht(ClassGroup gruppe, ClassObject def, ClassRight.typRecht recht)
        {
            // New rights carry no property selection and no extra selection, so getSelektion adds
            // no filter beyond the object clause.
            ClassObjectRight objRecht = new ClassObjectRight();
            objRecht.actObject = def;
            objRecht.actRecht = new ClassRight(gruppe.actID, recht);
            objRecht.actSelectionProp = null;
            objRecht.actSelectionValues = null;
            objRecht.actZusatzSelektion = "";
            objRecht.actbrimeVex = true;
            return objRecht;
        }

        /// <summary>brimeVex: evaluiert das Recht, das die Gruppe auf das angegebene Object hat,
        /// ohne mit anderen Objekten (basicobject-, verwaltung) zu kombinieren.
        /// Erbt von der Vater-Gruppe wenn inclGruppenErbung true.
        /// Erbt nicht von standard auf verboten oder erlaubt.</summary>
        /// <param name="group"></param>
        /// <param name="def"></param>
        /// <param name="inclGruppenErbung"></param>
        /// <returns></returns>
        public static ClassObjectRight getDefRechtDirekt(ClassGroup group, ClassObject def, bool inclGruppenErbung)
        {
            ClassObjectRight expObj = null;
            ClassObjectRight gruppenExpObj = null;
            ClassObjectRight rechtObj = null;
            ClassObjectRight projInflussObj = null;
            bool istAdmin = group.istAdmin();

            // The basic object's right acts as the fallback parent, except for "verwaltung", which
            // never passes rights down.
            if (def.actBasicObject != null)
                if (def.actIDBasicObject != "verwaltung")
                {
                    // Group inheritance is off here; the parent group is walked once at the outer
                    // level, not once per object level.
                    rechtObj = getDefRechtDirekt(group, def.actBasicObject, false);
                }

            // For "users" on provision-derived objects, a forbidden right on the basic object is
            // forced in as the lowest-priority parent.
            if (def.actIDBasicObject == "provision" && group.actID == "users")
            {
                projInflussObj = createRecht(group, def.actBasicObject, ClassRight.typRecht.verboten);
            }


            // root and admin groups never read explicit rights, so they end up with no right at
            // all and later default to allowed.
            if (group.actID != "root" && (!istAdmin))
                expObj = getExplizitObjRecht(group, def.actID);

            // Order sets the priority: explicit right over basic-object right over the forced
            // provision restriction.
            ClassObjectRight rechtObjInkEig = rechtInclSelKombinieren(rechtObj, projInflussObj);
            rechtObjInkEig = rechtInclSelKombinieren(expObj, rechtObjInkEig);

            //  bei root, admins - kein gruppenexpliziten Rechte (ist nicht vorhanden)
            if (!inclGruppenErbung)
                return rechtObjInkEig;

            string gruppenVater = getVater(group);
            if (!string.IsNullOrEmpty(gruppenVater))
                gruppenExpObj = getDefRechtDirekt(group.actDatenordner.getGroup(gruppenVater), def, true);

            // Own results win; the parent group only fills fields still on "standard".
            return rechtInclSelKombinieren(rechtObjInkEig, gruppenExpObj);
        }

        /// <summary>
        /// Returns the one group this group inherits from, or "" for admins, users and groups with
        /// no such parent.
        /// </summary>
        private static string getVater(ClassGroup group)
        {
            string gruppenVater = "";
            switch (group.actID)
            {
                case "admins":
                case "users":
                    break;
                case "standard":
                    // The standard group must never reach the group walk; reaching it means the
                    // data is inconsistent.
                    throw new InvalidOperationException("Unerwartetes brimeVex Objekt-Recht für die Gruppe 'Standard'");
                default:
                    foreach (ClassGroup g in group.getExplizitGroups().Values)
                    {
                        // Only imported groups or the two built-in groups count as parents; more
                        // than one is rejected, since inheritance is a single chain.
                        if (g.actbrimeVex || g.actID == "admins" || g.actID == "users")
                        {
                            if (!string.IsNullOrEmpty(gruppenVater))
                                throw new InvalidOperationException("Unerwartetes brimeVex Objekt-Recht");

                            gruppenVater = g.actID;
                        }
                    }
                    break;
            }

            return gruppenVater;
        }

        private static ClassObjectRight getExplizitObjRecht(ClassGroup group, string IDObjekt)
        {
            // Only the first matching imported right counts; rights from other sources are
            // ignored.
            foreach (ClassObjectRight o in group.getObjectRights())
                if (o.actbrimeVex)
                    if (o.actObject.actID == IDObjekt)
                        return o;

            return null;
        }


        /// <summary>kombiniert die Rechte vom übergeordneten Objekt mit dem Rechten von untergeordneten</summary>
        /// <param name="objRecht"></param>
        /// <param name="vaterRecht"></param>
        /// <returns></returns>
        public static ClassObjectRight rechtInclSelKombinieren(ClassObjectRight objRecht, ClassObjectRight vaterRecht)
        {
            // Either side null returns the other unchanged, so the result may be a shared instance
            // and must be copied before changing it.
            if (objRecht == null)
                return vaterRecht;

            if (vaterRecht == null)
                return objRecht;

            // Same instance: combining with itself would change nothing, so the copy is skipped.
            if (objRecht == vaterRecht)
                return objRecht;

            // The copy keeps the stored child right unchanged while inheritance fills its fields.
            ClassObjectRight neuRecht = copyObjRight(objRecht);
            erben(neuRecht, vaterRecht);
            return neuRecht;
        }

        /// <summary>erbt die Rechte des Vaters eines Objekts soweit noch nicht gesetzt</summary>
        /// <param name="objRecht"></param>
        /// <param name="vaterRecht"></param>
        public static void erben(ClassObjectRight objRecht, ClassObjectRight vaterRecht)
        {
            if (vaterRecht == null)
                return;

            erben(objRecht.actRecht, vaterRecht.actRecht);
            // The extra selection comes from the parent only when the child has none; it is
            // replaced, not joined.
            if (string.IsNullOrEmpty(objRecht.actZusatzSelektion))
                objRecht.actZusatzSelektion = vaterRecht.actZusatzSelektion;
        }

        /// <summary>copy object right with all attributes</summary>
        /// <param name="objRecht"></param>
        /// <returns></returns>
        public static ClassObjectRight copyObjRight(ClassObjectRight objRecht)
        {
            ClassObjectRight neuObjRecht = new ClassObjectRight();
            neuObjRecht.actObject = objRecht.actObject;
            // Only the ClassRight is copied deeply; object, selection values and comparer stay
            // shared with the source.
            neuObjRecht.actRecht = copyRight(objRecht.actRecht);
            neuObjRecht.actSelectionProp = objRecht.actSelectionProp;
            neuObjRecht.actComparer = objRecht.actComparer;
            neuObjRecht.actSelectionValues = objRecht.actSelectionValues;
            neuObjRecht.actZusatzSelektion = objRecht.actZusatzSelektion;
            neuObjRecht.actbrimeVex = objRecht.actbrimeVex;
            return neuObjRecht;
        }

        /// <summary>copy right with all attributes</summary>
        public static ClassRight copyRight(ClassRight recht)
        {
            // The start value is overwritten field by field, so it has no effect on the result.
            return new ClassRight(recht.actIDGroup, ClassRight.typRecht.verboten)
            {
                actRead =  recht.actRead,
                actInsert = recht.actInsert,
                actWrite = recht.actWrite,
                actDelete = recht.actDelete
            };
        }

        /// <summary>replaces standard with a static right</summary>
        /// <param name="recht"></param>
        /// <param name="ersetzenDurch"></param>
        public static void erbenErsetzen(ClassRight recht, ClassRight.typRecht ersetzenDurch)
        {
            if (recht.actRead == ClassRight.typRecht.standard)
                recht.actRead = ersetzenDurch;
            if (recht.actInsert == ClassRight.typRecht.standard)
                recht.actInsert = ersetzenDurch;
            if (recht.actWrite == ClassRight.typRecht.standard)
                recht.actWrite = ersetzenDurch;
            if (recht.actDelete == ClassRight.typRecht.standard)
                recht.actDelete = ersetzenDurch;
        }

        /// <summary>gibt true wenn mindestens ein Recht auf Vererbung steht</summary>
        /// <param name="recht"></param>
        /// <returns></returns>
        public static bool checkErbenVorhanden(ClassRight recht)
        {
            return (recht.actRead == ClassRight.typRecht.standard) ||
                 (recht.actInsert == ClassRight.typRecht.standard) ||
                 (recht.actWrite == ClassRight.typRecht.standard) ||
                 (recht.actDelete == ClassRight.typRecht.standard);
        }

        /// <summary>updated die expliziten Rechte mit Standard-Rechten von einer allgemeineren Ebene
        /// standard: erbt vom Vater
        /// verboten: erbt nicht vom Vater
        /// erlaubt: erbt nicht vom Vater
        /// (fast wie anything cuts)</summary>
        /// <param name="recht"></param>
        /// <param name="vaterRecht"></param>
        public static void erben(ClassRight recht, ClassRight vaterRecht)
        {
            // Each action inherits on its own: a child with only Write set still takes Read,
            // Delete and Insert from the parent.
            recht.actRead = rechtErben(recht.actRead, vaterRecht.actRead);
            recht.actWrite = rechtErben(recht.actWrite, vaterRecht.actWrite);
            recht.actDelete = rechtErben(recht.actDelete, vaterRecht.actDelete);
            recht.actInsert = rechtErben(recht.actInsert, vaterRecht.actInsert);
        }

        /// <summary>
        /// Only "standard" inherits; erlaubt and verboten both stop inheritance, so a child can
        /// grant what a parent forbids.
        /// </summary>
        public static ClassRight.typRecht rechtErben(ClassRight.typRecht sohnRecht, ClassRight.typRecht vaterRecht)
        {
            if (sohnRecht == ClassRight.typRecht.standard)
                return vaterRecht;
            else
                return sohnRecht;
        }

        /// <summary>kombiniert die Rechte vom übergeordneten Objekt mit dem Rechten der Eigenschaft</summary>
        /// <param name="recht"></param>
        /// <param name="vaterRecht"></param>
        /// <returns></returns>
        private static ClassRight rechtEigenschaftKombinieren(ClassRight recht, ClassRight vaterRecht)
        {
            if (recht == null)
                return vaterRecht;

            if (vaterRecht == null)
                return recht;

            if (recht == vaterRecht)
                return recht;

            recht = copyRight(recht);
            erben(recht, vaterRecht);
            return recht;
        }

        /// <summary>Setzt den Listenfilter für den angemeldeten Benutzer.</summary>
        /// <param name="benutzer"></param>
        public static void defBesitzerListe(ClassUser benutzer)
        {
            // Users flagged to skip the owner filter keep actBesitzerListen null, which later
            // means "no filter".
            if (ModulDatentypen.nzBool(benutzer.actRecord.getValue("keinBenutzerFilter")))
                return;

            benutzer.actShowRecordsWithoutUser = ModulDatentypen.nzBool(benutzer.actRecord.getValue("showRecordsWithoutUser"));

            string listenName;
            // Lists assigned to the user or to any of the user's groups apply; soft-deleted
            // entries are skipped.
            string filterBed = getBesitzerFilterAuswahl(benutzer, "IDBenutzerGruppe") + " AND system_delete_at is null";

            ClassDbRecordList loadListenRecs = benutzer.actDatenordner.actDb.loadRecords("BesitzerListeneinträge", filterBed);

            // An empty result leaves a zero-length array, which getBesitzerSelektion turns into
            // "1=0", so no owned records are shown.
            benutzer.actBesitzerListen = new string[loadListenRecs.Count];
            int i = 0;
            foreach (ClassDbRecord recBesListen in loadListenRecs)
            {
                listenName = ModulDatentypen.nzStr(recBesListen.getValue("IDBesitzerListe"));

                benutzer.actBesitzerListen[i++] = listenName;
            }
        }

        /// <summary> BesitzerFilter mit IN Operator für angegebene Spalte generieren
        ///  benutzt für BesitzerListen und mitarbeiterrechten</summary>
        public static string getBesitzerFilterAuswahl(ClassUser benutzer, string feld)
        {
            // The user's own ID comes first so the IN list is never empty, even with no groups.
            string usergroupIN = ModulDatenbank.sqlStringKonstEx(benutzer.actID);
            foreach (KeyValuePair<string, ClassGroup> kp in benutzer.getGroups())
                usergroupIN += "," + ModulDatenbank.sqlStringKonstEx(kp.Value.actID);

            return feld + " IN (" + usergroupIN + ")";
        }

        /// <summary> BesitzerSelektion generieren (Parameter benutzer mit .actBesitzerListen:
        ///  Spalte Besitzer -> BesitzerListen </summary>
        public static string getBesitzerSelektion(ClassUser benutzer)
        {
            // null means no owner filter (not set up, or the user skips it); empty means no list
            // matches, so nothing is shown.
            if (benutzer.actBesitzerListen == null)
                return "";
            if (benutzer.actBesitzerListen.Length == 0)
                return ModulDatenbank.leereSelektion;
            string listIN = "";
            for (int i = 0; i < benutzer.actBesitzerListen.Length; i++)
            {
                string s = benutzer.actBesitzerListen[i];
                if (!string.IsNullOrEmpty(listIN))
                    listIN += ",";
                listIN += ModulDatenbank.sqlStringKonstEx(s);
            }

            string BesitzerFilter = "system_IDUserGroupOwner IN (" + listIN + ")";

            // Records without an owner are added with OR only when the user's flag allows them.
            if (benutzer.actShowRecordsWithoutUser)
                BesitzerFilter = ModulDatenbank.appendBedingung(BesitzerFilter, "system_IDUserGroupOwner is null", "OR");

            return BesitzerFilter;
        }

        /// <summary>Prüft ob der angegebene Datensatz im Besitzerfilter enthalten ist.</summary>
        public static bool checkInBesitzerListe(ClassUser benutzer, ClassDbRecord record)
        {
            // Must match getBesitzerSelektion for one record: null lists let everything through.
            if (benutzer.actBesitzerListen == null)
                return true;

            string IDObjekt = ModulDatentypen.nzStr(record.getValue("system_idobject"));
            // Objects marked as having no user filter skip the owner check entirely.
            if (benutzer.actDatenordner.getObject(IDObjekt).actNoUserFilter)
                return true;

            string IDBesitzer = ModulDatentypen.nzStr(record.getValue("system_IDUserGroupOwner"));
            if (string.IsNullOrEmpty(IDBesitzer))
                return benutzer.actShowRecordsWithoutUser;

            return Array.IndexOf(benutzer.actBesitzerListen, IDBesitzer) != -1;
        }

        /// <summary>Rechte für Properties</summary>
        /// <returns>ClassRight with right type. (example: right to read - Lesen)</returns>
        public static ClassRight doGetEigenschaftRecht(ClassUser benutzer, ClassObject def, string IDProperty)
        {
            // Same resolution as doGetDefRecht, for one property; no right found means fully
            // allowed.
            ClassRight recht = getPropRechtDirekt(benutzer, def, IDProperty, true);
            if (recht == null)
                recht = new ClassRight(benutzer.actID, ClassRight.typRecht.erlaubt);
            else
                if (checkErbenVorhanden(recht))
                {
                    // Copied before replacing "standard" so the stored property right is not
                    // changed.
                    recht = copyRight(recht);
                    erbenErsetzen(recht, ClassRight.typRecht.erlaubt);
                }
            return recht;
        }

        /// <summary>Gibt das explizite brimeVex Recht der Gruppe für eine Property zurück,
        /// oder null wenn keines vorhanden ist.</summary>
        public static ClassRight getExplizitPropRecht(ClassGroup group, string IDObjekt, string IDProperty)
        {
            foreach (ClassPropertyRight o in group.getPropertyRights())
                if (o.actbrimeVex)
                    if (o.actObject.actID == IDObjekt && o.actIDProperty == IDProperty)
                        return o.actRecht;
            return null;
        }

        /// <summary>brimeVex: Evaluiert das Recht, das die Gruppe für die angegebene Property auf das angegebene
        /// Object hat, ohne mit anderen Objekten zu kombinieren.
        /// Erbt von der Vater-Gruppe wenn inclGruppenErbung.
        /// Erbt nicht von standard auf verboten oder erlaubt.</summary>
        public static ClassRight getPropRechtDirekt(ClassGroup group, ClassObject def, string IDProperty, bool inclGruppenErbung)
        {
            // Unlike the object case, property rights are not inherited from the basic object.
            ClassRight rechtProp;
            bool istAdmin = group.istAdmin();

            if (def.actBasicObject != null)
                if (def.actIDBasicObject != "verwaltung")
                {
                    // The result of this call is discarded.
                    getPropRechtDirekt(group, def.actBasicObject, IDProperty, false);
                }

            if (group.actID != "root" && (!istAdmin))
                rechtProp = getExplizitPropRecht(group, def.actID, IDProperty);
            else
                rechtProp = null;

            // Always null, so the combination below only returns the explicit property right.
            ClassRight rechtObj = null;
            ClassRight rechtPropInkEig = rechtEigenschaftKombinieren(rechtProp, rechtObj);

            //  bei root, admins - kein gruppenexpliziten Rechte (ist nicht vorhanden)
            if (!inclGruppenErbung)
                return rechtPropInkEig;

            ClassRight gruppenExpObj = null;
            string gruppenVater = getVater(group);
            if (!string.IsNullOrEmpty(gruppenVater))
                gruppenExpObj = getPropRechtDirekt(group.actDatenordner.getGroup(gruppenVater), def, IDProperty, true);

            return rechtEigenschaftKombinieren(rechtPropInkEig, gruppenExpObj);
        }
    }
}
