/*
 * Holds the service's configuration as named preferences stored in a configuration database,
 * together with a list of registered database logins. The constructor registers every preference
 * in a dictionary keyed by its preference id. Later registrations read earlier ones as defaults or
 * dependencies, so registration order matters. All reads and writes go through getPreference and
 * setPreference, which hand off to the registered property. Changes to properties and to database
 * logins are combined by getCurrentNeustartLevel into the restart that is needed. The static
 * getEinstellungen opens the config database and gives it to a new instance, which closes it in
 * close or Dispose.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;

#endregion

namespace garmeTo
{
    public class ClassServiceEinstellungen : IDisposable
    {
        public const string StandardDienstName = "garmeToService";

        /// <summary>
        /// Public preference store over the config database, created with the cache flag passed to
        /// the constructor.
        /// </summary>
        public ClassPreferences actPreferences;
        /// <summary>
        /// Store of registered database logins; getDbCount, getDatenbank, getDatenbankIds and
        /// saveDb all pass their work to it.
        /// </summary>
        private ClassPreferencesDb actDbSettings;
        /// <summary>
        /// Keyed by IDPreference; every get and set looks up here, so an id that was never
        /// registered throws KeyNotFoundException.
        /// </summary>
        public Dictionary<string, ClassServiceProperty> actProperties;

        /// <summary>
        /// Owned by this instance: close closes it, so it has to stay open for as long as the
        /// settings are in use.
        /// </summary>
        private ClassDatenbank actConfigDb;

        /// <summary>
        /// Set as soon as any saveDb reports a change and kept until resetÄnderungsStatus; while
        /// set, it adds TouchKanäleNeustart to the computed restart level.
        /// </summary>
        private bool actDatenbankGeändert;

        /// <summary>
        /// Registers each preference in a fixed order. A property whose default or dependency is
        /// read through getPreference or actProperties[...] must come after the property it reads,
        /// or the lookup throws KeyNotFoundException. Registering the same id twice throws
        /// ArgumentException from Dictionary.Add.
        /// </summary>
        public ClassServiceEinstellungen(ClassDatenbank configDb, bool preferenceCacheEnabled = true)
        {
            actConfigDb = configDb;

            actPreferences = new ClassPreferences(configDb, "preferences", preferenceCacheEnabled);
            actDbSettings = new ClassPreferencesDb(configDb);

            actProperties = new Dictionary<string, ClassServiceProperty>();

            addProperty(new ClassServiceProperty(this, "Dienstname", "dienstname", ModulDatentypen.dbFeldTyp.typText
                , defaultWert: StandardDienstName, neustartLevel: ServiceNeustartLevel.DienstNeuInstallation, sichtbarInGui: false));
            addProperty(new ClassServiceProperty(this, "Pipe-Name", "admin_pipename", ModulDatentypen.dbFeldTyp.typText
                , defaultWert: "administration", neustartLevel: ServiceNeustartLevel.AdminKanäleNeustart, sichtbarInGui: false));
            addProperty(new ClassServiceProperty(this, "Administratorkennwort", "admin_kennwort", ModulDatentypen.dbFeldTyp.typText
                , defaultWert: "", neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true, kennwortFeld: true));
            addProperty(new ClassServiceProperty(this, "Externer Administratorzugang", "admin_zugangextern",
                ModulDatentypen.dbFeldTyp.typJaNein
                , defaultWert: false, neustartLevel: ServiceNeustartLevel.AdminKanäleNeustart, sichtbarInGui: true));
            // The default is the machine name, read once when the settings are built.
            addProperty(new ClassServiceProperty(this, "Interner Servername", "hostintern", ModulDatentypen.dbFeldTyp.typText
                , defaultWert: Environment.MachineName, neustartLevel: ServiceNeustartLevel.ServiceNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "HTTP-Port", "porthttp", ModulDatentypen.dbFeldTyp.typGanzeZahl
                , defaultWert: 8080, neustartLevel: ServiceNeustartLevel.ServiceNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "CORS aktiviert", "cors", ModulDatentypen.dbFeldTyp.typJaNein
                , defaultWert: false, neustartLevel: ServiceNeustartLevel.ServiceNeustart, sichtbarInGui: false));
            addProperty(new ClassServiceProperty(this, "HTTPS-Port", "porthttps", ModulDatentypen.dbFeldTyp.typGanzeZahl
                , defaultWert: 50001, neustartLevel: ServiceNeustartLevel.ServiceNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Internet-Domain", "domainextern"
                , ModulDatentypen.dbFeldTyp.typText, neustartLevel: ServiceNeustartLevel.KeinNeustart
                , sichtbarInGui: true));
            // The default is whatever getPreference returns for porthttps at construction, for
            // example 50001. It is passed once as a value, so later changes to porthttps do not
            // alter this default.
            addProperty(new ClassServiceProperty(this, "Externer Port", "domainexternport",
                ModulDatentypen.dbFeldTyp.typGanzeZahl, defaultWert: getPreference("porthttps")
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Automatisches Update aktiviert", "autoupdate_aktiv", ModulDatentypen.dbFeldTyp.typJaNein
                , defaultWert: true, neustartLevel: ServiceNeustartLevel.AutoUpdaterNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Uhrzeit für automatisches Update", "autoupdate_uhrzeit"
                , ModulDatentypen.dbFeldTyp.typUhrzeit, neustartLevel: ServiceNeustartLevel.AutoUpdaterNeustart
                , sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Wochentag für automatisches Update", "autoupdate_wochentag"
                , ModulDatentypen.dbFeldTyp.typGanzeZahl, neustartLevel: ServiceNeustartLevel.AutoUpdaterNeustart
                , sichtbarInGui: true));

            // The update time has no default, so a missing value is filled with a random minute in
            // the first hour after midnight. For example, Next(60) = 37 gives 00:37. The date part
            // is the minimum DateTime.
            if (getPreference("autoupdate_uhrzeit") == null)
                setPreference("autoupdate_uhrzeit", new DateTime().AddMinutes(new Random().Next(60)));

            // Likewise, a random weekday number from 0 to 6 is stored when none is set. Once
            // stored, both values stay fixed on later constructions because the null checks then
            // fail.
            if (getPreference("autoupdate_wochentag") == null)
                setPreference("autoupdate_wochentag", new Random().Next(7));

            addProperty(new ClassServiceProperty(this, "DynDns Client aktiv", "dyndns_aktiv"
                , ModulDatentypen.dbFeldTyp.typJaNein, defaultWert: false, neustartLevel: ServiceNeustartLevel.DynDnsNeustart
                , sichtbarInGui: true));
            // Defaults to the current domainextern value and names that property as its dependency
            // through abhängigVon; domainextern must already be registered for the dictionary
            // lookup to succeed.
            addProperty(new ClassServiceProperty(this, "DynDns Domain", "dyndns_domain"
                , ModulDatentypen.dbFeldTyp.typText, defaultWert: getPreference("domainextern")
                , neustartLevel: ServiceNeustartLevel.DynDnsNeustart, sichtbarInGui: false, abhängigVon: actProperties["domainextern"]));
            addProperty(new ClassServiceProperty(this, "DynDns Kennwort", "dyndns_password",
                ModulDatentypen.dbFeldTyp.typText, defaultWert: "", neustartLevel: ServiceNeustartLevel.DynDnsNeustart
                , sichtbarInGui: true, kennwortFeld: true));
            addProperty(new ClassServiceProperty(this, "DynDns User", "dyndns_user", ModulDatentypen.dbFeldTyp.typText
                , defaultWert: "", neustartLevel: ServiceNeustartLevel.DynDnsNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "DynDns Update URL", "dyndns_url", ModulDatentypen.dbFeldTyp.typText
                , defaultWert: "", neustartLevel: ServiceNeustartLevel.DynDnsNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "E-Mail-Absender", "email_absender", ModulDatentypen.dbFeldTyp.typText
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "SMTP-User", "email_smtpuser", ModulDatentypen.dbFeldTyp.typText
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "SMTP-Server", "email_smtpserver", ModulDatentypen.dbFeldTyp.typText
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "SMTP-Kennwort", "email_smtppassword"
                , ModulDatentypen.dbFeldTyp.typText, neustartLevel: ServiceNeustartLevel.KeinNeustart
                , sichtbarInGui: true, kennwortFeld: true));
            addProperty(new ClassServiceProperty(this, "SMTP-Port", "email_smtpport", ModulDatentypen.dbFeldTyp.typGanzeZahl
                , defaultWert: 25, neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "SMTP-SSL aktiv", "email_smtpssl", ModulDatentypen.dbFeldTyp.typJaNein
                , defaultWert: true, neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Systembenachrichtigungen Absender", "email_systemabsender"
                , ModulDatentypen.dbFeldTyp.typText, defaultWert: getPreference("email_absender")
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Systembenachrichtigungen Empfänger", "email_systemempfaenger"
                , ModulDatentypen.dbFeldTyp.typText, neustartLevel: ServiceNeustartLevel.KeinNeustart
                , sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Let's Encrypt aktiv", "le_aktiv", ModulDatentypen.dbFeldTyp.typJaNein
                , defaultWert: false, neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Let's Encrypt Domain", "le_domain"
                , ModulDatentypen.dbFeldTyp.typText, defaultWert: getPreference("domainextern")
                , neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart, sichtbarInGui: false, abhängigVon: actProperties["domainextern"]));
            addProperty(new ClassServiceProperty(this, "Let's Encrypt E-Mail-Adresse", "le_email"
                , ModulDatentypen.dbFeldTyp.typText, defaultWert: getPreference("email_absender"),
                neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart, sichtbarInGui: true));
            // DateTime.Today is midnight of the current day, so the default time of day is 00:00.
            addProperty(new ClassServiceProperty(this, "Let's Encrypt Aktualisierungsuhrzeit", "le_uhrzeit"
                , ModulDatentypen.dbFeldTyp.typUhrzeit, defaultWert: DateTime.Today
                , neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Let's Encrypt HTTP-Port"
                , "le_port", ModulDatentypen.dbFeldTyp.typGanzeZahl, defaultWert: getPreference("porthttp")
                , neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart, sichtbarInGui: false, abhängigVon: actProperties["porthttp"]));
            addProperty(new ClassServiceProperty(this, "Let's Encrypt Testmodus", "le_test", ModulDatentypen.dbFeldTyp.typJaNein
                , defaultWert: false, neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart, sichtbarInGui: false));
            addProperty(new ClassServiceProperty(this, "Let's Encrypt Terms of Service akzeptiert", "le_tos"
                , ModulDatentypen.dbFeldTyp.typJaNein, defaultWert: false, neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart
                , sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Let's Encrypt PFX-Kennwort", "le_p12password"
                , ModulDatentypen.dbFeldTyp.typText, defaultWert: "", neustartLevel: ServiceNeustartLevel.LetsEncryptNeustart
                , sichtbarInGui: false, kennwortFeld: true));

            // A PFX password is generated only when the stored one is empty after nzStr, so an
            // existing password is kept on every later construction.
            if (ModulDatentypen.nzStr(getPreference("le_p12password")) == "")
                setPreference("le_p12password", ModulString.getZufallString(10, true, true, true, false));

            addProperty(new ClassServiceProperty(this, "Standard Datenbank", "db_standarddb"
                , ModulDatentypen.dbFeldTyp.typText, defaultWert: "", neustartLevel: ServiceNeustartLevel.ServiceNeustart, sichtbarInGui: false));
            addProperty(new ClassServiceProperty(this, "Automatische brimeVex-Synchronisation inaktiv",
                "db_agentaautosyncdisabled", ModulDatentypen.dbFeldTyp.typJaNein, defaultWert: false
                , neustartLevel: ServiceNeustartLevel.ServiceNeustart, sichtbarInGui: false));
            addProperty(new ClassServiceProperty(this, "Geräteabhängige Authentifizierung für Kundenportal",
                "auth_2faktorkupo", ModulDatentypen.dbFeldTyp.typJaNein, defaultWert: false
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            addProperty(new ClassServiceProperty(this, "Geräteabhängige Authentifizierung für Mitarbeiter",
                "auth_2faktorusers", ModulDatentypen.dbFeldTyp.typJaNein, defaultWert: true
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: true));
            // Tied to admin_kennwort. This converter ignores its input and yields 0, and the next
            // one yields null, so neither value is taken from the password itself.
            addProperty(new ClassServiceProperty(this, "Anzahl fehlgeschlagener Anmeldungen",
                "failedlogincount", ModulDatentypen.dbFeldTyp.typGanzeZahl, defaultWert: 0
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: false
                , abhängigVon: actProperties["admin_kennwort"], abhängigVonConverter: o => 0));
            addProperty(new ClassServiceProperty(this, "Datum der letzten fehlgeschlagenen Anmeldung",
                "failedloginat", ModulDatentypen.dbFeldTyp.typDatumUhrzeit
                , neustartLevel: ServiceNeustartLevel.KeinNeustart, sichtbarInGui: false
                , abhängigVon: actProperties["admin_kennwort"], abhängigVonConverter: o => null));
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate IDPreference, so each id can be registered only
        /// once.
        /// </summary>
        private void addProperty(ClassServiceProperty property)
        {
            actProperties.Add(property.IDPreference, property);
        }

        /// <summary>
        /// Returns whatever the property's Get yields. Callers cast the object, so the stored type
        /// must match their cast.
        /// </summary>
        public object getPreference(string idPreference)
        {
            return actProperties[idPreference].Get();
        }

        public void setPreference(string idPreference, object value)
        {
            actProperties[idPreference].Set(value);
        }

        /// <summary>
        /// Builds a new settings object from six preferences. The int and bool casts unbox, so a
        /// null or differently typed port or SSL value throws here.
        /// </summary>
        public ClassEMailEinstellungen getEMailEinstellungen()
        {
            return new ClassEMailEinstellungen
            {
                actEMailAbsender = (string)getPreference("email_absender"),
                actSMTPBenutzer = (string)getPreference("email_smtpuser"),
                actSMTPHost = (string)getPreference("email_smtpserver"),
                actSMTPKennwort = (string)getPreference("email_smtppassword"),
                actSMTPPort = (int)getPreference("email_smtpport"),
                actSMTPSSL = (bool)getPreference("email_smtpssl")
            };
        }

        /// <summary>
        /// Writes each field back through setPreference, so each value passes through its
        /// property's Set just like a single setPreference call.
        /// </summary>
        public void setEmailEinstellungen(ClassEMailEinstellungen settings)
        {
            setPreference("email_absender", settings.actEMailAbsender);
            setPreference("email_smtpuser", settings.actSMTPBenutzer);
            setPreference("email_smtpserver", settings.actSMTPHost);
            setPreference("email_smtppassword", settings.actSMTPKennwort);
            setPreference("email_smtpport", settings.actSMTPPort);
            setPreference("email_smtpssl", settings.actSMTPSSL);
        }

        public int getDbCount()
        {
            return actDbSettings.getDbCount();
        }

        /// <summary>
        /// Without an id, the standard database named in db_standarddb is used. When no logins
        /// exist at all, the method returns null instead of looking one up. An explicit id skips
        /// both checks and goes straight to the store.
        /// </summary>
        public ClassDbAnmeldung getDatenbank(string id = "")
        {
            if (string.IsNullOrEmpty(id) && getDbCount() == 0)
                return null;

            if (string.IsNullOrEmpty(id))
                id = (string)getPreference("db_standarddb");

            return actDbSettings.getDatenbank(id);
        }

        public string[] getDatenbankIds()
        {
            return actDbSettings.getDatenbankIds();
        }

        public void saveDb(ClassDbAnmeldung db, bool standardDb)
        {
            // New databases get a new GUID as id, so no registered database is overwritten.
            if (string.IsNullOrEmpty(db.ID))
                db.ID = ModulSystem.newGUID();

            // saveDb sits on the left of || so it always runs. Its result can only set the flag;
            // it never clears a flag set by an earlier save.
            actDatenbankGeändert = actDbSettings.saveDb(db) || actDatenbankGeändert;

            // The id is stored after saveDb, so a freshly generated GUID is the one recorded as
            // standard.
            if (standardDb)
                setPreference("db_standarddb", db.ID);
        }

        /// <summary>
        /// Clears both the database flag and each property's change state, so afterwards only new
        /// changes count toward the restart level.
        /// </summary>
        public void resetÄnderungsStatus()
        {
            actDatenbankGeändert = false;

            foreach (var neu in actProperties.Values)
                neu.resetÄnderungsStatus();
        }

        /// <summary>
        /// Combines the levels of all changed properties with bitwise OR, starting from
        /// TouchKanäleNeustart if a database login changed. For example, a changed porthttp and
        /// dyndns_aktiv yield ServiceNeustart | DynDnsNeustart.
        /// </summary>
        public ServiceNeustartLevel getCurrentNeustartLevel()
        {
            var neustart = ServiceNeustartLevel.KeinNeustart;
            if (actDatenbankGeändert) neustart = ServiceNeustartLevel.TouchKanäleNeustart;

            foreach (var neu in actProperties.Values)
            {
                if (neu.geändert)
                    neustart |= neu.neustartLevel;
            }

            return neustart;
        }

        public void Dispose()
        {
            close();
        }

        /// <summary>
        /// Closes the config database passed to the constructor; Dispose calls this as well.
        /// </summary>
        public void close()
        {
            actConfigDb.close();
        }

        /// <summary>
        /// Brings the config database up to date first, then opens config.db in the program folder
        /// and builds the settings on it. If anything fails, a database that was already created is
        /// closed and the exception is rethrown with its stack trace intact. On success, the
        /// returned instance owns the open database.
        /// </summary>
        public static ClassServiceEinstellungen getEinstellungen(string programmPfad, bool preferenceCacheEnabled = true)
        {
            ClassDatenbank datenbank = null;

            try
            {
                ModulConfigDbUpdate.aktualisiereConfig(programmPfad);
                var dbPath = Path.Combine(programmPfad, "config.db");
                datenbank = new ClassSQLiteDatenbank(ModulDatenbank.StandardTimeout, ModulDatenbank.StandardTimeoutWartung, dbPath, "<config-db-password>");
                datenbank.open(10);

                return new ClassServiceEinstellungen(datenbank, preferenceCacheEnabled);
            }
            catch (Exception)
            {
                datenbank?.close();
                throw;
            }
        }
    }
}
