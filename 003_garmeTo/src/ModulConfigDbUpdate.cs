/*
 * Brings the program's SQLite configuration file up to the current schema and content each time
 * aktualisiereConfig is called. If no file exists, the entry point creates an empty one, opens it,
 * and then runs four steps in a fixed order. checkStruktur adds any missing tables and columns.
 * iniKonvertieren imports an old INI file, but only into a freshly created file. aktualisieren
 * applies dated data migrations and stamps the version, and autoCorrect repairs database IDs and
 * the standard-database preference. The schema check must run first, because every later step
 * reads or writes the info, preferences and databases tables.
 */
using System;
using System.IO;
using System.Linq;

namespace garmeTo
{
    public static class ModulConfigDbUpdate
    {
        /// <summary>
        /// aktualisieren writes this value into info.version after every migration run. Suppose a
        /// dated block in aktualisieren has a threshold later than this value: it compares true
        /// against the stamped version, so it runs again on every start. A new block therefore
        /// needs this value raised to at least its threshold.
        /// </summary>
        public static readonly DateTime AktuelleConfigDateiVersion = new DateTime(2020, 06, 23);
        
        /// <summary>
        /// Aktualisiert die Datenstruktur der Konfigurationsdatei
        /// </summary>
        public static void aktualisiereConfig(string programmPfad)
        {
            string configDateiPfad;
            string iniDateiPfad;

            // Both paths sit directly in the given program folder. The INI file is only read here,
            // never created.
            configDateiPfad = Path.Combine(programmPfad, "config.db");
            iniDateiPfad = Path.Combine(programmPfad, "garmeToService.ini");

            // Existence is captured before createLeereDb runs, so configNeu stays true for the
            // rest of the call and later gates the INI import. Checking again after creation would
            // always report the file as present.
            bool configNeu = !ModulDatei.existDatei(configDateiPfad);
            if (configNeu)
                ModulSQLiteDatenbank.createLeereDb(configDateiPfad);

            // The using block disposes the connection even when a step throws. There is no catch
            // here, so failures in open, the schema checks or the migrations propagate to the
            // caller.
            using (ClassSQLiteDatenbank configDb = new ClassSQLiteDatenbank(ModulDatenbank.StandardTimeout, ModulDatenbank.StandardTimeoutWartung, configDateiPfad, "<config-db-password>"))
            {
                configDb.open(10);
                // This must run before the INI import and the migrations. On a new file, the
                // preferences and databases tables do not exist until this call creates them, and
                // the update statements in aktualisieren would fail against missing columns.
                checkStruktur(configDb);

                // otional Informationen aus einer INI-Datei übernehmen
                if (configNeu && ModulDatei.existDatei(iniDateiPfad))
                    iniKonvertieren(configDb, iniDateiPfad);

                // Runs after the import, so the migration blocks and the version stamp see any
                // imported rows. The version is stamped even when no block applies.
                aktualisieren(configDb);
                // Runs last, so the standard-database check sees databases imported from the INI
                // file.
                autoCorrect(configDb);
            }
        }

        /// <summary>
        /// Stellt die Struktur der Konfigurationsdatei sicher 
        /// (Vorhandensein benötigter Tabellen und Felder)
        /// </summary>
        private static void checkStruktur(ClassSQLiteDatenbank configDb)
        {
            // Each check is independent and only adds what is missing, so repeated runs against an
            // up-to-date file change nothing. Columns are only added here, never altered or
            // dropped.
            if (!configDb.checkTabelleVorhanden("info"))
                configDb.createTable("info", "id");
            if (!configDb.checkFeldVorhanden("info", "version"))
                configDb.addColumn("info", "version",
                    configDb.getSQLDatentyp(ModulDatentypen.dbFeldTyp.typDatumUhrzeit), false);
            // setVersion updates the row with id 1. That row is inserted here with a NULL version,
            // and only when info has no rows at all.
            if (configDb.loadRecords("info", "", "*").Count == 0)
                configDb.insert("info", "id,version", "1,NULL");


            // preferences is keyed by system_id. The other columns are added one at a time, so an
            // older file that lacks some of them gains just those. The migrations below match rows
            // by system_id or by propid.
            if (!configDb.checkTabelleVorhanden("preferences"))
                configDb.createTable("preferences", "system_id");
            if (!configDb.checkFeldVorhanden("preferences", "value"))
                configDb.addColumn("preferences", "value", "nvarchar");
            if (!configDb.checkFeldVorhanden("preferences", "propid"))
                configDb.addColumn("preferences", "propid", "nvarchar(50)");
            if (!configDb.checkFeldVorhanden("preferences", "datatype"))
                configDb.addColumn("preferences", "datatype", "int");
            if (!configDb.checkFeldVorhanden("preferences", "system_idobject"))
                configDb.addColumn("preferences", "system_idobject", "nvarchar(50)");
            if (!configDb.checkFeldVorhanden("preferences", "idagentur"))
                configDb.addColumn("preferences", "idagentur", "nvarchar(50)");
            if (!configDb.checkFeldVorhanden("preferences", "iduser"))
                configDb.addColumn("preferences", "iduser", "nvarchar(50)");
            if (!configDb.checkFeldVorhanden("preferences", "system_last_change_at"))
                configDb.addColumn("preferences", "system_last_change_at", "datetime");


            // system_id is the key that autoCorrect later fills with a GUID when it is null or
            // empty.
            if (!configDb.checkTabelleVorhanden("databases"))
                configDb.createTable("databases", "system_id");
            if (!configDb.checkFeldVorhanden("databases", "datapath"))
                configDb.addColumn("databases", "datapath", "nvarchar(512)");
                
            // The default for the new typ column is built with the "D" format, which writes the
            // enum's numeric value, not its name.
            if (!configDb.checkFeldVorhanden("databases", "typ"))
                configDb.addColumn("databases", "typ",
                    configDb.getSQLDatentyp(ModulDatentypen.dbFeldTyp.typGanzeZahl),
                    false, string.Format("{0:D}", ClassDbAnmeldung.typAnmeldung.unbekannt));
        }

        /// <summary>
        /// Blocks are ordered oldest first and each has its own threshold, so a file with an older
        /// version runs every later block in sequence. For example, a file older than the first
        /// threshold first gets propid 'portHttp' copied from system_id. The next block renames it
        /// to 'porthttp', and a later block then copies its value into le_port.
        /// </summary>
        private static void aktualisieren(ClassSQLiteDatenbank configDb)
        {
            // When getVersion returns null, every lifted < comparison against a null DateTime? is
            // false. No block then runs, and the file is simply stamped with the current version.
            DateTime? version = getVersion(configDb);

            if (version < new DateTime(2019, 11, 20))
            {
                // Fills propid from system_id before anything else. The rename block below matches
                // on propid, so rows left with a null propid would be missed by it.
                configDb.execute("update preferences set propid=system_id where propid is null", false);
                // There is no WHERE clause here: every preferences row gets this object marker,
                // whatever it held before.
                configDb.execute("update preferences set system_idobject='preferencesSystem'", false);

                // "{1:D}" formats the enum as its integer, so the stored datatype is numeric. Each
                // statement touches only the row whose system_id matches the literal, and a key
                // that is absent simply updates nothing.
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='portHttps'", "preferences",
                    ModulDatentypen.dbFeldTyp.typGanzeZahl), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='portHttp'", "preferences",
                    ModulDatentypen.dbFeldTyp.typGanzeZahl), false);

                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_uhrzeit'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typDatumUhrzeit), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_tos'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_test'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_port'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typGanzeZahl), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_p12password'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_email'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_domain'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='le_aktiv'", "preferences",
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='hostIntern'", "preferences",
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_systemempfaenger'", "preferences",
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_systemabsender'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_smtpuser'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_smtpssl'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_smtpserver'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_smtpport'", "preferences",
                    ModulDatentypen.dbFeldTyp.typGanzeZahl), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_smtppassword'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='email_absender'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='dyndns_user'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='dyndns_password'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='dyndns_domain'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='dyndns_aktiv'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='domainExternPort'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typGanzeZahl), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='domainExtern'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='dienstname'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='db_standardDb'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='db_dorbenexAutoSync'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='cors'", "preferences",
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='autoUpdate_uhrzeit'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typDatumUhrzeit), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='autoUpdate_aktiv'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='admin_zugangExtern'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typJaNein), false);
                configDb.execute(string.Format("update {0} set datatype={1:D} where system_id='admin_kennwort'", "preferences", 
                    ModulDatentypen.dbFeldTyp.typText), false);
            }

            if (version < new DateTime(2019, 12, 18))
            {
                // Each rename matches propid exactly and turns one legacy key into its lowercase
                // form. Keys already renamed no longer match, so running the statements again has
                // no further effect.
                configDb.execute("update preferences set propid='auth_2faktorkupo' where propid='2FaktorKupo'", false);
                configDb.execute("update preferences set propid='auth_2faktorusers' where propid='2FaktorUsers'", false);

                configDb.execute("update preferences set propid='hostintern' where propid='hostIntern'", false);
                configDb.execute("update preferences set propid='porthttp' where propid='portHttp'", false);
                configDb.execute("update preferences set propid='admin_zugangextern' where propid='admin_zugangExtern'", false);
                configDb.execute("update preferences set propid='porthttps' where propid='portHttps'", false);
                configDb.execute("update preferences set propid='domainextern' where propid='domainExtern'", false);
                configDb.execute("update preferences set propid='domainexternport' where propid='domainExternPort'", false);

                configDb.execute("update preferences set propid='autoupdate_aktiv' where propid='autoUpdate_aktiv'", false);
                configDb.execute("update preferences set propid='autoupdate_uhrzeit' where propid='autoUpdate_uhrzeit'", false);

                configDb.execute("update preferences set propid='db_standarddb' where propid='db_standardDb'", false);
                configDb.execute("update preferences set propid='db_agentaautosyncdisabled' where propid='db_dorbenexAutoSyncDisabled'", false);
                configDb.execute("update preferences set propid='failedlogincount' where propid='failedLoginCount'", false);
                configDb.execute("update preferences set propid='failedloginat' where propid='failedLoginAt'", false);
            }

            if (version < new DateTime(2020, 02, 03))
            {
                // The scalar subquery reads the value of the porthttp row. If no such row exists,
                // the subquery yields NULL and le_port's value is set to NULL.
                configDb.execute("update preferences set value=(select value from preferences p2 where p2.propid='porthttp') where propid='le_port'", false);
            }

            if (version < new DateTime(2020, 06, 23))
            {
                // This goes through ClassPreferences instead of raw SQL, so dyndns_url is written
                // as a typed system preference. The template text is stored exactly as given.
                ClassPreferences config = new ClassPreferences(configDb, "preferences", true);
                config.setPreference("", "", "dyndns_url", 
                    ClassPreferences.typPreference.system, "https://update.spdyn.de/nic/update?hostname={domain}&myip={ipaddr}",
                    ModulDatentypen.dbFeldTyp.typText);
            }

            // The stamp is written only after all blocks have run. If any block throws, execution
            // never reaches this line, and the next start runs again from the old version.
            setVersion(AktuelleConfigDateiVersion, configDb);
        }
        
        /// <summary>
        /// Ergänzt fehlende IDs der Datenbanken und stellt sicher,
        /// dass eine gültige Standarddatenbank eingetragen ist
        /// </summary>
        private static void autoCorrect(ClassSQLiteDatenbank config)
        {
            string standardDB;
            ClassPreferencesDb prefsDb = new ClassPreferencesDb(config);
            ClassPreferences prefObj = new ClassPreferences(config, "preferences", true);

            // ID mit neuer GUID überschreiben, wenn ID gleich NULL ODER leer ist -> .ID ist NOT NULL
            config.update("databases", "system_id='" + ModulSystem.newGUID() + "'", "system_id is null");
            // Empty strings need a second statement, because "system_id is null" does not match
            // ''. The GUID text is placed inside single quotes in the SET clause.
            config.update("databases", "system_id='" + ModulSystem.newGUID() + "'", "system_id = ''");

            // Reads the stored standard-database ID as a system preference. The cast to string
            // expects getPreference to return a string or null here.
            standardDB = (string) prefObj.getPreference("", "", "db_standarddb", 
                ClassPreferences.typPreference.system, "", false);
            // There are three outcomes. With no databases, the preference is cleared to null. With
            // databases but an empty or unknown stored ID, it is pointed at the ID of the record
            // getDatenbank returns for an empty argument. Otherwise it is kept. For example, a
            // stored 'X' with two databases, neither with ID 'X', is reset, while one that matches
            // a database is left unchanged.
            if (prefsDb.getDbCount() == 0)
                prefObj.setPreference("", "", "db_standarddb", 
                    ClassPreferences.typPreference.system, null, ModulDatentypen.dbFeldTyp.typText);
            else if (string.IsNullOrEmpty(standardDB) || prefsDb.getDatenbank(standardDB) == null)
                prefObj.setPreference("", "", "db_standarddb", 
                    ClassPreferences.typPreference.system, prefsDb.getDatenbank("").ID, ModulDatentypen.dbFeldTyp.typText);
        }

        /// <summary>
        /// Konvertiert die INI-Datei von alten garmeTo-Versionen in die
        /// Konfigurationsdatei
        /// </summary>
        private static void iniKonvertieren(ClassSQLiteDatenbank config, string iniPfad)
        {
            // Every exception from loading, parsing or writing is swallowed. A broken or
            // unreadable INI file therefore leaves the config without imported values but does not
            // stop aktualisiereConfig. Preferences already written before the failure are not
            // undone here.
            try
            {
                // The file is loaded with the key string of the former ini settings.
                ClassParameter para = new ClassParameter(ModulDatei.loadText(iniPfad, "DMSUsers63181109"));
                ClassPreferences prefObj = new ClassPreferences(config, "preferences", true);

                // General settings are written first, then the numbered database sections. An
                // exception in the first step skips the second.
                allgemeineSettingsKonvertieren(para, prefObj);
                datenbankSettingsKonvertieren(para, config);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each call maps one INI section and key to one lowercase preference key with an explicit
        /// type. The target keys use the names produced by the rename migrations, so imported
        /// values line up with migrated ones.
        /// </summary>
        private static void allgemeineSettingsKonvertieren(ClassParameter para, ClassPreferences config)
        {
            string paraAbschnitt;

            paraAbschnitt = "DienstAllgemein";
            setPreferenceAusIni(para, paraAbschnitt, "dienstname", ModulDatentypen.dbFeldTyp.typText,
                config, "dienstname");
            setPreferenceAusIni(para, paraAbschnitt, "adminKennwort", ModulDatentypen.dbFeldTyp.typText,
                config, "admin_kennwort");
            setPreferenceAusIni(para, paraAbschnitt, "adminZugangExtern", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "admin_zugangextern");

            paraAbschnitt = "Netzwerk";
            setPreferenceAusIni(para, paraAbschnitt, "interneIP", ModulDatentypen.dbFeldTyp.typText,
                config, "hostintern");
            setPreferenceAusIni(para, paraAbschnitt, "portHttp", ModulDatentypen.dbFeldTyp.typGanzeZahl,
                config, "porthttp");
            setPreferenceAusIni(para, paraAbschnitt, "portHttps", ModulDatentypen.dbFeldTyp.typGanzeZahl,
                config, "porthttps");
            setPreferenceAusIni(para, paraAbschnitt, "externeIP", ModulDatentypen.dbFeldTyp.typText,
                config, "domainextern");
            setPreferenceAusIni(para, paraAbschnitt, "portExtern", ModulDatentypen.dbFeldTyp.typGanzeZahl,
                config, "domainexternport");
            setPreferenceAusIni(para, paraAbschnitt, "cors", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "cors");

            // The key names aktiv, uhrzeit and domain recur in several sections. Only
            // paraAbschnitt tells them apart, so each group must set it before its calls.
            paraAbschnitt = "AutoUpdate";
            setPreferenceAusIni(para, paraAbschnitt, "aktiv", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "autoupdate_aktiv");
            setPreferenceAusIni(para, paraAbschnitt, "uhrzeit", ModulDatentypen.dbFeldTyp.typUhrzeit,
                config, "autoupdate_uhrzeit");

            paraAbschnitt = "LetsEncrypt";
            setPreferenceAusIni(para, paraAbschnitt, "aktiv", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "le_aktiv");
            setPreferenceAusIni(para, paraAbschnitt, "emailAdresse", ModulDatentypen.dbFeldTyp.typText,
                config, "le_email");
            setPreferenceAusIni(para, paraAbschnitt, "uhrzeit", ModulDatentypen.dbFeldTyp.typUhrzeit,
                config, "le_uhrzeit");
            setPreferenceAusIni(para, paraAbschnitt, "testumgebung", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "le_test");
            setPreferenceAusIni(para, paraAbschnitt, "tosAkzeptiert", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "le_tos");
            setPreferenceAusIni(para, paraAbschnitt, "domain", ModulDatentypen.dbFeldTyp.typText,
                config, "le_domain");

            paraAbschnitt = "DynDNS";
            setPreferenceAusIni(para, paraAbschnitt, "aktiv", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "dyndns_aktiv");
            setPreferenceAusIni(para, paraAbschnitt, "benutzer", ModulDatentypen.dbFeldTyp.typText,
                config, "dyndns_user");
            setPreferenceAusIni(para, paraAbschnitt, "kennwort", ModulDatentypen.dbFeldTyp.typText,
                config, "dyndns_password");
            setPreferenceAusIni(para, paraAbschnitt, "domain", ModulDatentypen.dbFeldTyp.typText,
                config, "dyndns_domain");

            paraAbschnitt = "SMTP";
            setPreferenceAusIni(para, paraAbschnitt, "EMailAbsender", ModulDatentypen.dbFeldTyp.typText,
                config, "email_absender");
            setPreferenceAusIni(para, paraAbschnitt, "SMTPHost", ModulDatentypen.dbFeldTyp.typText,
                config, "email_smtpserver");
            setPreferenceAusIni(para, paraAbschnitt, "SMTPBenutzer", ModulDatentypen.dbFeldTyp.typText,
                config, "email_smtpuser");
            setPreferenceAusIni(para, paraAbschnitt, "SMTPKennwort", ModulDatentypen.dbFeldTyp.typText,
                config, "email_smtppassword");
            setPreferenceAusIni(para, paraAbschnitt, "SMTPPort", ModulDatentypen.dbFeldTyp.typGanzeZahl,
                config, "email_smtpport");
            setPreferenceAusIni(para, paraAbschnitt, "SMTPSSL", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "email_smtpssl");
            setPreferenceAusIni(para, paraAbschnitt, "systemMeldungEmailAdresse", ModulDatentypen.dbFeldTyp.typText,
                config, "email_systemempfaenger");
            setPreferenceAusIni(para, paraAbschnitt, "systemMeldungAbsender", ModulDatentypen.dbFeldTyp.typText,
                config, "email_systemabsender");

            // autoCorrect later checks the imported db_standarddb value against the databases
            // imported by datenbankSettingsKonvertieren.
            paraAbschnitt = "SQLAnmeldungAllgemein";
            setPreferenceAusIni(para, paraAbschnitt, "standardDb", ModulDatentypen.dbFeldTyp.typText,
                config, "db_standarddb");
            setPreferenceAusIni(para, paraAbschnitt, "keinDorbenexAutoSync", ModulDatentypen.dbFeldTyp.typJaNein,
                config, "db_agentaautosyncdisabled");
        }
        
        /// <summary>
        /// Reads the numbered sections SQLAnmeldung1, SQLAnmeldung2 and so on, stopping at the
        /// first one that yields a ClassDbAnmeldung with a null or empty ID.
        /// </summary>
        private static void datenbankSettingsKonvertieren(ClassParameter para, ClassSQLiteDatenbank config)
        {
            string paraAbschnitt;
            ClassPreferencesDb prefsDb;
            ClassDbAnmeldung db;
            int i;

            paraAbschnitt = "SQLAnmeldung";
            i = 1;
            prefsDb = new ClassPreferencesDb(config);
            while (true)
            {
                // i++ is postfix, so the first section read is SQLAnmeldung1. For example, with
                // sections 1 and 2 present and section 3 giving no ID, two databases are saved and
                // the loop ends at 3. A section 4 would never be read.
                db = new ClassDbAnmeldung(para, paraAbschnitt + i++);
                if (string.IsNullOrEmpty(db.ID))
                    break;
                prefsDb.saveDb(db);
            }
        }

        /// <summary>
        /// Liest aus der INI-Datei eine Einstellung
        /// </summary>
        /// <param name="para">INI-Datei</param>
        /// <param name="paraAbschnitt">Abschnitt der INI-Datei aus dem der Wert gelesen werden soll</param>
        /// <param name="paraKey">Schlüssel der aus der INI-Datei gelesen werden soll</param>
        /// <param name="config">Configdatenbank in die der Wert geschrieben werden soll</param>
        /// <param name="configKey">Name des Felds in dem der Wert gespeichert werden soll</param>
        /// <param name="defaultValue">Standardwert, falls kein Wert gelesen werden kann</param>
        /// <param name="datentyp">Typ des zu speichernden Felds</param>
        private static void setPreferenceAusIni(ClassParameter para, string paraAbschnitt, string paraKey,
            ModulDatentypen.dbFeldTyp datentyp, ClassPreferences config, string configKey, object defaultValue = null)
        {
            object value;

            // A missing key is skipped entirely rather than written as a default. A partial INI
            // file therefore only writes the preferences it actually contains.
            if (para.existPara(paraAbschnitt, paraKey))
            {
                // getPara returns the value converted to datentyp. No caller here passes
                // defaultValue, so it stays null, and a null result writes nothing.
                value = para.getPara(paraAbschnitt, paraKey, datentyp, defaultValue, true);
                if (value != null)
                    config.setPreference("", "", configKey, 
                        ClassPreferences.typPreference.system, value, datentyp);
            }
        }

        /// <summary>
        /// Speichert die Version der Konfigurationsdatei
        /// </summary>
        private static void setVersion(DateTime? version, ClassSQLiteDatenbank configDb)
        {
            // objToSqlConst turns the DateTime? into an SQL literal. The row is addressed by id
            // '1', the row that checkStruktur inserts into an empty info table.
            configDb.update("info", "version=" + configDb.objToSqlConst(version), "id='1'");
        }

        /// <summary>
        /// Liest die Version der Konfigurationsdatei
        /// </summary>
        private static DateTime? getVersion(ClassSQLiteDatenbank configDb)
        {
            object o;

            // A null result from dLookupSel becomes a null version, which makes aktualisieren skip
            // every block.
            o = configDb.dLookupSel("info", "version");
            // Any non-null value is unboxed as DateTime. A value of another type throws
            // InvalidCastException, which reaches aktualisiereConfig uncaught.
            if (o == null)
                return null;
            else
                return (DateTime) o;
        }
    }
}
