using System;
using System.Collections.Generic;

namespace garmeTo
{
    /// <summary>
    /// Funktionen zur Bearbeitung von Datenbanktabellen und Ihren Inhalten
    /// </summary>
    public static class ModulData
    {
        #region Member

        public const int defaultMaxHistorie = 10;
        public const string IDObjektUsers = "users";
        public const string IDObjektGroups = "groups";
        public const string IDObjektGroupMembers = "groupMembers";
        public const string IDObjektAktiveKunden = "96357322";
        public const string IDObjektAktiveMitarbeiter = "253453361";
        public const string IDObjektAktiveAgenturen = "366304453";
        public const string IDObjektWeiterePersonen = "1067934670";
        public const string IDObjektStandardadressen = "-6";

        #endregion

        /// <summary>
        /// liefert die Anzahl der angegebenen Datensätze, die selektiert und gelesen werden
        /// dürfen.<para/>
        /// Die Methode führt keine externe Rechteprüfung einem Datensatz-Objekt durch
        /// </summary>
        /// <param name="benutzer">anfragender Benutzer</param>
        /// <param name="IDObject">zu lesendes Objekt</param>
        /// <param name="sel">Datensatz-Selektion der physikalischen Datenbank (muss für die Datenbank SQL-optimiert sein)</param>
        /// <param name="arcAuswahl">Schalter, ob archivierte Datensätze gesucht werden dürfen</param>
        /// <returns>Anzahl der selektierten Datensätze</returns>
        public static int countRecordsEx(ClassUser benutzer, string IDObject,
            string sel, archivAuswahl arcAuswahl = archivAuswahl.nurAktive)
        {
            ClassObject objekt = benutzer.actDatenordner.getObject(IDObject, true);
            if (string.IsNullOrEmpty(objekt.actDbSource))
                throw new InvalidOperationException("Erwarte Tabellen-Angabe");
            ClassObjectRightGesamt objRight = ModulObjectRight.getObjectRight(benutzer, objekt,
                ClassRight.typRechteTyp.read);
            if (!objRight.istErlaubt())
                return 0;

            sel = ModulDatenbank.appendBedingung(objRight.getSelektion(arcAuswahl), sel, "AND");
            return ModulDatenbank.countRecords(benutzer.actDatenordner.actDb,
                objekt.actDbSource, "system_id", sel);
        }

        /// <summary>
        /// liefert die Summe des angegeben Feldes. Die Datensätze dürfen angesprochen und somit
        /// gelesen werden.<para/>
        /// Die Methode führt keine externe Rechteprüfung einem Datensatz-Objekt durch
        /// </summary>
        /// <param name="benutzer">anfragender Benutzer</param>
        /// <param name="IDObject">zu lesendes Objekt</param>
        /// <param name="sel">Datensatz-Selektion der physikalischen Datenbank (muss für die Datenbank SQL-optimiert sein)</param>
        /// <param name="field">Spaltenfeld, dessen Summe berechnet werden soll</param>
        /// <param name="arcAuswahl">Schalter, ob archivierte Datensätze gesucht werden dürfen</param>
        /// <returns>Summe des angegebenen Feldes</returns>
        public static double sumRecordsEx(ClassUser benutzer, string IDObject,
            string sel, string field, archivAuswahl arcAuswahl = archivAuswahl.nurAktive)
        {
            ClassObject objekt = benutzer.actDatenordner.getObject(IDObject, true);
            if (string.IsNullOrEmpty(objekt.actDbSource))
                throw new InvalidOperationException("Erwarte Tabellen-Angabe");

            ClassObjectRightGesamt objRight = ModulObjectRight.getObjectRight(benutzer, objekt,
                ClassRight.typRechteTyp.read);
            if (!objRight.istErlaubt())
                return 0;

            sel = ModulDatenbank.appendBedingung(objRight.getSelektion(arcAuswahl), sel, "AND");

            ClassProperty prop = objekt.findProperty(field, true); // Exception falls das Feld nicht existiert
            if (ModulPropertyRight.getPropertyRight(benutzer, objekt, prop,
                ClassRight.typRechteTyp.read) != ClassRight.typRecht.erlaubt)
                throw new InvalidOperationException("Sie besitzen nicht die notwendigen " +
                    "Rechte, um eine Summe über '" + prop.actName + "' zu bilden!");

            return ModulDatenbank.sumRecords(benutzer.actDatenordner.actDb,
                objekt.actDbSource, field, sel);
        }

        /// <summary>
        /// funktioniert ähnlich wie die normale Methode loadRecords der Datenbak, jedoch
        /// prüft diese Methode ob das interne Rechte-Konzept den Zugriff für den aktuellen
        /// Benutzer zulässt.<para/>
        /// Feld-Bezeichnungen können wahlweise als System-Feld-Name oder in der im Datenkatalog
        /// definierten Form angegeben werden. In letzterem Falle übernimmt diese Methode die passende
        /// Konvertierung zum System-Feld.
        /// </summary>
        /// <param name="benutzer">anfragender Benutzer</param>
        /// <param name="IDObject">System-ID des anzusprechenden Definitions-Datensatzes</param>
        /// <param name="felder">Liste der auszulesenden Felder - System-Felder oder im Datenkatlog
        /// definierte Felder ist möglich. Angabe '*' kann für alle System-Felder verwendet werden</param>
        /// <param name="sel">Selektions-String für den SQL-WHERE-Befehl</param>
        /// <param name="sort">Sortierfolge</param>
        /// <param name="maxRecords">maximale Anzahl der einzulesenden Datensätze</param>
        /// <param name="klartext">wenn true, dann werden die entsprechenden Sachbearbeiter-Felder
        /// im Klartext statt der Datenbank-ID's transferiert</param>
        /// <param name="inclAdressfeld">true, wenn im Ergebnis auch immer der Adress-Datensatz
        /// enthalten sein soll</param>
        /// <param name="schreibschutz">wenn true, dann werden keine Schreib- und Löschrechte geliefert</param>
        /// <param name="arcAuswahl">Schalter, ob archivierte Datensätze gesucht werden dürfen</param>
        /// <returns></returns>
        public static ClassDbRecordList loadRecordsEx(ClassUser benutzer, string IDObject,
            string felder, string sel, string sort, int maxRecords, bool klartext,
            bool inclAdressfeld, bool schreibschutz,
            archivAuswahl arcAuswahl = archivAuswahl.nurAktive)
        {
            ClassObject objekt = benutzer.actDatenordner.getObject(IDObject, true);
            if (string.IsNullOrEmpty(objekt.actDbSource))
                throw new InvalidOperationException("Erwarte Tabellen-Angabe");

            ClassObjectRightGesamt objRight = ModulObjectRight.getObjectRight(benutzer, objekt,
                ClassRight.typRechteTyp.read);
            if (!objRight.istErlaubt())
                return new ClassDbRecordList();

            // Auswahlfelder: den Feld-String in eine einzelne Liste auftrennen
            List<string> auswahlFelder;
            if (felder == "*")
                auswahlFelder = null;
            else
            {
                auswahlFelder = new List<string>();
                while (!string.IsNullOrEmpty(felder))
                {
                    int intP = felder.IndexOf(",");
                    string einFeld;
                    if (intP == -1)
                    {
                        einFeld = felder;
                        felder = "";
                    }
                    else
                    {
                        einFeld = felder.Substring(0, intP);
                        felder = felder.Substring(intP + 1);
                    }
                    einFeld = einFeld.Trim().ToLower();
                    auswahlFelder.Add(einFeld);
                }
            }

            // alle Datenbank-Felder lesen, um diese später den Objekt-Eigenschaften zuzuordnen
            felder = objekt.getRootSource().getAllFields();

            // Selektion um Rechte ergänzen
            sel = ModulDatenbank.appendBedingung(objRight.getSelektion(arcAuswahl), sel, "AND");

            // Sortierfelder auf Existenz überprüfen
            if (!string.IsNullOrEmpty(sort))
            {
                string[] sortFelder = sort.Split(new char[] { ',' });
                foreach (string werk in sortFelder)
                {
                    string einFeld = werk.Trim();
                    if (einFeld.EndsWith(" DESC", StringComparison.InvariantCultureIgnoreCase))
                        einFeld = einFeld.Substring(0, einFeld.Length - 5).Trim();
                    else if (einFeld.EndsWith(" ASC", StringComparison.InvariantCultureIgnoreCase))
                        einFeld = einFeld.Substring(0, einFeld.Length - 4).Trim();
                    // ggf. Exception
                    objekt.findProperty(einFeld, true);
                }
            }

            ClassDbRecordList ergebnis = benutzer.actDatenordner.actDb.loadRecords(objekt.actDbSource,
                sel, felder, sort, maxRecords);
            Dictionary<string, string> linkInfos = new Dictionary<string, string>();
            // zusätzliche Spalten senden
            ClassDbRecordList erg2 = new ClassDbRecordList();
            foreach (ClassDbRecord record in ergebnis)
            {
                IDObject = ModulDatentypen.nzStr(record.getValue("system_idobject"));
                ClassObject objektTmp = benutzer.actDatenordner.getObject(IDObject, true);
                ClassDbRecord record1 = konvertRecord(benutzer, objektTmp, record, klartext, inclAdressfeld,
                    auswahlFelder, linkInfos, false, schreibschutz);
                erg2.Add(record1);
            }
            return erg2;
        }

        public static ClassDbRecord konvertRecord(ClassUser benutzer,
            ClassObject objekt, ClassDbRecord record, bool klartext, bool inclAdressfeld,
            List<string> auswahlFelder, Dictionary<string, string> linkInfos, bool inclBesitzer,
            bool schreibschutz)
        {
            string IDInstanz = ModulDatentypen.nzStr(record.getValue("system_id"));
            string IDArchiv = ModulDatentypen.nzStr(record.getValue("system_ArchivDatum"));
            ClassDbRecord erg = new ClassDbRecord();
            // nur die passenden Felder durchgehen
            foreach (KeyValuePair<string, ClassProperty> paar in objekt.getProperties(benutzer))
            {
                ClassProperty prop = paar.Value;
                string feld = prop.actDbSource;
                if (auswahlFelder == null || auswahlFelder.Contains(feld))
                {
                    // nur die gewünschten Felder, die Passswort-Felder bleiben außen vor
                    if (prop.actFormat != "password")
                    {
                        object wert = record.getValue(feld);
                        wert = konvertToUserFeld(IDInstanz, wert, prop, null);
                        erg.setValue(feld, wert);
                        // aus sprechenden Werte einfügen
                        if (klartext)
                            if (!string.IsNullOrEmpty(prop.actIdSubObject) ||
                                !string.IsNullOrEmpty(prop.actObjektFeld))
                                if (!string.IsNullOrEmpty(ModulDatentypen.nzStr(wert)))
                                {
                                    string kurz = getKurzinfoCache(benutzer, prop, record, linkInfos);
                                    erg.setValue(feld + "_text", kurz);
                                }
                    }
                }
            }
            erg.setValue("system_id", IDInstanz);
            erg.setValue("system_ArchivDatum", IDArchiv);
            erg.setValue("system_idobject", objekt.actID);
            // falls notwendig zusätzlich das Adress-Feld einfügen
            if (inclAdressfeld)
                if (!string.IsNullOrEmpty(objekt.actAddressField))
                    erg.setValue(objekt.actAddressField, ModulDatentypen.nzStr(record.getValue(objekt.actAddressField)));
            bool record_delete = (!schreibschutz)
                && ModulRight.checkDatensatzRecht(benutzer, record, ClassRight.typRechteTyp.delete, inclBesitzer);
            erg.setValue("record_delete", record_delete);
            bool record_write = (!schreibschutz)
                && ModulRight.checkDatensatzRecht(benutzer, record, ClassRight.typRechteTyp.write, inclBesitzer);
            erg.setValue("record_write", record_write);
            return erg;
        }

        private static string getKurzinfoCache(ClassUser benutzer,
           ClassProperty eigenschaft, ClassDbRecord record, Dictionary<string, string> linkInfos)
        {
            string kurz;

            string IDDatensatz = ModulDatentypen.nzStr(record.getValue(eigenschaft.actDbSource));
            kurz = "<" + IDDatensatz + ">";
            string IDObject;
            if (!string.IsNullOrEmpty(eigenschaft.actIdSubObject))
                IDObject = eigenschaft.actIdSubObject;
            else
            {
                IDObject = ModulDatentypen.nzStr(record.getValue(eigenschaft.actObjektFeld));
                if (string.IsNullOrEmpty(IDObject))
                    return kurz;
            }

            ClassObject objekt = benutzer.actDatenordner.getObject(IDObject, true);
            if (objekt == null)
                return kurz;
            string tabelle = objekt.actDbSource + "/" + IDDatensatz;
            if (linkInfos.ContainsKey(tabelle))
                return linkInfos[tabelle];
            ClassDbRecord subRecord = benutzer.actDatenordner.actDb.loadRecord(objekt.actDbSource,
                IDDatensatz, "*", "system_id");
            if (subRecord != null)
            {
                // bei Objekt-Gruppen die exakte Objekt-Definition des Detail-Datensatzes lesen
                if (objekt.actIsObjectGroup)
                {
                    IDObject = ModulDatentypen.nzStr(subRecord.getValue("system_idobject"));
                    objekt = benutzer.actDatenordner.getObject(IDObject, true);
                }
                if (objekt != null)
                    kurz = getKurzinfo(objekt.getProperties(benutzer), subRecord);
            }
            linkInfos.Add(tabelle, kurz);
            return kurz;
        }

        /// <summary>
        /// wandelt den angegebenen Wert vom Datenbank-Feld auf das benutzer-bezogene Feld gemäß
        /// der Dokumentation um
        /// </summary>
        /// <param name="IDInstanz">ID des Datensatzes</param>
        /// <param name="wert">Wert</param>
        /// <param name="eigenschaft">Datenfeld-Definition</param>
        /// <param name="kodierung">für verschlüsselte Felder</param>
        /// <returns>ggf. umkodierter Wert</returns>
        private static object konvertToUserFeld(string IDInstanz, object wert,
            ClassProperty eigenschaft, ClassKodierung kodierung)
        {
            if (eigenschaft.actDatatypeDb != eigenschaft.actDatatypeUser)
                wert = ModulDatentypen.konvertData(wert, eigenschaft.actDatatypeDb,
                    eigenschaft.actDatatypeUser);
            if (eigenschaft.actIsRTF)
            {
                // RTF-Inhalt nach HTML konvertieren
                string rtf = (string)wert;
                string html = ModulConvert.RtfToHtml(rtf);
                // die Konvertierung erzeugt Fonts, die im Explorer nicht richtig dargestellt werden; korrigieren:
                html = ModulString.textErsetzen(html, @";font-family:Segoe UI;", @";font-family:Segoe UI,Tahoma,Geneva,Verdana,sans-serif;");
                wert = html;
            }
            if (eigenschaft.istVerschlüsselt())
                if (kodierung == null)
                    wert = "********";
                else
                {
                    // den Feld-Wert aus der Datenbank dekryptieren
                    string verschlüsselt = ModulDatentypen.nzStr(wert);
                    string passwort = getPassword(IDInstanz, eigenschaft);
                    wert = kodierung.decrypt(verschlüsselt, passwort);
                }
            return wert;
        }

        public static string getKurzinfo(Dictionary<string, ClassProperty> properties, ClassDbRecord record)
        {
            string erg = "";
            ClassProperty eigenschaft;
            object wert;
            string IDInstanz = ModulDatentypen.nzStr(record.getValue("system_id"));

            foreach (KeyValuePair<string, ClassProperty> paar in properties)
            {
                eigenschaft = paar.Value;
                if (eigenschaft.actShowInInfo)
                {
                    wert = record.getValue(eigenschaft.actDbSource);
                    wert = konvertToUserFeld(IDInstanz, wert, eigenschaft, null);
                    if (!ModulDatentypen.isNull(wert, eigenschaft.actDatatypeUser))
                    {
                        if (!string.IsNullOrEmpty(erg))     // Komma abtrennen, falls nicht erstes Trennzeichen
                            erg = erg + ", ";
                        erg = erg + ModulDatentypen.dataToString(wert, eigenschaft.actDatatypeUser, true);
                    }
                }
            }
            if (string.IsNullOrEmpty(erg))
                erg = ModulDatentypen.nzStr(record.getValue("system_id"));
            return erg;
        }

        /// <summary>
        /// unterstützt einfaches Speichern eines Datensatzes über mehrere Methoden-Parameter
        /// diese werden erst ausgewertet und dann im Ganzen an saveRecord weiter gereicht. Wenn
        /// eine Instanz-ID angegeben wird, dann handelt es sich um eine Änderung des Datensatzes,
        /// ansonsten wird der Datensatz neu eingefügt.<para/>
        /// Anmerkungen:<para/>
        /// - die Archiv-Datum ist implizit 0, d.h. der Datensatz wird nicht auf Archiv gesetzt
        /// </summary>
        /// <param name="benutzer">anfragender Benutzer</param>
        /// <param name="IDObject">Objekt-Typ des Datensatzes</param>
        /// <param name="IDInstanz">Instanz-ID für Änderungen, leere Zeichenkette beim Einfügen</param>
        /// <param name="record">Feldinformation: Feld-Name und Wert, wobei der Feldname
        /// über die interne Feldbezeichnungen oder die Datenkatalog-Bezeichnung übergeben werden kann</param>
        /// <returns>die Instanz-ID des Datensatzes - bei Neueinfügung die neu generierte Datensatz-ID</returns>
        public static string saveRecordEx(ClassUser benutzer, string IDObject,
            string IDInstanz, ClassDbRecord record)
        {
            ClassObject objekt = benutzer.actDatenordner.getObject(IDObject, true);
            if (objekt.actIsObjectGroup)
                throw new InvalidOperationException("Unerwartete Objekt-Gruppe");
            bool flagNeu = string.IsNullOrEmpty(IDInstanz);
            if (flagNeu)
            {
                // die Datensatz-Instanz überprüfen
                IDInstanz = ModulDatentypen.nzStr(record.getValue("system_id"));
                if (string.IsNullOrEmpty(IDInstanz))
                    IDInstanz = ModulSystem.newGUID();
            }

            Dictionary<string, ClassProperty> feldInfoObj = objekt.getProperties(benutzer);
            ClassKodierung schlüssel = new ClassKodierung();
            // die Feldnamen von den evtl. im Datenkatalog übergebenen Feldbezeichnungen auf die
            // internen Feldbezeichnungen umrechnen - ggf. verschlüsseln
            ClassDbRecord updateRecord = new ClassDbRecord();
            updateRecord.setValue("system_id", IDInstanz);
            foreach (KeyValuePair<string, object> paar in record._Dictionary)
            {
                ClassProperty prop = ModulDatenordner.findPropertyEx(feldInfoObj, paar.Key, true);
                // Schreibrecht prüfen
                if (ModulPropertyRight.getPropertyRight(benutzer, objekt, prop,
                    ClassRight.typRechteTyp.write) != ClassRight.typRecht.erlaubt)
                    throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, " +
                        "um '" + prop.actName + "' zu ändern!");
                object feldWert = paar.Value;
                // ggf. eine Konvertierung des Datentyps durchzuführen
                if (prop.actDatatypeDb != prop.actDatatypeUser)
                    feldWert = ModulDatentypen.konvertData(feldWert,
                        prop.actDatatypeUser, prop.actDatatypeDb);
                else if (prop.actFormat == "html")
                    feldWert = ModulConvert.spezielleZeichenHTMLKodieren((string)feldWert);
                if (prop.actIsRTF)
                {
                    string html = (string)feldWert;
                    string rtf = ModulConvert.htmlToRtf(html);
                    feldWert = rtf;
                }
                // das Password - ggf. verschlüsseln
                if (prop.istVerschlüsselt())
                {
                    string passwort = getPassword(IDInstanz, prop);
                    feldWert = schlüssel.crypt(ModulDatentypen.nzStr(feldWert), passwort);
                }
                updateRecord.setValue(paar.Key, feldWert);
            }
            // den tatsächlichen Speichervorgang anstoßen
            saveRecord(benutzer, objekt, updateRecord, flagNeu);
            return IDInstanz;
        }

        /// <summary>
        /// speichert den angegeben Datensatz in der Datenbank ab.
        /// Der Datensatz wird vorher gelesen, falls es sich um eine Aktualisierung handelt
        /// </summary>
        /// <param name="benutzer"></param>
        /// <param name="def"></param>
        /// <param name="updateRecord"></param>
        /// <param name="neu">wenn true, dann wird ein Datensatz neu eingefügt, ansonsten handelt es sich
        /// um eine Aktualisierung eines vorhandenen Datensatzes</param>
        /// <param name="protokollInfo">gespeichert für Protokoll-Information, falls leer: 'WebApp'</param>
        public static void saveRecord(ClassUser benutzer, ClassObject def, ClassDbRecord updateRecord,
            bool neu, string protokollInfo = "")
        {
            ClassDbRecord vorhanden = null;
            string IDInstanz;
            DateTime now = DateTime.Now;
            if (string.IsNullOrEmpty(protokollInfo))
                protokollInfo = "WebApp";
            if (!neu)
            {
                // den vorhandenen Datensatz vollständig lesen
                IDInstanz = ModulDatentypen.nzStr(updateRecord.getValue("system_id"));
                if (string.IsNullOrEmpty(IDInstanz))
                    throw new InvalidOperationException("Erwarte ID");
                vorhanden = benutzer.actDatenordner.actDb.loadRecord(def.actDbSource,
                    IDInstanz, "*", "system_id");
            }
            doSaveRecord(now, benutzer, def, updateRecord, neu, protokollInfo, vorhanden);
        }

        /// <summary>
        /// führt einen Update des angegebenen Datensatzes in der Datenbank durch.
        /// Geprüft werden das Objekt-Recht beim Einfügen sowie Schreib- und Löschrecht am
        /// vorhandenen Datensatz bei Änderungen.
        /// </summary>
        /// <param name="updateDate">für alle Vorgänge in dem Update 'last_change_at' und das Protokoll</param>
        /// <param name="benutzer">jeweils Benutzer, Datensatz-Objekt, Update-Datensatz und flag für neue Datensätze</param>
        /// <param name="def"></param>
        /// <param name="updateRecord"></param>
        /// <param name="neu"></param>
        /// <param name="protokollInfo">gespeichert für Protokoll-Information</param>
        /// <param name="oldFullRecord">bei Änderungen: alle Felder des Datensatz, der zu Aktualisieren ist</param>
        public static void doSaveRecord(DateTime updateDate,
            ClassUser benutzer, ClassObject def, ClassDbRecord updateRecord, bool neu, string protokollInfo,
            ClassDbRecord oldFullRecord)
        {
            int maxHistorie;
            string IDInstanz;
            bool inclAdressfeld, inclPortalGesperrt;
            bool isPortalBenutzer = benutzer.istKundenportalBenutzer();
            DateTime? old, act;

            // Rechte prüfen und ggf. Lösch-Marker auswerten
            if (neu)
            {
                ClassObjectRightGesamt objRight = ModulObjectRight.getObjectRight(benutzer, def, ClassRight.typRechteTyp.write);
                if (!objRight.istErlaubt())
                    throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, um " +
                        "den Datensatz einzufügen!");
                // Werte bleiben null
                old = null;
                act = null;
                setAutoWerte(benutzer, def, updateRecord);
            }
            else
            {
                // Schreibrecht am vorhandenen Datensatz prüfen
                if (!ModulRight.checkDatensatzRecht(benutzer, oldFullRecord, ClassRight.typRechteTyp.write, true))
                    throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, " +
                        "um den Datensatz zu ändern!");

                // aktuellen Delete-Marker lesen und prüfen, ob der Datensatz gelöscht werden soll
                old = (DateTime?)oldFullRecord.getValue("system_delete_at");
                if (updateRecord.existFeld("system_delete_at"))
                {
                    act = (DateTime?)updateRecord.getValue("system_delete_at");
                    // prüfen, ob sich der Lösch-Marker geändert hat
                    if (ModulDatentypen.compareDates(act, old, true, false) != 0 && act != null)
                        if (!ModulRight.checkDatensatzRecht(benutzer, oldFullRecord, ClassRight.typRechteTyp.delete, true))
                            throw new InvalidOperationException("Sie besitzen nicht die notwendigen Rechte, " +
                                "um den Datensatz zu löschen!");

                }
                else
                    act = old;

                if (isPortalBenutzer)
                    endcheckRecord(benutzer, def, oldFullRecord, true, true);
            }

            // ggf. den Lösch-Marker auf ganze Sekunden setzen
            if (act != null)
                updateRecord.setValue("system_delete_at", new DateTime(act.Value.Year,
                    act.Value.Month, act.Value.Day, act.Value.Hour, act.Value.Minute, act.Value.Second));

            // interne Felder setzen
            setSystemFelder(updateDate, benutzer.actID, updateRecord, neu, def.actID);
            if (def.findProperty("system_last_change_info", false) != null)
                updateRecord.setValue("system_last_change_info", protokollInfo);

            maxHistorie = benutzer.actDatenordner.actMaxHistorie;
            // Protokollfelder anpassen
            string oldProtokoll;
            if (neu)
                oldProtokoll = "";
            else
                oldProtokoll = ModulDatentypen.nzStr(oldFullRecord.getValue("system_changes"));
            protokollAnpassen(updateDate, oldProtokoll, benutzer.actID, updateRecord, neu,
                protokollInfo, maxHistorie, def.findProperty("system_id_replication", false) != null);

            if (!neu && !string.IsNullOrEmpty(def.actSyncField))
                if (checkAbgleichfeldGeändert(def, updateRecord))
                {
                    string abgleichKey = getSyncKey(def, updateRecord, oldFullRecord);
                    updateRecord.setValue(def.actSyncField, abgleichKey);
                }

            if (isPortalBenutzer)
            {
                inclAdressfeld = (!string.IsNullOrEmpty(def.actAddressField))
                    && updateRecord.existFeld(def.actAddressField);
                inclPortalGesperrt = updateRecord.existFeld("system_portalGesperrtAm");

                endcheckRecord(benutzer, def, updateRecord, inclAdressfeld, inclPortalGesperrt);
            }

            benutzer.actDatenordner.actDb.update(def.actDbSource, "system_id", updateRecord, neu);

            // wenn sich das Delete-Datum geändert hat, dann bitte auch für alle Datensätze
            // die davon abhängig sind, den Lösch-Marker entsprechend übernehmen
            if (!neu && ModulDatentypen.compareDates(act, old, true, false) != 0)
            {
                // nur die abhängigen Datensätze mit dem bisherigen Lösch-Marker suchen
                string sucheArchiv;
                if (old == null)
                    sucheArchiv = "system_delete_at is null";
                else
                    sucheArchiv = "system_delete_at = " + benutzer.actDatenordner.actDb.sqlDateTime(old.Value);
                IDInstanz = ModulDatentypen.nzStr(oldFullRecord.getValue("system_id"));
                if (string.IsNullOrEmpty(IDInstanz))
                    throw new InvalidOperationException("Erwarte ID");

                // die Pfade der Relationen durchsuchen
                foreach (KeyValuePair<string, ClassRelation> paar in def.getRelations(benutzer))
                {
                    ClassRelation relation = paar.Value;
                    // nur echte Relationen
                    if (relation.actEchteRelation)
                    {
                        // Rechte prüfen: Leserecht auf das Sub-Objekt
                        ClassObjectRightGesamt objRight1 = ModulObjectRight.getObjectRight(benutzer, relation.actSubObject, ClassRight.typRechteTyp.read);
                        if (objRight1.istErlaubt())
                        {
                            string sel = objRight1.getSelektion(archivAuswahl.aktiveUndArchiv);
                            sel = ModulDatenbank.appendBedingung(sel, relation.getSelektion(IDInstanz), "AND");
                            sel = ModulDatenbank.appendBedingung(sel, sucheArchiv, "AND");
                            ClassDbRecordList records = benutzer.actDatenordner.actDb.loadRecords(relation.actSubObject.actDbSource,
                                sel, "*", "", 0);
                            foreach (ClassDbRecord record in records)
                            {
                                string IDObject1 = ModulDatentypen.nzStr(record.getValue("system_idobject"));
                                ClassObject objekt1 = benutzer.actDatenordner.getObject(IDObject1, true);
                                // Datensatz aktualisieren
                                ClassDbRecord upd1 = new ClassDbRecord();
                                upd1.setValue("system_id", record.getValue("system_id"));
                                upd1.setValue("system_delete_at", act);
                                doSaveRecord(updateDate, benutzer, objekt1, upd1, false, protokollInfo, record);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// setzt für jedes Feld von Typ 'Auto' die Werte des entsprechenden Autowert-Datensatzes als Default-Wert
        /// ein. Dabei existiert die notwendige Verknüpfung des Feldes zum Autowert in der Feldinformation<para/>
        /// Methode bitte iniitiieren, bevor der Datensatz gespeichert wird 
        /// </summary>
        /// <param name="benutzer"></param>
        /// <param name="def"></param>
        /// <param name="updateRecord"></param>
        private static void setAutoWerte(ClassUser benutzer, ClassObject def, ClassDbRecord updateRecord)
        {
            string autoWert;
            int nextNumber;
            ClassDbRecord av;
            string maske;
            foreach (ClassProperty prop in def.actProperties.Values)
                if (!string.IsNullOrEmpty(prop.actIdAutoValue))
                    if (ModulDatentypen.isNull(updateRecord.getValue(prop.actDbSource), prop.actDatatypeUser))
                    {
                        // den Datensatz im Autowerte lesen
                        av = benutzer.actDatenordner.actDb.loadRecord("auto_values",
                            prop.actIdAutoValue, "*", "system_id");
                        nextNumber = ModulDatentypen.nzInt(av.getValue("next_number"));
                        autoWert = nextNumber.ToString();
                        // ggf. die Maske anwenden
                        maske = ModulDatentypen.nzStr(av.getValue("Mask"));
                        if (!string.IsNullOrEmpty(maske))
                            autoWert = maske.Replace("#", autoWert);
                        updateRecord.setValue(prop.actDbSource, autoWert);
                        av.setValue("next_number", nextNumber + 1);
                        benutzer.actDatenordner.actDb.update("auto_values", "system_id", av, false);
                    }
        }

        /// <summary>
        /// verknüpft die System-Felder des Datensatzes mit den Felder-Werten (systemfelder)
        /// </summary>
        /// <param name="updateDate">Zeitpunkt der Änderung</param>
        /// <param name="IDBenutzer">für Anzeige des Benutzers, der die Änderung durchgeführt</param>
        /// <param name="record">der zu speichernde Datensatz</param>
        /// <param name="neu">true, wenn der Datensatz neu erstellt wurde</param>
        /// <param name="IDObjekt">Typ des Datensatzes</param>
        private static void setSystemFelder(DateTime updateDate, string IDBenutzer, ClassDbRecord record,
            bool neu, string IDObjekt)
        {
            record.setValue("system_last_change_IDUser", IDBenutzer);
            record.setValue("system_last_change_at", updateDate);
            if (neu)
            {
                // Setzen der Erstellungs-Attribute, aber nur falls noch nicht vorhanden
                if (ModulDatentypen.isNull(record.getValue("system_created_at"), ModulDatentypen.dbFeldTyp.typDatumUhrzeit))
                    record.setValue("system_created_at", updateDate);
                if (string.IsNullOrEmpty(ModulDatentypen.nzStr(record.getValue("system_created_iduser"))))
                    record.setValue("system_created_iduser", IDBenutzer);
                // Objekt-Typ eintragen
                if (!record.existFeld("system_idobject"))
                    record.setValue("system_idobject", IDObjekt);
                else
                    if (string.IsNullOrEmpty(ModulDatentypen.nzStr(record.getValue("system_idobject"))))
                        throw new Exception("Objekttyp nicht befüllt");
            }
        }

        /// <summary>
        /// liefert aus der Instanz-ID und dem Property das Passwort für die Verschlüsselung; je nach Property
        /// und Instanz kann dieses Passwort unterschiedlich sein
        /// </summary>
        /// <param name="IDInstanz">Instanz-ID - bei Neueinfügung der endgültige Wert; es handelt sich
        /// immer um die max. Länge eines UUID von 36 Zeichen</param>
        /// <param name="prop">zur Verschlüsselung verwendetes Objekt-Property</param>
        /// <returns>das Passwort zur Verschlüsselung; ist \p prop.id & \p IDInstanz</returns>
        public static string getPassword(string IDInstanz, ClassProperty prop)
        {
            // auch bei INSERT ist der Schlüssel auf die neue ID bezogen!
            return prop.actID + IDInstanz;
        }

        /// <summary>
        /// führt einen direkten Update des angegebenen Datensatzes in der Datenbank durch.
        /// Es erfolgt jedoch keine Prüfung auf die eingeschränkten Rechte des benutzers. Bitte
        /// entsprechende Prüfung separat trefen.<para/>
        /// Grundsätzlich sind mindestens die folgenden Felder im Update zu definieren:<para/>
        /// system_id<para/>
        /// ggf. relationenfelder (bzgl. der verwendeten Datenbank), z.B 'system_idobject',
        /// 'system_idadresse', 'issueID' je nach Datenbank, muss grundsätzlich nur bei Definition eines
        /// neuen Datensatzes angegeben werden
        /// </summary>
        /// <param name="db"></param>
        /// <param name="tabelle"></param>
        /// <param name="record"></param>
        /// <param name="flagNeu"></param>
        public static void saveRecordIntern(ClassDatenbank db, string tabelle,
            ClassDbRecord record, bool flagNeu)
        {
            record.setValue("system_last_change_at", DateTime.Now);
            record.save(db, tabelle, flagNeu);
        }

        /// <summary>
        /// verändert die Protokoll-Information um die gewünschten Veränderungen der Datenbank-Felder
        /// auf den früheren Wert
        /// </summary>
        /// <param name="oldProtokoll"></param>
        /// <param name="record"></param>
        /// <param name="maxHistorie"></param>
        private static void protokollAnpassen(DateTime updateDate, string oldProtokoll,
            string IDÄnderungsBenutzer, ClassDbRecord record, bool neu,
            string protokollInfo, int maxHistorie, bool idReplicationLöschen)
        {
            // aktuelle Protokoll-Information aufbereiten und um einen Abschnitt erweitern
            ClassProtokollDatensatz protokoll = new ClassProtokollDatensatz(oldProtokoll);
            ClassProtokollSave protokolleintrag = protokoll.addSave(updateDate,
                updateDate.Millisecond, IDÄnderungsBenutzer, protokollInfo, false);

            // für alle geänderten Felder die letzten Informationen sammeln
            foreach (KeyValuePair<string, object> paar in record._Dictionary)
            {
                string verknüpfung;
                verknüpfung = paar.Key;
                // das Protokoll selber nicht verändern
                if (verknüpfung != "system_changes" && verknüpfung != "system_last_change_at")
                {
                    // bei ID und Objekt-Typ nur integrieren, falls der Wert geändert wurde;
                    // die anderen Felder werden immer übernommen
                    if (verknüpfung == "system_idobject" || verknüpfung == "system_id")
                    {
                        string alt = protokoll.getLastText(verknüpfung);
                        if (neu || alt != ModulDatentypen.nzStr(record.getValue(verknüpfung)))
                            änderungImProtokollEinfügen(protokoll, protokolleintrag, record, verknüpfung);
                    }
                    else
                        änderungImProtokollEinfügen(protokoll, protokolleintrag, record, verknüpfung);
                }
            }
            // soll die alte Replikations-Info gelöscht werden?
            if (idReplicationLöschen)
                record.setValue("system_id_replication", null);
            // den Datensatz im geänderten Protokoll-Feld speichern (anfügen des geänderten Protokolls)
            string protokollStr = protokoll.getChangeList(maxHistorie);
            record.setValue("system_changes", protokollStr);
        }

        /// <summary>
        /// trägt den angegebenen Wert der Eigenschaft in das Protokoll ein
        /// </summary>
        /// <param name="protokollDatensatz"></param>
        /// <param name="protokollSave"></param>
        /// <param name="record"></param>
        /// <param name="gebundenAn"></param>
        private static void änderungImProtokollEinfügen(ClassProtokollDatensatz protokollDatensatz,
            ClassProtokollSave protokollSave, ClassDbRecord record, string gebundenAn)
        {
            string neuWert;

            object wert = record.getValue(gebundenAn); // der Wert hat den richtigen Datentyp ... hoffentlich
            if (wert == null)
                neuWert = "";
            else
                neuWert = ModulDatentypen.dataToStringNeutral(wert,
                    ModulDatentypen.getObjektTyp(wert.GetType()));
            protokollDatensatz.addChange(protokollSave, gebundenAn, neuWert, "");
        }

        /// <summary>
        /// prüft, ob eine Eigenschaft des angegebenen Datensatzes als Abgleich-Felder markiert ist.<para/>
        /// Die Felder-Liste in \p updateRecord ist entsprechend auf vorhandene Abgleich-Felder zu prüfen
        /// </summary>
        /// <param name="def"></param>
        /// <param name="updateRecord"></param>
        /// <returns>false, falls kein Abgleich-Feld vorhanden ist</returns>
        private static bool checkAbgleichfeldGeändert(ClassObject def, ClassDbRecord updateRecord)
        {
            Dictionary<string, ClassProperty> eigenschaften = def.getSyncEigenschaften();
            if (eigenschaften == null)
                return false;
            if (eigenschaften.Count == 0)
                return false;
            foreach (KeyValuePair<string, object> paar in updateRecord._Dictionary)
                if (eigenschaften.ContainsKey(paar.Key))
                    return true;
            return false;
        }

        /// <summary>
        /// liefert für den angegebenen Datensatz den entsprechenden Abgleich-Schlüssel; der Methode
        /// muss das Datensatz-Objekt mit seiner Feldinformation und die zu aktualisierenden
        /// Felder übergeben werden
        /// </summary>
        /// <param name="def"></param>
        /// <param name="updateRecord"></param>
        /// <returns>der Abgleichkey für den Datensatz; er ist aus den Inhalten der Abgleich-Felder
        /// zusammengesetzt</returns>
        private static string getSyncKey(ClassObject def, ClassDbRecord updateRecord,
            ClassDbRecord oldFullRecord)
        {
            ClassProperty prop;
            string erg = "";
            Dictionary<string, ClassProperty> eigenschaften = def.getSyncEigenschaften();
            if (eigenschaften == null || eigenschaften.Count == 0)
                return "";

            object wert;
            foreach (KeyValuePair<string, ClassProperty> paar in eigenschaften)
            {
                prop = paar.Value;
                // den Wert holen, ggf. aus dem bisherigen Datensatz
                if (!updateRecord.existFeld(prop.actDbSource))
                    wert = oldFullRecord.getValue(prop.actDbSource);
                else
                    wert = updateRecord.getValue(prop.actDbSource);
                if (!string.IsNullOrEmpty(erg))
                    erg += ";";     // Trennzeichen setzen, falls kein Anfang
                erg += ModulDatentypen.nzStr(wert);
            }
            return erg;
        }

        /// <summary>
        /// prüft, ob der Zugriff auf den Datensatz dem speziellen Kundenportal-Benutzer erlaubt ist.
        /// </summary>
        /// <param name="benutzer"></param>
        /// <param name="objekt"></param>
        /// <param name="record"></param>
        /// <param name="checkAdresse"></param>
        /// <param name="checkPortalGesperrt"></param>
        public static void endcheckRecord(ClassUser benutzer, ClassObject objekt, ClassDbRecord record,
            bool checkAdresse, bool checkPortalGesperrt)
        {
            if (objekt.actNoAdressFilter)
            {
                if (objekt.actID != "-274622228" &&     // Startartikel/Tendenzen 
                    objekt.actID != "abteilungen" &&
                    objekt.actID != "umfragen" &&
                    objekt.actID != "formularDefinitionen" &&
                    objekt.actID != "formularFelder" &&
                    objekt.actID != "news" &&
                    objekt.actID != "links")
                    throw new InvalidOperationException("Ungültiger Objekt-Zugriff");
            }
            else
            {
                if (string.IsNullOrEmpty(objekt.actAddressField))
                    throw new InvalidOperationException("Erwarte Adress-Feld");
                if (checkAdresse)
                {
                    if (!record.existFeld(objekt.actAddressField))
                        throw new InvalidOperationException("Erwarte Adress-Angabe");
                    string IDAdresse = ModulDatentypen.nzStr(record.getValue(objekt.actAddressField));
                    if (string.IsNullOrEmpty(IDAdresse) ||
                        (benutzer.actIDAdresse != IDAdresse)
                        && !benutzer.hatUnteradresse(IDAdresse))
                        throw new InvalidOperationException("Ungültiger Adress-Zugriff");
                }
            }
            if (checkPortalGesperrt)
            {
                DateTime? gesperrtAm = (DateTime?)record.getValue("system_portalGesperrtAm");
                if (gesperrtAm != null || !record.existFeld("system_portalGesperrtAm"))
                    throw new InvalidOperationException("Datensatz gesperrt");
            }
        }
    }
}
