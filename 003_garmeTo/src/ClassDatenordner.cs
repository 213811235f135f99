/*
 * Wraps one database connection as a data folder: it reads the application IDs, preferences and
 * the archive folder, keeps caches of objects and groups, and checks user logins. The constructor
 * must run first, since every other method reads actDb and the fields it fills. getObject and
 * getGroup fill their dictionaries on demand under a lock on each dictionary, and clearCache
 * empties them again. The login paths load a user record from APIGroups, check its status and
 * password, then either record a failure through failedLogin, which always throws, or reset the
 * failure counter through correctLogin before a ClassUser is built.
 */
using System;
using System.Collections.Generic;
using static garmeTo.ModulDatentypen;
using static garmeTo.ModulDatenbank;
using static garmeTo.ModulData;
using static garmeTo.ModulGroups;
using static garmeTo.ModulString;
using static garmeTo.ModulDatenordner;
using System.Linq;
using System.Net;

namespace garmeTo
{

    public class ClassDatenordner : IDisposable
    {
        /// <summary>
        /// failedLogin locks an account when its stored counter reaches this many consecutive
        /// failures.
        /// </summary>
        public const int maxFailsLogins = 5;
        public string actID;
        public string actPfad;
        public ClassDbAnmeldung.typAnmeldung actDbTyp;
        public ClassDatenbank actDb;
        public string actIDData;
        /// <summary>
        /// Passed every object that getObject loads for the first time, right after the object is
        /// cached.
        /// </summary>
        private ClassDbUpdate actDbUpdate;
        /// <summary>
        /// Taken from row ID 1 of the info table; empty when that table does not exist.
        /// </summary>
        public string actIDApplikation;
        /// <summary>
        /// Built by getApplicationList from the database and actIDApplikation; read by
        /// getApplikationSelektion and getApplikationList.
        /// </summary>
        public string[] actApplikationen;
        public ClassPreferences actPreferences;
        /// <summary>
        /// Either the configured archive folder or, when none is set, the archiv subfolder of
        /// actPfad.
        /// </summary>
        public string actDokuOrdner;
        public int actMaxHistorie;
        /// <summary>
        /// Holds the istDorbenex flag, which also decided where the archive folder and history
        /// limit were read from.
        /// </summary>
        public bool actbrimeVex;
        public int actZugriffe;

        // -- Dictionaries -----------------------------
        public Dictionary<string, ClassGroup> actGroups = new Dictionary<string, ClassGroup>();
        /// <summary>
        /// Cache of loaded objects keyed by object ID; every access goes through lock(actObjects).
        /// </summary>
        public Dictionary<string, ClassObject> actObjects = new Dictionary<string, ClassObject>();

        /// <summary>
        /// The order matters: actIDData, the application list and the preferencesBasis object with
        /// all its derivations are loaded before ClassPreferences is created. After that the
        /// archive folder and history limit come from one of two sources.
        /// </summary>
        public ClassDatenordner(string id, ClassDatenbank db, ClassDbAnmeldung.typAnmeldung dbTyp, string pfad, bool istDorbenex)
        {
            actID = id;
            actPfad = pfad;
            actDbTyp = dbTyp;
            actDb = db; actIDData = getIdData(db);
            actDbUpdate = new ClassDbUpdate(db);
            // The lookup only runs when the info table exists, so a database without it yields an
            // empty application ID rather than an error.
            actIDApplikation = db.checkTabelleVorhanden("info") ? nzStr(db.dLookup("info", "IDApplication", "1", "", "ID")) : "";
            actApplikationen = getApplicationList(actDb, actIDApplikation);
            getObject("preferencesBasis", true).getAlleAbleitungen();
            actPreferences = new ClassPreferences(db, "APIPreferences", true);
            string archivOrdner;
            if (istDorbenex)
            {
                // Options are read from the preferences table with the id column as key; missing
                // options fall back to an empty text and to defaultMaxHistorie.
                ClassDbOptions optionsDb = new ClassDbOptions(db, "preferences", "id");
                archivOrdner = nzStr(optionsDb.getOption(@"Archiv\ArchivOrdner", dbFeldTyp.typText, ""));
                actMaxHistorie = nzInt(optionsDb.getOption(@"System\MaxHistorie", dbFeldTyp.typGanzeZahl, defaultMaxHistorie));
            }
            else
            {
                // The casts assume getPreference returns a string and an int; defaultMaxHistorie
                // is the fallback for the history limit.
                archivOrdner = (string)actPreferences.getPreference("", "", "ArchivOrdner", ClassPreferences.typPreference.system, "", false);
                actMaxHistorie = (int)actPreferences.getPreference("", "", "MaxHistorie", ClassPreferences.typPreference.system, defaultMaxHistorie, false);
            }
            // For example pfad "C:\daten" with no configured archive folder gives
            // "C:\daten\archiv".
            if (string.IsNullOrEmpty(archivOrdner))
            {
                actDokuOrdner = pfad + @"\archiv";
            }
            else
            {
                actDokuOrdner = archivOrdner;
            }
            actbrimeVex = istDorbenex;
        }

        /// <summary>
        /// Closing the folder closes its database connection; Dispose does nothing else.
        /// </summary>
        public void close()
        {
            actDb.close();
        }

        public void Dispose()
        {
            close();
        }

        /// <summary>
        /// Builds a WHERE fragment that matches rows without an application and rows whose
        /// application is in the list. The list always starts with '4', so the emptiness check is
        /// always true and each name, passed through sqlStringKonstEx with a single-quote
        /// delimiter, is preceded by a comma. With two applications the IN list holds '4' and then
        /// the two converted names.
        /// </summary>
        public string getApplikationSelektion()
        {
            string appl;
            string select = "'4'";
            for (int ix = 0; ix < actApplikationen.Length; ix++)
            {
                appl = actApplikationen[ix];
                if (!string.IsNullOrEmpty(select))
                {
                    select += ",";
                }
                select += sqlStringKonstEx(appl, "'", false, false);
            }
            return "IDapplication is null OR IDapplication IN (" + select + ")";
        }

        /// <summary>
        /// Joins the application names with commas and no quoting; an empty array gives an empty
        /// string.
        /// </summary>
        public string getApplikationList()
        {
            string appl, list = "";
            for (int ix = 0; ix < actApplikationen.Length; ix++)
            {
                appl = actApplikationen[ix];
                if (!string.IsNullOrEmpty(list))
                {
                    list += ",";
                }
                list += appl;
            }
            return list;
        }

        /// <summary>
        /// Cached objects stay in the dictionary and only refresh themselves, while groups are
        /// dropped entirely and are rebuilt by the next getGroup.
        /// </summary>
        public void clearCache()
        {
            lock (actObjects)
            {
                foreach (ClassObject obj in actObjects.Values)
                {
                    obj.refresh(true);
                }
            }
            lock (actGroups)
            {
                actGroups.Clear();
            }
        }

        /// <summary>
        /// Returns null for a null or empty ID without touching the cache. Otherwise the object
        /// comes from the cache, or it is loaded from APIObjects by system_id. A missing record and
        /// a record with system_delete_at set both count as not found, which either throws or
        /// returns null depending on exceptionIfNotFound.
        /// </summary>
        public ClassObject getObject(string IDObject, bool exceptionIfNotFound = true)
        {
            ClassObject objekt;
            if (string.IsNullOrEmpty(IDObject))
            {
                return null;
            }
            // Holding the lock across lookup, load and Add keeps two threads from adding the same
            // key, which Dictionary.Add would reject with an exception. A nested call on the same
            // thread can re-enter, because C# locks are reentrant.
            lock (actObjects)
            {
                objekt = findObject(IDObject);
                if (objekt == null)
                {
                    ClassDbRecord record = actDb.loadRecord("APIObjects", IDObject, "*", "system_id");
                    if (record == null || record.getValue("system_delete_at") != null)
                    {
                        if (exceptionIfNotFound)
                        {
                            throw new NotSupportedException("Objekt '" + IDObject + "' nicht gefunden");
                        }
                        else
                        {
                            return null;
                        }
                    }
                    objekt = new ClassObject(this, record);
                    // The object is cached before it is linked into its basic object and before
                    // the table update, so lookups for this ID made during those steps find it.
                    actObjects.Add(IDObject, objekt);
                    if (objekt.actBasicObject != null)
                    {
                        if (objekt.actBasicObject.actAbleitungen == null)
                        {
                            objekt.actBasicObject.actAbleitungen = new Dictionary<string, ClassObject>();
                        }
                        // Registers the new object as a derivation of its basic object; Add throws
                        // if that basic object already lists the same actID.
                        objekt.actBasicObject.actAbleitungen.Add(objekt.actID, objekt);
                    }
                    actDbUpdate.updateTabelle(objekt);
                }
            }
            return objekt;
        }

        private ClassObject findObject(string IDObject)
        {
            if (string.IsNullOrEmpty(IDObject))
            {
                return null;
            }
            if (!actObjects.ContainsKey(IDObject))
            {
                return null;
            }
            return actObjects[IDObject];
        }

        /// <summary>
        /// With ladenFallsNichtExistiert false, a group that is not cached yields null. Otherwise a
        /// new ClassGroup is built, and it is cached only when actIsGroup is true. A non-group
        /// result is still returned, but it is rebuilt on every call.
        /// </summary>
        public ClassGroup getGroup(string IDGroup, bool ladenFallsNichtExistiert = true)
        {
            ClassGroup gruppe;
            if (string.IsNullOrEmpty(IDGroup))
            {
                return null;
            }
            lock(actGroups)
            {
                gruppe = findGroup(IDGroup);
                // The non-short-circuit & evaluates both operands; with bool operands the result
                // is the same as with &&.
                if (gruppe == null & ladenFallsNichtExistiert) 
                {
                    gruppe = new ClassGroup(this, IDGroup, null);
                    if (gruppe.actIsGroup)
                    {
                        actGroups.Add(IDGroup, gruppe);
                    }
                }
            }
            return gruppe;
        }

        private ClassGroup findGroup(string IDGroup)
        {
            if (string.IsNullOrEmpty(IDGroup))
            {
                return null;
            }
            if (!actGroups.ContainsKey(IDGroup))
            {
                return null;
            }
            return actGroups[IDGroup];
        }

        /// <summary>
        /// Logs in a support user. The e-mail account must exist and may still be in status offen.
        /// Its address must own a product whose serial number, hashed as SHA-512 of customer number
        /// + "_" + serial, equals the given hash, ignoring case.
        /// </summary>
        public ClassUser getSupportUser(string eMail, string KDNR_SeriennummerHash)
        {
            // Benutzer laden und prüfen
            ClassDbRecord rec = getBenutzerFromEMail(eMail);
            // failedLogin always throws, so the following lines never see a null record.
            if (rec == null) failedLogin(null);
            checkStatus((typUserStatus)rec.getValue("status"), true);
            // Serien-Check
            string IDAdresse = nzStr(rec.getValue("IDAdresse"));
            if (string.IsNullOrEmpty(IDAdresse)) throw new InvalidOperationException("Vorgang fehlgeschlagen: Erwarte für den Benutzer eine Adress-Zuordnung. Bitte setzen Sie sich mit der valraNor! Software GmbH in Verbindung.");
            ClassDbRecord recAdr = this.actDb.loadRecord("Data_Adressen", IDAdresse, "*", "system_id");
            string kundenNummer = nzStr(recAdr.getValue("Kundennummer"));
            string select = getProdukteSel(IDAdresse);
            List<ClassDbRecord> produktListe = this.actDb.loadRecords("Data_Produkte", select, "seriennummer");
            var passendeSeriennr = from r in produktListe where sha512HashBerechnen(kundenNummer + "_" + nzStr(r.getValue("seriennummer"))).Equals(KDNR_SeriennummerHash, StringComparison.InvariantCultureIgnoreCase) select nzStr(r.getValue("seriennummer"));
            if (!passendeSeriennr.Any())
            {
                // Passing the record counts this mismatch against the account's failure counter,
                // just like a wrong password.
                failedLogin(rec, "Ihre Lizenz ist für eine Support-Anfrage ungültig.");
            }
            // alles klar - künstlich einen ClassUser bauen
            correctLogin(rec);
            string IDGuest = "supportUser";
            // The returned user is built from the supportUser record, with the caller's address
            // and name set on it in memory; this method does not save it.
            ClassDbRecord recTemp = this.actDb.loadRecord("APIGroups", IDGuest, "*", "system_id");
            recTemp.setValue("IDAdresse", IDAdresse);
            recTemp.setValue("name", rec.getValue("name"));
            return new ClassUser(this, IDGuest, recTemp);
        }

        /// <summary>
        /// Two paths. The e-mail "#PINUser#" tries the password against every PIN user and takes
        /// the first match. Any other e-mail loads that user and checks the password. Only the
        /// e-mail path passes the record to failedLogin, so only there does a wrong password raise
        /// a failure counter.
        /// </summary>
        public ClassUser getUserAndCheckPassword(string eMail, string password)
        {
            ClassDbRecord rec = null;
            if (string.IsNullOrEmpty(password)) failedLogin(null);
            bool pinAnmeldung = eMail == "#PINUser#";
            // PIN logins are refused unless the client protocol is exactly "http".
            if (pinAnmeldung && ModulService.getClientProtokoll() != "http") failedLogin(null);
            if (pinAnmeldung)
            {
                foreach (ClassDbRecord recTempPIN in getPinBenutzer())
                {
                    if (checkPassword(recTempPIN, password))
                    {
                        rec = recTempPIN;
                        break;
                    }
                }
                if (rec == null) failedLogin(null);
                checkStatus((typUserStatus)rec.getValue("status"), false);
            }
            else
            {
                // Benutzer laden und prüfen
                rec = getBenutzerFromEMail(eMail);
                if (rec == null) failedLogin(null);
                checkStatus((typUserStatus)rec.getValue("status"), false);
                if (!checkPassword(rec, password)) failedLogin(rec);
            }
            // A user with a non-empty archive date is rejected when compareDates returns a
            // negative value for that date against the current time.
            if (nzStr(rec.getValue("system_archivdatum")) != "" && (compareDates(Convert.ToDateTime(rec.getValue("system_archivdatum")), DateTime.Now) < 0))
            {
                // Archiviert
                throw new ClassHttpException("Benutzer wurde archiviert. Bitte wenden Sie sich an Ihren Anbieter.", HttpStatusCode.Unauthorized);
            }
            // A successful login resets the failure counter and saves the record before the
            // ClassUser is built.
            correctLogin(rec);
            string IDUser = nzStr(rec.getValue("system_id"));
            // einen neuen ClassUser aufbauen
            return new ClassUser(this, IDUser, rec);
        }

        /// <summary>
        /// With a stored salt, the password goes through rfc2898HashBerechnen, with a flag that is
        /// true when the salt is 32 characters long. Without a salt, a plain SHA-512 hash is used.
        /// The result must equal the stored password string exactly.
        /// </summary>
        private bool checkPassword(ClassDbRecord userRecord, string password)
        {
            string pwDb = nzStr(userRecord.getValue("password"));
            string salt = nzStr(userRecord.getValue("salt"));
            string hash;
            if (salt != "")
            {
                hash = rfc2898HashBerechnen(password, ref salt, salt.Length == 32);
            }
            else
            {
                hash = sha512HashBerechnen(password);
            }
            return hash == pwDb;
        }

        /// <summary>
        /// Only freigeschaltet always passes; offen passes only when OffenErlauben is true; every
        /// other status throws the locked-account error.
        /// </summary>
        private void checkStatus(typUserStatus status, bool OffenErlauben)
        {
            switch (status)
            {
                case typUserStatus.offen:
                    if (OffenErlauben)
                    {
                        break;
                    }
                    throw new ClassHttpException("Die Registrierung / Kennwortänderung ist noch nicht abgeschlossen. Folgen Sie den Anweisungen in der Registrierungs-E-Mail!", HttpStatusCode.Unauthorized);
                default:
                    throw new ClassHttpException("Der Account ist gesperrt. Bitte abklären.", HttpStatusCode.Unauthorized);
                case typUserStatus.freigeschaltet:
                    break;
            }
        }

        public bool istValranorVerwaltungDb()
        {
            return (this.actIDData == ModulKonstanten.idDataVerwaltung);
        }

        /// <summary>
        /// Counts user records in APIGroups that are not deleted and have touchVollversion set to
        /// 1.
        /// </summary>
        public int countVollversionen()
        {
            string select = "system_idobject='users' AND system_delete_at is null AND touchVollversion=1";
            return countRecords(actDb, "APIGroups", "system_id", select);
        }

        /// <summary>
        /// Always ends by throwing an Unauthorized exception. Without a record only the generic
        /// message is thrown, so unknown e-mails leave no trace in the database. With a record the
        /// counter is increased and saved.
        /// </summary>
        public void failedLogin(ClassDbRecord recordBenutzer, string zusatzProtokollInfo = "")
        {
            int failedLoginCount, restVersuche;
            DateTime jetzt;
            string message = "Ungültiger Benutzer oder ungültiges Kennwort.";
            if (recordBenutzer != null)
            {
                jetzt = DateTime.Now;
                failedLoginCount = nzIntEx(recordBenutzer.getValue("failedLoginCount")) + 1;
                recordBenutzer.setValue("failedLoginCount", failedLoginCount);
                recordBenutzer.setValue("failedLoginAt", jetzt);
                // With maxFailsLogins 5: a stored count of 3 becomes 4, leaving 1 and "(Noch 1
                // Versuch)"; a stored count of 4 becomes 5 and locks the account.
                if (failedLoginCount >= maxFailsLogins)
                {
                    recordBenutzer.setValue("status", typUserStatus.gesperrt);
                    recordBenutzer.setValue("statusDate", jetzt);
                    // Locking also clears the user's one-time key.
                    clearOneTimeKey(recordBenutzer);
                    message += " (Der Account wurde gesperrt)";
                }
                else
                {
                    restVersuche = maxFailsLogins - failedLoginCount;
                    if (restVersuche == 1)
                    {
                        message += " (Noch 1 Versuch)";
                    }
                    else
                    {
                        message += " (Noch " + restVersuche.ToString() + " Versuche)";
                    }
                }
                saveRecordIntern(actDb, "APIGroups", recordBenutzer, false);
            }
            throw new ClassHttpException(message, HttpStatusCode.Unauthorized, zusatzProtokollInfo);
        }

        /// <summary>
        /// Clears both the counter and the time of the last failure, so the next failed login
        /// starts counting from 1 again.
        /// </summary>
        public void correctLogin(ClassDbRecord recordBenutzer)
        {
            recordBenutzer.setValue("failedLoginCount", 0);
            recordBenutzer.setValue("failedLoginAt", null);
            saveRecordIntern(actDb, "APIGroups", recordBenutzer, false);
        }

        /// <summary>
        /// Liefert das passende Record aus der Tabelle "APIGroups" (nur Benutzer).
        /// </summary>
        public ClassDbRecord getBenutzerFromEMail(string eMail)
        {
            // Loads all active, non-archived users and matches the e-mail in memory ignoring case;
            // the first match wins and null means none.
            string select = "system_idobject='users' AND " + getLöschAuswahlSelektion(löschAuswahl.nurAktive) + " AND " + getArchivAuswahlSelektion(archivAuswahl.nurAktive);
            List<ClassDbRecord> list = actDb.loadRecords("APIGroups", select);
            return list.Find(r => nzStr(r.getValue("email")).Equals(eMail, StringComparison.InvariantCultureIgnoreCase));
        }

        /// <summary>
        /// Erzeugt eine Liste der aktuellen PIN-Anmeldungen.
        /// </summary>
        public IEnumerable<ClassDbRecord> getPinBenutzer()
        {
            // PIN users are user records whose email column holds the marker "#PINUser#"; deleted
            // and archived ones are excluded.
            string select = "system_idobject='users' AND " + getLöschAuswahlSelektion(löschAuswahl.nurAktive) + " AND " + getArchivAuswahlSelektion(archivAuswahl.nurAktive) + " AND email='#PINUser#'";
            return actDb.loadRecords("APIGroups", select);
        }

        /// <summary>
        /// Liefert das passende Record aus der Tabelle "APIGroups" (nur Benutzer).
        /// </summary>
        public ClassDbRecord getBenutzerFromID(string IDUser)
        {
            // Rückgabe: Record 
            ClassDbRecord rec = actDb.loadRecords("APIGroups", "").Find(r => nzStr(r.getValue("system_id")).Equals(IDUser, StringComparison.InvariantCultureIgnoreCase));
            // Loads every APIGroups record and matches system_id in memory ignoring case; deleted
            // or archived records give null just like a missing one.
            if (rec == null || istGelöscht(rec) || istArchiviert(rec))
            {
                return null;
            }
            return rec;
        }

        /// <summary>
        /// Liefert das passende Record aus der Tabelle "APIGroups" (nur Benutzer).
        /// </summary>
        public ClassDbRecord getBenutzerFromIDAdresse(string IDAdresse)
        {
            // Selektion
            string select = "system_idobject='users' AND " + getLöschAuswahlSelektion(löschAuswahl.nurAktive);
            // Rückgabe: Record 
            return actDb.loadRecords("apiGroups", select).Find(r => nzStr(r.getValue("IDAdresse")).Equals(IDAdresse, StringComparison.InvariantCultureIgnoreCase));
        }

        public ClassDbRecord getAdresse(string IDAdresse)
        {
            // Returns the undeleted address record with that system_id, with the ID escaped by
            // sqlStringKonstEx.
            string select = "system_id=" + sqlStringKonstEx(IDAdresse, "'", false, false) + " AND system_delete_at is null";
            return this.actDb.loadRecordSel("data_adressen", select);
        }

        /// <summary>
        /// An address without a user counts as not locked; an archived user counts as locked
        /// whatever its status.
        /// </summary>
        public bool istGesperrtEx(string IDAdresse)
        {
            ClassDbRecord benutzer = this.getBenutzerFromIDAdresse(IDAdresse);
            if (benutzer == null)
            {
                return false;
            }
            return (istArchiviert(benutzer) || ((typUserStatus)benutzer.getValue("status")) == typUserStatus.gesperrt);
        }

        /// <summary>
        /// The checks run in order (user exists, not archived, not in the kundenportal group,
        /// currently gesperrt), and the first one that fails throws. Only then is the status set
        /// back to freigeschaltet, the one-time key cleared and the record saved.
        /// </summary>
        public void sperrungAufhebenEx(string IDAdresse)
        {
            ClassDbRecord benutzer = getBenutzerFromIDAdresse(IDAdresse);
            if (benutzer == null)
            {
                throw new InvalidOperationException("Benutzer nicht gefunden!");
            }
            if (istArchiviert(benutzer))
            {
                throw new InvalidOperationException("Benutzer ist inaktiv!");
            }
            if (nzStr(benutzer.getValue("IDparent_user_group")) == "kundenportal")
            {
                throw new InvalidOperationException("Kunden müssen neu freigeschaltet werden!");
            }
            if (((typUserStatus)benutzer.getValue("status")) != typUserStatus.gesperrt)
            {
                throw new InvalidOperationException("Der Benutzer ist nicht gesperrt!");
            }
            benutzer.setValue("status", typUserStatus.freigeschaltet);
            benutzer.setValue("statusDate", DateTime.Now);
            clearOneTimeKey(benutzer);
            saveRecordIntern(actDb, "APIGroups", benutzer, false);
        }

        // Dienstleistungs-Methoden ------------------
        public ClassDbRecord findDevice(string IDUser, string IDDevice)
        {
            // The device is found by the pair of user ID and device ID, both escaped by
            // sqlStringKonstEx.
            string select = "IDUser=" + sqlStringKonstEx(IDUser, "'", true, false) + " AND IDDevice=" + sqlStringKonstEx(IDDevice, "'", true, false);
            return actDb.loadRecordSel("APIDevices", select);
        }
    }
}
