using System;
using System.IO;
using System.Collections.Generic;

namespace garmeTo
{
    /// <summary>
    /// Modul nur für Funktionen für einen Datenordner auf Serverseite (API)
    /// </summary>
    public static class ModulDatenordner
    {
        /// <summary>
        /// Kennwort der SQLite-Datenbanken eines Datenordners
        /// </summary>
        private const string sqlitePasswort = "SQLITE_PASSWORD_PLACEHOLDER";

        /// <summary>
        /// gibt den DbConnectionStringObject für die Init-Datenbank zurück.
        /// Hinweis: Der Datenordner sollte schon einmal geöffnet worden sein, bevor die InitDb herangezogen wird
        /// </summary>
        public static ClassDbAnmeldung getInitDatenbank(string garmeToProgrammOrdner)
        {
            return new ClassDbAnmeldung()
            {
                datapath = garmeToProgrammOrdner,
                database = ModulDatenordner.InitDatenbank,
                typ = ClassDbAnmeldung.typAnmeldung.sqlite,
                password = sqlitePasswort   // das Kennwort der Initdb kann nicht geändert werden, deswegen den Konstantenwert hier setzen
            };
        }

        /// <summary>
        /// Dateiname der Init-Datenbank des brimeVex Servers
        /// </summary>
        public const string InitDatenbank = "aBDatabaseInit.db";

        /// <summary>
        /// Name des Abschnittes für die brimeVex verteilten Lizenzdaten in der aBLicence.liz - Datei
        /// </summary>
        public const string lizenzDatenAbschnitt = "Lizenzdaten";

        /// <summary>
        /// Name des Abschnittes für die gekauften brimeVex touch Profile von Arbeitsplätzen
        /// </summary>
        public const string lizenzAPsAbschnitt = "Modul:APsTouch";

        /// <summary>
        /// Systemveraltene typen eines touch/Kundenportal-Nutzers. Darf nicht geändert werden, wg. Datenkompatibilität in der APITouchib / Kundenportal Benutzerrechte - DB !
        /// </summary>
        public enum typTouch
        {
            /// <summary>
            /// es besteht keine Berechtigung für touch/Kundenportal (Bezeichnung "keine Lizenz")
            /// </summary>
            keineLizenz = 0,

            /// <summary>
            /// modul: brimeVex touch nur Lesezugriff (es kann nichts geändert / angelegt werden)
            /// </summary>
            touchNurLesen = 14,

            /// <summary>
            /// modul: brimeVex touch Vollversion (es können Termine und Aufagaben angelegt / geändert werden
            /// </summary>
            touchVollversion = 10,

            /// <summary>
            /// modul: Kundenportal (light) - es können Aufgaben für Versicherungsprodukte / Wiedervorlagetermine angelegt werden
            /// </summary>
            kundenportalLight = 11,

            /// <summary>
            /// modul: Kundenportal (standard) - zusätzlich: es können Schäden auf Versicherungsprodukte angelegt werden
            /// </summary>
            kundenportalStandard = 12,

            /// <summary>
            ///  modul: Kundenportal (premium) - zusätzlich: es können Dokumente / Bilder hochgeladen werden
            /// </summary>
            kundenportalPremium = 13,

            /// <summary>
            /// Kundenportal-Lizenzen (ClassService): Admin = light (nur Lesen), nicht = standard, lösch = premium
            /// </summary>
            kuponurloginbestellenAdmin = kundenportalLight,
            kuponurloginbestellennicht = kundenportalStandard,
            kuponurloginbestellenlösch = kundenportalPremium,
        }

        /// <summary>
        /// Status eines Benutzers
        /// </summary>
        public enum typUserStatus
        {
            gesperrt = 0,
            offen = 2,
            freigeschaltet = 3,
        }

        /// <summary>
        /// gibt die Bezeichnung des touch/Kundenportal-Typs (Lizenzart) zurück
        /// </summary>
        public static string getTouchTypBezeichnung(ModulDatenordner.typTouch touchtyp)
        {
            switch (touchtyp)
            {
                case typTouch.touchVollversion:
                    return "Vollversion";
                case typTouch.kundenportalLight:
                    return "Kundenportal light";
                case typTouch.kundenportalStandard:
                    return "Kundenportal Standard";
                case typTouch.kundenportalPremium:
                    return "Kundenportal Premium";
                default:
                    return "Touch Nur-Lesen";
            }
        }


        /// <summary>
        /// Systemsinterner Dateiname der von brimeVex unterstützten Lizenzdatei
        /// </summary>
        public const string StandardLicenceFilename = "aBLicence.liz";

        /// <summary>
        /// gibt den Text einer Systemvorlage zurück
        /// </summary>
        public static string getVorlage(garmeTo.ClassDatenordner datenordner, string id)
        {
            ClassDbRecord record = datenordner.actDb.loadRecord("APIVorlagen", id, "text", "system_id");

            if (record == null)
                throw new InvalidOperationException("Vorlage '" + id + "' nicht gefunden!");

            return ModulDatentypen.nzStr(record.getValue("text"));
        }

        /// <summary>
        /// ersetzt einen Platzhalter in einer brimeVex Spezialsystemvorlage durch einen gegebenen text.<para/>
        /// Der Platzhalter wird in der Vorlage in geschweiften Klammern erwartet.
        /// </summary>
        public static string spezialPlatzhalterErsetzen(string vorlage, string platzhalter, string wert)
        {
            platzhalter = '{' + platzhalter + '}';
            if (vorlage.IndexOf(platzhalter) == -1)
                throw new InvalidOperationException("Ungültige Vorlage. Erwarte Platzhalter " + platzhalter + ".");

            return ModulString.textErsetzen(vorlage, platzhalter, wert);
        }

        /// <summary>
        /// ersetzt Platzhalter in der Textvorlage durch die jeweiligen Werte des übergebenen Records von dem den Inhalt abgefragt wird
        /// Bsp: <code>vollstaendigeAdresse = vorlagePlatzhalterErsetzen(vorlageAdresse, datenordner, recordAdresse, null);</code>
        /// </summary>
        /// <param name="recordAdresse">der Datensatz von dem die Platzhalter ersetzt werden (zB Adresse)</param>
        /// <param name="vorlage">der Text mit Platzhaltern der mittels {name_des_Feldes} im Datensatz ausgewertet und ersetzt wird</param>
        /// <param name="recordAgentur">der Datensatz der Agentur in dem der Kunde angelegt ist (Platzhalter {Agentur.feldname}). Dieses kann auch null sein,
        /// Dann wird die Agentur der Adresse bzw. die Standard-Agentur als Platzhalterquelle verwendet</param>
        public static string vorlagePlatzhalterErsetzen(string vorlage, garmeTo.ClassDatenordner datenordner, garmeTo.ClassDbRecord recordAdresse, garmeTo.ClassDbRecord recordAgentur)
        {
            if (recordAgentur == null)
            {
                recordAgentur = getAdresseAgentur(datenordner, recordAdresse);
                //  ansonsten die Standard-Agentur verwenden
                if (recordAgentur == null)
                    recordAgentur = getDefaultAgentur(datenordner);
            }

            return platzhalterErsetzen(vorlage, recordAdresse, true, recordAgentur, "Agentur");
        }

        /// <summary>
        /// sucht alle {feld_name} - Strings in einem übergebenen Text und ersetzt diese durch den Inhalt aus einem übergebenen Record.
        /// Bsp: <code>vollstaendigeAdresse = platzhalterErsetzen(vorlageAdresse, recordAdresse, true, recordBank, "bank");</code>
        /// 
        /// Beispiel für eine Vorlage: "{titel+}{vorname+}{nachname}" - mit '+' am Ende des Feldnamens wird bei nicht leerem Wert ein Leerzeichen angehängt
        /// </summary>
        /// <param name="record">der Datensatz von dem die Platzhalter ersetzt werden (zB Adresse)</param>
        /// <param name="vorsatzZusatz">alle Platzhalter die mit diese Vorsatz + "." beginnen werden aus recordZusatz ersetzt (zB "bank")</param>
        /// <param name="recordZusatz">zusätzlicher / zweiter Record. Wird dieser angegeben können dessen Felder nur mittels vorsatzZusatz + "." + Feldname - Platzhalter (zB {bank.anrede}) abgefragt werden</param>
        /// <param name="fortfahren">wenn true wird der NAme des Platzhalters in <>-Klammern gesetzt, damit1 man merkt, dass etwas nicht geklappt hat</param>
        /// <param name="db">wird eine Db-Instanz übergeben, dann werden die Werte als SQL-Konstanten eingesetzt; bei unbekanntem Feld wird "1=0" geliefert</param>
        public static string platzhalterErsetzen(string text, garmeTo.ClassDbRecord record, bool fortfahren, garmeTo.ClassDbRecord recordZusatz = null, string vorsatzZusatz = "", garmeTo.ClassDatenbank db = null)
        {
            int idxAnfang = 0;
            while (true)
            {
                int idxSchluss, idxSep;
                ClassDbRecord rec = record;
                string zusatz = "";

                idxAnfang = text.IndexOf("{", idxAnfang);
                if (idxAnfang == -1)
                    return text;    // es gibt nichts mehr zu ersetzen

                idxSchluss = text.IndexOf("}", idxAnfang +1);
                if (idxSchluss == -1)
                    return text;    // kein geschlossener Platzhalter mehr vorhanden
                string name = text.Substring(idxAnfang + 1, idxSchluss - idxAnfang - 1);

                // Wenn der Platzhalter aus der Zusatzliste ist werden die Daten aus recordZusatz geholt
                idxSep = name.IndexOf(".");
                if ((idxSep != -1) && (name.Substring(0, idxSep) == vorsatzZusatz))
                {
                    name = name.Substring(idxSep + 1);
                    rec = recordZusatz;
                }

                if (name.Length > 0)
                {
                    string hilfe = name.Substring(name.Length - 1, 1);
                    if (hilfe == "+")
                        zusatz = hilfe;

                    if (!String.IsNullOrEmpty(zusatz))
                        name = name.Substring(0, name.Length - 1);
                }

                string ersatz;
                if ((rec == null) || !rec.existFeld(name))
                {
                    if (db != null)
                        return ModulDatenbank.leereSelektion;   // im SQL-Modus wird eine nie erfüllte Bedingung geliefert

                    if (!fortfahren)
                        throw new InvalidOperationException("Ungültiges Feld '" + name + "'");
                    else
                        ersatz = "<'" + name + "' nicht gefunden>";
                }
                else
                {
                    Object obj = rec.getValue(name);
                    if (db != null)
                    {
                        if (obj == null)
                            ersatz = "null";
                        else
                            ersatz = db.objToSqlConst(obj);
                    }
                    else
                    {
                        if (obj == null)
                            ersatz = String.Empty;
                        else
                            ersatz = ModulDatentypen.dataToString(obj, ModulDatentypen.getObjektTyp(obj.GetType()), true);

                        if ((zusatz == "+") && !String.IsNullOrEmpty(ersatz))   // im SQlmodus macht ein Zusatzzeichen keine Sinn
                            ersatz += " ";
                    }
                }

                text = text.Substring(0, idxAnfang) + ersatz + text.Substring(idxSchluss + 1);

                idxAnfang = idxAnfang + ersatz.Length;
            }
        }

        /// <summary>
        /// sucht zu einem key (einen propertyNamen) eine ClassProperty zurück
        /// </summary>
        /// <param name="properties">Eigenschaften des Datensatzes</param>
        /// <param name="feld">Key, das gesucht wird</param>
        /// <param name="exceptionIfNotFound">wenn true wird eine InvalidOperationException ausgelöst, falls der Key (Name) nicht gefunden wird</param>
        /// <returns>wenn gefunden wird ein ClassProperty-Objekt zurückgeliefert, ansonsten null.</returns>
        public static ClassProperty findPropertyEx(Dictionary<string, ClassProperty> properties, string feld, bool exceptionIfNotFound = true)
        {
            feld = feld.ToLower();
            if (!properties.ContainsKey(feld))
            {
                if (exceptionIfNotFound)
                    throw new InvalidOperationException("Feld '" + feld + "' nicht gefunden");
                else
                    return null;
            }

            return properties[feld];
        }

        /// <summary>
        /// kopiert alle Tabellen vom SQL-Server zu der SQLite-Datenbank.
        /// 
        /// Beim Abgleich werden nur Datensätze mit fehlender ID übertragen, gelöschte Datensätze werden nicht berücksichtigt!
        /// </summary>
        /// <param name="vonSql">Verbindung zum SQL-Server Datenbank</param>
        /// <param name="nach">Datenbank zu der kopiert wird</param>
        /// <param name="flagAbleich">flag nur Abgleich durchführen nicht Altdaten löschen</param>
        /// <param name="fortschritt">Klasse zur Anzeige des Fortschrittes (null wenn nicht zur Anzeige notwendig)</param>
        public static void copyDatabase(garmeTo.ClassMSSQLDatenbank vonSql, ClassDatenbank nach, bool flagAbleich, ClassFortschritt fortschritt)
        {
            foreach (ClassDbRecord rec in vonSql.loadRecords("sys.tables", "", "*", "name", 0))
            {
                string tablename = ModulDatentypen.nzStr(rec.getValue("name"));
                switch (tablename.ToLower())
                {
                    case "info":
                    case "preferences":
                    case "tables":
                        continue;
                }

                if (!flagAbleich)
                    nach.execute("delete from " + tablename);

                copyTable(vonSql, nach, tablename, "", flagAbleich, fortschritt);
            }   // foreach

            nach.close();
            vonSql.close();
        }

        /// <summary>
        /// überträgt den Datenbestand einer Tabelle vom SQL-Server auf die SQLite-Datenbank
        /// </summary>
        /// <param name="vonSql">SQl-Datenbank, Tabelle in der Quell-DB</param>
        /// <param name="nach">SQLite-Datenbank, Tabelle in der Ziel-DB</param>
        /// <param name="tableName">die zu übertragende Tabelle</param>
        /// <param name="selection">wird nicht ausgewertet, es werden immer alle Datensätze übertragen</param>
        /// <param name="flagAbleich">flag nur Abgleich durchführen nicht Altdaten löschen (es werden nur Datensätze übertragen, deren ID in der Ziel-DB fehlt)</param>
        /// <param name="fortschritt">Fortschrittsanzeige - null wenn diese nicht angezeigt wird</param>
        public static void copyTable(garmeTo.ClassMSSQLDatenbank vonSql, ClassDatenbank nach, string tableName, string selection, bool flagAbleich, garmeTo.ClassFortschritt fortschritt)
        {
            if (fortschritt != null)
                fortschritt.updateInfo(tableName);

            var records = vonSql.loadRecords(tableName, "", "*", "", 0);

            int progCounter = 1;
            foreach (ClassDbRecord rec in records)
            {
                if ((fortschritt != null) && ((progCounter % 10) == 0))
                    fortschritt.updateProgbar(records.Count, progCounter);
                progCounter++;

                string id = (string)rec.getValue("system_id");
                ClassDbRecord recVorhanden;
                if (flagAbleich)
                    recVorhanden = nach.loadRecord(tableName, id, "*", "system_id");
                else
                    recVorhanden = null;

                if (recVorhanden == null)
                    nach.update(tableName, "system_id", rec, true);
            }
        }

        /// <summary>
        /// gibt die Kundennummer aus den Lizenzdaten zurück
        /// </summary>
        public static string getKundennummer(ClassParameter lizenz)
        {
            if (lizenz == null)
                return "";

            return ModulDatentypen.nzStr(lizenz.getPara(lizenzDatenAbschnitt, "kundennummer", ModulDatentypen.dbFeldTyp.typText, "", false));
        }

        /// <summary>
        /// gibt die Seriennummer aus den Lizenzdaten zurück
        /// </summary>
        public static string getSeriennummer(ClassParameter lizenz)
        {
            if (lizenz == null)
                return "";

            return ModulDatentypen.nzStr(lizenz.getPara(lizenzDatenAbschnitt, "seriennummer", ModulDatentypen.dbFeldTyp.typText, "", false));
        }

        /// <summary>
        /// gibt den Kundenportal-Benutzer aus den Lizenzdaten zurück
        /// </summary>
        public static string getKundenportalBenutzer(ClassParameter lizenz)
        {
            if (lizenz == null)
                return "";

            return ModulDatentypen.nzStr(lizenz.getPara(lizenzDatenAbschnitt, "KundenportalBenutzer", ModulDatentypen.dbFeldTyp.typText, "", false));
        }

        /// <summary>
        /// liefert die Lizenzart und die Anzahl der lizenzierten Arbeitsplätze
        /// </summary>
        /// <param name="aps">Anzahl der Arbeitsplätze (nur bei Vollversion / Kundenportal)</param>
        /// <param name="typ">Lizenzart; keineLizenz wenn die Lizenz abgelaufen oder ungültig ist</param>
        public static void getLizenzInfos(ClassParameter lizenz, out int aps, out ModulDatenordner.typTouch typ)
        {
            typ = typTouch.keineLizenz;
            aps = 0;
            if (lizenz == null)
                return;

            DateTime? ablauf = (DateTime?)lizenz.getPara(lizenzDatenAbschnitt, "Ablauf", ModulDatentypen.dbFeldTyp.typDatumUhrzeit, null, false);
            if (ablauf.HasValue && ablauf.Value <= DateTime.Today)
                return;

            typ = (typTouch)lizenz.getPara(lizenzDatenAbschnitt, "ProgrammTyp", ModulDatentypen.dbFeldTyp.typGanzeZahl, 0, false);
            switch (typ)
            {
                case typTouch.touchVollversion:
                case typTouch.kundenportalLight:
                case typTouch.kundenportalStandard:
                case typTouch.kundenportalPremium:
                    aps = getAnzahlLizenzen(lizenz, lizenzAPsAbschnitt, true);
                    break;
                case typTouch.touchNurLesen:
                    break;
                default:
                    typ = typTouch.keineLizenz;
                    break;
            }
        }

        /// <summary>
        /// zählt die Anzahl der Lizenzen eines Abschnittes (bei mehrfach: Abschnitt1, Abschnitt2, ...)
        /// </summary>
        private static int getAnzahlLizenzen(ClassParameter lizenz, string abschnitt, bool mehrfach)
        {
            int anzahlGesamt = 0;
            int nummer = 1;
            while (true)
            {
                string abschnittName = abschnitt;
                if (mehrfach)
                    abschnittName += nummer.ToString();

                if (!lizenz.existPara(abschnittName, "Anzahl"))
                    break;

                DateTime? ablauf = (DateTime?)lizenz.getPara(abschnittName, "Ablauf", ModulDatentypen.dbFeldTyp.typDatumUhrzeit, null, false);
                if (!ablauf.HasValue || ablauf.Value > default(DateTime))
                {
                    int anzahl = (int)lizenz.getPara(abschnittName, "Anzahl", ModulDatentypen.dbFeldTyp.typGanzeZahl, 0, false);
                    if (anzahl > 0)
                        anzahlGesamt += anzahl;
                }

                if (!mehrfach)
                    break;
                nummer++;
            }
            return anzahlGesamt;
        }

        /// <summary>
        /// gibt die id_data aus der Info-Tabelle zurück (leer wenn die Tabelle nicht vorhanden ist)
        /// </summary>
        public static string getIdData(ClassDatenbank db)
        {
            if (!db.checkTabelleVorhanden("info"))
                return "";

            return ModulDatentypen.nzStr(db.dLookup("info", "id_data", "1", "", "id"));
        }

        /// <summary>
        /// gibt die ID der Applikation und die IDs aller übergeordneten Applikationen zurück
        /// </summary>
        public static string[] getApplicationList(ClassDatenbank db, string IDApplikation)
        {
            List<string> liste = new List<string>();
            while (!String.IsNullOrEmpty(IDApplikation))
            {
                liste.Add(IDApplikation);
                ClassDbRecord record = db.loadRecord("APIApplications", IDApplikation, "*", "system_id");
                if (record == null)
                    break;

                IDApplikation = ModulDatentypen.nzStr(record.getValue("idparent_application"));
            }
            return liste.ToArray();
        }

        /// <summary>
        /// aktualisiert die Tabellenstruktur aller (ausgewählten) Objekte des Datenordners
        /// </summary>
        /// <param name="resetVersionDatabase">wenn true wird die Datenbankversion der Objekte zurückgesetzt</param>
        /// <param name="objektSel">SQL-WHERE-Konstrukt zur Auswahl der Objekte</param>
        public static void updateObjects(garmeTo.ClassDatenordner datenordner, ClassFortschritt fortschritt, bool resetVersionDatabase, string objektSel = "1=1")
        {
            objektSel = ModulDatenbank.appendBedingung(objektSel, "system_delete_at IS NULL", "AND");
            objektSel = ModulDatenbank.appendBedingung(objektSel, datenordner.getApplikationSelektion(), "AND");

            fortschritt?.updateInfo("Versionen zurücksetzen");
            datenordner.actDb.execute("Update apiobjects SET version_object=" + datenordner.actDb.sqlDateTime(DateTime.Now) + " WHERE version_object IS NULL AND " + objektSel, false, 0);
            if (resetVersionDatabase)
                datenordner.actDb.execute("Update apiobjects SET version_database=null WHERE " + objektSel, false, 0);

            fortschritt?.updateInfo("Objekte laden");
            ClassDbRecordList objekte = datenordner.actDb.loadRecords("apiobjects", objektSel, "*", "name", 0);
            int progCounter = 1;
            foreach (ClassDbRecord rec in objekte)
            {
                string IDObject = ModulDatentypen.nzStr(rec.getValue("system_id"));
                string name = ModulDatentypen.nzStr(rec.getValue("name"));
                fortschritt?.updateInfo("Tabellenstruktur aktualisieren: " + name);
                fortschritt?.updateProgbar(objekte.Count, progCounter);
                progCounter++;
                datenordner.getObject(IDObject, true);
            }
        }

        /// <summary>
        /// legt einen neuen Datenordner aus der Init-Datenbank an
        /// </summary>
        /// <param name="pfad">Ordner des neuen Datenordners (muss leer sein)</param>
        /// <param name="initDbPfad">vollständiger Pfad der Init-Datenbank</param>
        public static void datenordnerAnlegen(string pfad, string initDbPfad, string idApplikation, string idData)
        {
            if (!ModulDatei.existDatei(initDbPfad))
                throw new FileNotFoundException("Die Init-Datenbank '" + initDbPfad + "' konnte nicht gefunden werden.", initDbPfad);

            ModulDatei.createOrdner(pfad, false);
            if (Directory.GetFiles(pfad).Length != 0)
                throw new Exception("Es kann kein neuer Datenordner in '" + pfad + "' erstellt werden, da dieses Verzeichnis nicht leer ist.");

            string initDbZiel = Path.Combine(pfad, InitDatenbank);
            string datenbank = Path.Combine(pfad, "aBDatabase.db");
            ModulDatei.copyFile(initDbPfad, initDbZiel, true);
            ModulDatei.copyFile(initDbZiel, datenbank, true);

            using (ClassSQLiteDatenbank db = new ClassSQLiteDatenbank(ModulDatenbank.StandardTimeout, ModulDatenbank.StandardTimeoutWartung, datenbank, sqlitePasswort))
            {
                db.open(10);
                db.update("info", "id_data=" + ModulDatenbank.sqlStringKonstEx(idData) + ", idapplication=" + ModulDatenbank.sqlStringKonstEx(idApplikation), "id=1");
            }
        }

        /// <summary>
        /// initialisiert einen bestehenden brimeVex Datenordner neu (Systemtabellen, Benutzer und Objekte aus der Init-Datenbank)
        /// </summary>
        public static void datenordnerReinitialisieren(ClassDbAnmeldung anmeldung, ClassDbAnmeldung initDatenbank, ClassFortschritt fortschritt = null)
        {
            string datenordnerPfad = anmeldung.datapathEffektiv("");
            if (!anmeldung.istDorbenexDatenordner)
                throw new Exception("'" + datenordnerPfad + "' ist kein gültiger brimeVex Datenordner ('aBOptions.ini' nicht gefunden)");

            using (ClassDatenbank db = ModulDatenbank.getDatenbank(anmeldung, ModulDatenbank.StandardTimeout))
            {
                using (ClassDatenbank initDb = ModulDatenbank.getDatenbank(initDatenbank, ModulDatenbank.StandardTimeout))
                {
                    db.open(10);
                    initDb.open(10);
                    datenordnerReinitialisieren(db, initDb, datenordnerPfad, fortschritt);
                }
            }
        }

        /// <summary>
        /// initialisiert einen bestehenden brimeVex Datenordner neu (nur Hauptbestände)
        /// </summary>
        public static void datenordnerReinitialisieren(ClassDatenbank db, ClassDatenbank initDb, string datenordnerPfad, ClassFortschritt fortschritt)
        {
            if (!ModulDatentypen.nzBool(db.dLookup("info", "master_database", "1", false, "id")))
                throw new Exception("Der brimeVex Datenordner '" + datenordnerPfad + "' ist kein Hauptbestand. Nur Hauptbestände können mit brimeVex touch / Kundenportal verwendet werden.");

            DateTime? version = ModulImport.getApiVersion(initDb);
            if (!version.HasValue)
                throw new Exception("Die Init-Datenbank ist ungültig (keine Version in der Info-Tabelle vorhanden)");

            ModulDbUpdate.garmeToSystemTabellenAktualisieren(db, initDb, fortschritt, true, false, true);
            ModulUserImport.syncUser(db, fortschritt, true);
            ModulObjectImport.syncObjects(db, fortschritt, true, initDb);
            ModulDbUpdate.garmeToVersionSetzen(db, version.Value);

            ClassDatenordner datenordner = new ClassDatenordner("", db, ClassDbAnmeldung.typAnmeldung.sql, datenordnerPfad, true);
            updateObjects(datenordner, fortschritt, true, String.Format("{0}={1:D}", "system_recordTyp", ModulDatenbank.RecordTyp.system));
            updateObjects(datenordner, fortschritt, false);
            fortschritt?.reset();
        }

        /// <summary>
        /// gibt den Agentur-Datensatz einer Adresse zurück (null wenn keine Agentur hinterlegt ist)
        /// </summary>
        public static ClassDbRecord getAdresseAgentur(garmeTo.ClassDatenordner datenordner, ClassDbRecord adresse)
        {
            if (adresse == null)
                return null;

            string IDAgentur = ModulDatentypen.nzStr(adresse.getValue("IDAgentur"));
            if (String.IsNullOrEmpty(IDAgentur))
                return null;

            return datenordner.actDb.loadRecord("data_adressen", IDAgentur, "*", "system_id");
        }

        /// <summary>
        /// gibt die erste (nicht gelöschte) Agentur zurück
        /// </summary>
        public static ClassDbRecord getDefaultAgentur(garmeTo.ClassDatenordner datenordner)
        {
            string selektion = "system_idobject='366304453' AND system_delete_at is null";
            return datenordner.actDb.loadRecordSel("data_adressen", selektion, "*", "name,vorname");
        }

        /// <summary>
        /// true, wenn das Protokoll des Clients für Geräte unterstützt wird (http nur mit Kommandozeilenoption checkDeviceHTTP=1)
        /// </summary>
        public static bool deviceSupportedProtokoll()
        {
            return ModulService.getClientProtokoll() != "http" || ModulString.getOption(ModulSystem.getCmdLine(), "checkDeviceHTTP") == "1";
        }

        /// <summary>
        /// true, wenn das Gerät verifiziert ist
        /// </summary>
        public static bool deviceIstVerifiziert(ClassDbRecord device)
        {
            return device != null && ModulDatentypen.nzBool(device.getValue("istVerifiziert"));
        }

        /// <summary>
        /// gibt das SQL-WHERE-Konstrukt für die Archiv-Auswahl zurück
        /// </summary>
        public static string getArchivAuswahlSelektion(archivAuswahl arcauswahl, string dateFunction = "getdate()")
        {
            switch (arcauswahl)
            {
                case archivAuswahl.aktiveUndArchiv:
                    return "1=1";
                case archivAuswahl.nurAktive:
                    return "(system_ArchivDatum IS NULL OR system_ArchivDatum>" + dateFunction + ")";
                case archivAuswahl.nurArchiv:
                    return "system_ArchivDatum<=" + dateFunction;
                default:
                    throw new ArgumentException(String.Format("Unbekannter Archivauswahl-Typ: {0} {1:D}", arcauswahl, arcauswahl));
            }
        }

        /// <summary>
        /// gibt das SQL-WHERE-Konstrukt für die Lösch-Auswahl zurück
        /// </summary>
        public static string getLöschAuswahlSelektion(löschAuswahl löschAuswahl)
        {
            switch (löschAuswahl)
            {
                case löschAuswahl.aktiveUndGelöschte:
                    return "1=1";
                case löschAuswahl.nurAktive:
                    return "system_delete_at is null";
                case löschAuswahl.nurGelöschte:
                    return "system_delete_at is not null";
                default:
                    throw new ArgumentException(String.Format("Unbekannter Löschauswahl-Typ: {0} {1:D}", löschAuswahl, löschAuswahl));
            }
        }

        /// <summary>
        /// true, wenn der Datensatz als gelöscht markiert ist
        /// </summary>
        public static bool istGelöscht(ClassDbRecord record)
        {
            return !String.IsNullOrEmpty(ModulDatentypen.nzStr(record.getValue("system_delete_at")));
        }

        /// <summary>
        /// true, wenn das Archivdatum des Datensatzes in der Vergangenheit liegt
        /// </summary>
        public static bool istArchiviert(ClassDbRecord record)
        {
            string archivDatum = ModulDatentypen.nzStr(record.getValue("system_ArchivDatum"));
            if (String.IsNullOrEmpty(archivDatum))
                return false;

            return Convert.ToDateTime(archivDatum) < DateTime.Now;
        }
    }
}
