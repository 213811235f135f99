/*
 * Reads a group or user from its APIGroups record and works out its group memberships, object
 * rights and property rights from the database when they are first asked for. The parent group and
 * the explicit memberships are resolved through the folder's getGroup. getGroups follows both
 * recursively into one sorted set keyed by ID, adding each group once so that membership cycles
 * end. The memberships and both rights lists are cached per instance under a lock, and clearCache
 * drops them. ClassUser adds e-mail and address data read in update, address-based SQL filters,
 * and a per-day login row in user_logins.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace garmeTo
{
    public class ClassGroup
    {
        /// <summary>
        /// Must be set before init runs, because init reads actDb through it.
        /// </summary>
        public ClassDatenordner actDatenordner;
        public ClassDbRecord actRecord;
        public string actID;
        public bool actIsGroup;
        public string actName;
        public string actIDparentUserGroup;
        public ClassGroup actVaterGruppe;
        /// <summary>
        /// Lazily filled cache keyed by group ID. Null means not loaded yet, and clearCache resets
        /// it to that state.
        /// </summary>
        protected Dictionary<string, ClassGroup> actExplizitGroups;
        public List<ClassObjectRight> actExplizitObjectRights;
        public List<ClassPropertyRight> actExplizitPropertyRights;
        public bool actbrimeVex;

        /// <summary>
        /// The folder is stored before init so that the record lookup and the parent resolution
        /// inside init can use it.
        /// </summary>
        public ClassGroup(ClassDatenordner datenordner, string IDGroup, ClassDbRecord record)
        {
            actDatenordner = datenordner;
            init(IDGroup, record);
        }

        /// <summary>
        /// Fills every field from the given record, or loads the record from APIGroups by ID when
        /// none is passed. It throws InvalidOperationException if no record is found. resetUser
        /// calls it again with null to reread the row.
        /// </summary>
        public void init(string IDGroup, ClassDbRecord record)
        {
            actRecord = record;
            if (actRecord == null)
            {
	            actRecord = actDatenordner.actDb.loadRecord("APIGroups", IDGroup, "*", ClassDbRecord.feldBez_id);
				if (actRecord == null)
					throw new InvalidOperationException("Gruppe '" + IDGroup + "' nicht gefunden");
			}
            actID = ModulDatentypen.nzStr(actRecord.getValue("system_id"));
            actIsGroup = ModulDatentypen.nzStr(actRecord.getValue("system_idobject")) == "groups";
            actName = ModulDatentypen.nzStr(actRecord.getValue("name"));
            actIDparentUserGroup = ModulDatentypen.nzStr(actRecord.getValue("IDparent_user_group"));
            actVaterGruppe = null;
            // An empty parent ID leaves actVaterGruppe null. Otherwise the parent is resolved
            // through the folder as soon as this group is initialised.
            if (!string.IsNullOrEmpty(actIDparentUserGroup))
                actVaterGruppe = actDatenordner.getGroup(actIDparentUserGroup, true);
		    // True only when the folder is in brimeVex mode and an active Users_Groups row with
		    // this ID exists outside kupoUsers.
		    actbrimeVex = actDatenordner != null && actDatenordner.actbrimeVex && !ModulDatentypen.isNull(actDatenordner.actDb.dLookupSel("Users_Groups", "system_id", "system_id=" + actDatenordner.actDb.objToSqlConst(actID) + " AND system_delete_at is null AND system_idobject<>'kupoUsers'"), ModulDatentypen.dbFeldTyp.typText);
        }
        /// <summary>
        /// Takes the same lock as the three getters, so a getter cannot hand out a list while it is
        /// being cleared. The next call to a getter reloads from the database.
        /// </summary>
        public void clearCache()
        {
	        lock (this)
	        {
		        actExplizitObjectRights = null;
		        actExplizitPropertyRights = null;
		        actExplizitGroups = null;
	        }
        }

        /// <summary>
        /// Returns the transitive closure of the parent and explicit groups, sorted by ID. Example:
        /// user U has parent P and a membership in A, and A is a member of B; the result is {A, B,
        /// P}. U itself is only included if some cycle leads back to it.
        /// </summary>
        public SortedDictionary<string, ClassGroup> getGroups()
        {
			SortedDictionary<string, ClassGroup> result = new SortedDictionary<string, ClassGroup>();
			doGetGroups(result);
			return result;
        }

        /// <summary>
        /// The parent comes first, then every explicit membership. Each of them goes through
        /// addGroup, which recurses into that group's own groups.
        /// </summary>
        private void doGetGroups(SortedDictionary<string, ClassGroup> gruppen)
        {
			if (actVaterGruppe != null)
			{
				addGroup(gruppen, actVaterGruppe);
			}
			foreach (KeyValuePair<string, ClassGroup> ewPair in getExplizitGroups())
			{
				addGroup(gruppen, ewPair.Value);
			}
        }

        /// <summary>
        /// Recursion happens only when the group is newly inserted. A group reached a second time,
        /// through a diamond or a cycle, is neither added again nor walked again, so the recursion
        /// ends.
        /// </summary>
        private void addGroup(SortedDictionary<string, ClassGroup> gruppen, ClassGroup group)
        {
			if (!gruppen.ContainsKey(group.actID))
			{
				gruppen.Add(group.actID, group);
				group.doGetGroups(gruppen);
			}
        }

        public Dictionary<string, ClassGroup> getExplizitGroups()
        {
            lock (this)
            {
                if (actExplizitGroups == null)
                    actExplizitGroups = getGroupsEx();
                return actExplizitGroups;
            }
        }

        /// <summary>
        /// Each non-deleted APIGroupMembers row whose idMember is this ID names one group. An ID
        /// that repeats is looked up only once, and IDs for which getGroup returns null are
        /// dropped.
        /// </summary>
        private Dictionary<string, ClassGroup> getGroupsEx()
        {
            Dictionary<string, ClassGroup> result = new Dictionary<string, ClassGroup>();
            foreach (ClassDbRecord record in getMitgliedschaftenList())
            {
                string IDGroup = ModulDatentypen.nzStr(record.getValue("IDGroup"));
                if (!result.Keys.Contains(IDGroup))
                {
                    ClassGroup group = actDatenordner.getGroup(IDGroup, true);
                    if (group != null)
                        result.Add(group.actID, group);
                }
            }
            return result;
        }

        private ClassDbRecordList getMitgliedschaftenList()
        {
            // Rows with system_delete_at set count as deleted and are left out. The same filter is
            // used for the rights tables below.
            string sel = "idMember=" + actDatenordner.actDb.objToSqlConst(actID) + " AND system_delete_at is null";
            return actDatenordner.actDb.loadRecords("APIGroupMembers", sel, "*");
        }

        public List<ClassObjectRight> getObjectRights()
        {
            lock (this)
            {
                if (actExplizitObjectRights == null)
                    actExplizitObjectRights = getObjectRightsEx();
                return actExplizitObjectRights;
            }
        }

        /// <summary>
        /// Builds one ClassObjectRight per non-deleted APIObjectRights row of this group. Rows
        /// whose IDObject the folder cannot resolve are skipped.
        /// </summary>
        private List<ClassObjectRight> getObjectRightsEx()
        {
            List<ClassObjectRight> result = new List<ClassObjectRight>();
            foreach (ClassDbRecord record in getObjectRightsList())
            {
                string IDObject = ModulDatentypen.nzStr(record.getValue("IDObject"));
                ClassObject objekt = actDatenordner.getObject(IDObject, false);
                if (objekt != null)
                {
                    result.Add(new ClassObjectRight(this, objekt, record));
                }
            }
            return result;
        }

        private ClassDbRecordList getObjectRightsList()
        {
            string sel = "idGroup=" + actDatenordner.actDb.objToSqlConst(actID) + " AND system_delete_at is null";
            return actDatenordner.actDb.loadRecords("APIObjectRights", sel, "*");
        }

        public List<ClassPropertyRight> getPropertyRights()
        {
            lock (this)
            {
                if (actExplizitPropertyRights == null)
                    actExplizitPropertyRights = getPropertyRightsEx();
                return actExplizitPropertyRights;
            }
        }

        /// <summary>
        /// An IDObject of "*" is kept, with a null object and the literal "*" passed on. Any other
        /// ID that getObject cannot resolve drops its row.
        /// </summary>
        private List<ClassPropertyRight> getPropertyRightsEx()
        {
            List<ClassPropertyRight> result = new List<ClassPropertyRight>();
            foreach (ClassDbRecord record in getPropertyRightsList())
            {
                string IDObject = ModulDatentypen.nzStr(record.getValue("IDObject"));
                ClassObject objekt;
                if (IDObject == "*")
                    objekt = null;
                else
                {
                    objekt = actDatenordner.getObject(IDObject, false);
                    if (objekt == null)
                        continue;
                }
                result.Add(new ClassPropertyRight(this, IDObject, objekt, record));
            }
            return result;
        }

        private ClassDbRecordList getPropertyRightsList()
        {
            string sel = "idGroup=" + actDatenordner.actDb.objToSqlConst(actID) + " AND system_delete_at is null";
            return actDatenordner.actDb.loadRecords("APIPropertyRights", sel, "*");
        }

        /// <summary>
        /// Its own ID and the direct parent ID are answered without a query. Any other ID rebuilds
        /// the whole getGroups closure on every call, because that closure is not cached. Example:
        /// istMitglied("admins") on a user whose group "staff" is a member of "admins" returns true
        /// through the closure.
        /// </summary>
        public bool istMitglied(string IDGroup)
        {
            if (actID == IDGroup || actIDparentUserGroup == IDGroup)
                return true;

            return getGroups().ContainsKey(IDGroup);
        }

        public bool istAdmin()
        {
            return istMitglied("admins");
        }
    }

    public class ClassUser : ClassGroup
    {
        public string actEMail;
        public string actIDAdresse;
        public string[] actIDUnteradressen;
        public bool actUseAdressFilter;
        public bool actMultiSession;
        public bool actTouchVollversion;
        public bool actKundenportalBenutzerAnlegen;
        public string actLoginID;
        public ClassDbRecord actAdresse;
        public ClassDbRecord actAgentur;
        public string[] actBesitzerListen;
        public bool actShowRecordsWithoutUser;

        /// <summary>
        /// The base constructor has already run init, so actRecord is set when update reads it.
        /// </summary>
        public ClassUser(ClassDatenordner datenordner, string IDUser, ClassDbRecord record) : base(datenordner, IDUser, record)
        {
            update();
        }

        /// <summary>
        /// Holds the instance lock for the whole reset. The caches are cleared, the record is
        /// reloaded through init, and then the address fields are cleared. The clearing is needed
        /// because update only assigns them when the user has an address. update then rebuilds
        /// everything from the fresh record.
        /// </summary>
        public void resetUser()
        {
            lock (this)
            {
                clearCache();
                init(actID, null);
                actAdresse = null;
                actAgentur = null;
                actIDUnteradressen = null;
                actBesitzerListen = null;
                actShowRecordsWithoutUser = false;
                update();
            }
        }

        /// <summary>
        /// Fills the user fields from actRecord. An empty name falls back to the e-mail. A user
        /// with the address filter switched on but no IDAdresse makes this throw
        /// InvalidOperationException.
        /// </summary>
        public void update()
        {
            actEMail = ModulDatentypen.nzStr(actRecord.getValue("email"));
            if (string.IsNullOrEmpty(actName))
                actName = actEMail;

            actMultiSession = ModulDatentypen.nzBool(actRecord.getValue("multiSession"));
			actTouchVollversion = ModulDatentypen.nzBool(actRecord.getValue("touchVollversion"));
			actKundenportalBenutzerAnlegen = ModulDatentypen.nzBool(actRecord.getValue("kundenportalBenutzerAnlegenSperren"));
			actIDAdresse = ModulDatentypen.nzStr(actRecord.getValue("IDAdresse"));
            actUseAdressFilter = ModulDatentypen.nzBool(actRecord.getValue("useAdressFilter"));
            if (string.IsNullOrEmpty(actIDAdresse) && actUseAdressFilter)
                throw new InvalidOperationException("Erwarte für den Benutzer eine Adress-Zuordnung");
            
            if (!string.IsNullOrEmpty(actIDAdresse))
            {
                actAdresse = actDatenordner.actDb.loadRecord("data_adressen", actIDAdresse, "*", ClassDbRecord.feldBez_id);
				actAgentur = ModulDatenordner.getAdresseAgentur(actDatenordner, actAdresse);

                // Sub-addresses are the non-deleted data_adressen rows that point to this address
                // through IDHauptadresse and have showInParentPortal=1.
                string relationsel = "IDHauptadresse=" + actDatenordner.actDb.objToSqlConst(actIDAdresse) + " AND showInParentPortal=1 AND system_delete_at is null";
				ClassDbRecordList unterAdressen = actDatenordner.actDb.loadRecords("data_adressen", relationsel, ClassDbRecord.feldBez_id);
				// The array is sized to the row count and filled in row order. When the user has
				// no address it keeps its previous value, which is null after resetUser.
				actIDUnteradressen = new string[unterAdressen.Count];
				int index = 0;
                foreach (ClassDbRecord record in unterAdressen)
                {
                    string IDAdresse = ModulDatentypen.nzStr(record.getValue("system_id"));
                    actIDUnteradressen[index++] = IDAdresse;
                }
            }
            // Runs last, so it sees this user with all the fields above already filled.
            ModulRechtebrimeVex.defBesitzerListe(this);
        }

        /// <summary>
        /// The main address comes first, then each sub-address, joined by ", ". Example: main
        /// address A1 with sub-addresses B2 and B3 gives the three SQL constants in that order.
        /// </summary>
        public string getAdressList()
        {
            string adress = ModulDatenbank.sqlStringKonstEx(actIDAdresse, "'", false, false);
            if (actIDUnteradressen != null)
            {
                for (int i = 0; i < actIDUnteradressen.Length; i++)
                {
                    string unterAdress = actIDUnteradressen[i];
                    adress += ", " + ModulDatenbank.sqlStringKonstEx(unterAdress, "'", false, false);
                }
            }
            return adress;
        }

        /// <summary>
        /// Returns an empty string when filtering is off, so callers add no condition. Otherwise it
        /// returns "feld IN (...)", built from getAdressList.
        /// </summary>
        public string getAdressFilter(string feld)
        {
            if (!actUseAdressFilter)
                return "";
            return feld + " IN (" + getAdressList() + ")";
        }

        /// <summary>
        /// Only the sub-addresses are searched; the user's own main address returns false here. A
        /// user without an address has a null array, which also gives false.
        /// </summary>
        public bool hatUnteradresse(string suchIDAdresse)
        {
            if (actIDUnteradressen == null)
                return false;
            for (int i = 0; i < actIDUnteradressen.Length; i++)
            {
                string unterAdress = actIDUnteradressen[i];
                if (suchIDAdresse == unterAdress)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps one webapp=1 row per user and day. The first login of a day creates the row with a
        /// new GUID. Later logins reuse that row and only refresh vonUhrzeit. actLoginID remembers
        /// the row for noteLogout.
        /// </summary>
        public void noteLogin()
        {
			bool newRecord;
            string sel = "IDBenutzer=" + actDatenordner.actDb.objToSqlConst(actID) + " AND Datum='" + DateTime.Today.ToString("dd.MM.yyyy") + "' AND webapp=1";
			ClassDbRecord record = actDatenordner.actDb.loadRecordSel("user_logins", sel, "*");
            if (record == null)
            {
                actLoginID = ModulSystem.newGUID();
                record = new ClassDbRecord();
                record.setValue("system_id", actLoginID);
                record.setValue("system_idobject", "5bac8c1a-4169-4fbd-add2-918dfde8e802");
				record.setValue("IDBenutzer", actID);
                record.setValue("Datum", DateTime.Today);
                record.setValue("WebApp", true);
				newRecord = true;
            }
            else
            {
                actLoginID = ModulDatentypen.nzStr(record.getValue("system_id"));
				newRecord = false;
			}
            // Set in both branches, so vonUhrzeit holds the time of the latest login of the day.
            record.setValue("vonUhrzeit", DateTime.Now);
            ModulData.saveRecordIntern(actDatenordner.actDb, "User_Logins", record, newRecord);
        }

        /// <summary>
        /// Does nothing if this instance never noted a login or if the row no longer exists.
        /// Otherwise it stamps bisUhrzeit on the row noteLogin used.
        /// </summary>
        public void noteLogout()
        {
            if (actLoginID == null)
                return;
            ClassDbRecord record = actDatenordner.actDb.loadRecord("User_Logins", actLoginID, ClassDbRecord.feldBez_id, "system_id");
            if (record == null)
			{
				return;
            }
            record.setValue("bisUhrzeit", DateTime.Now);
            ModulData.saveRecordIntern(actDatenordner.actDb, "User_Logins", record, false);
        }

        public bool istKundenportalBenutzer()
        {
            return istMitglied("kundenportal");
        }
    }
}
