/*
 * Manages customer-portal accounts: it registers a new address, enables or locks its login record
 * in the APIGroups table, resets passwords and authorizes devices. Enabling, password reset and
 * device registration rely on a one-time key stored on the user record in oneTimeKey, oneTimeType
 * and oneTimeDate. A start method writes the key through setOneTimeKey, saves the record and
 * emails the key or a link built from it. The matching end method verifies it with checkOneTimeKey
 * and clears it. Because a record holds only one key, starting another flow replaces a pending
 * key. Mails are built from per-folder templates and sent through sendEMail.
 */
using System;
using System.IO;
using System.Net.Mail;
using System.Web;

namespace garmeTo
{
    /// <summary>
    /// Funktionen für die Benutzer-Registrierung (Kundenportal)
    /// </summary>
    public static class ModulRegistration
    {
        /// <summary>
        /// Ermittelt die E-Mail-Adresse des Benutzers.
        /// </summary>
        /// <param name="recordAdresse">Daten-Record, der die Adressdaten des Benutzers repräsentiert.</param>
        /// <returns>Die gefundene, gültige E-Mail-Adresse.</returns>
        private static String getEMail(ClassDbRecord recordAdresse)
        {
            if (recordAdresse == null)
            {
                throw new InvalidOperationException("Dem Benutzer wurde keine Adresse zugeordnet.");
            }
            // The portal user name in webUser wins. Otherwise two e-mail fields are tried in an
            // order set by system_idobject: emailfirma first when it equals
            // ModulData.IDObjektAktiveMitarbeiter, email first in every other case. For example,
            // with webUser and email empty and emailfirma filled on a record of another type,
            // emailfirma is returned. The method throws only when all three are empty.
            String eMail = ModulDatentypen.nzStr(recordAdresse.getValue("webUser"));
            if (String.IsNullOrEmpty(eMail))
            {
                String ck1;
                String ck2;
                if (ModulDatentypen.nzStr(recordAdresse.getValue("system_idobject")) == ModulData.IDObjektAktiveMitarbeiter)
                {
                    // für Firma mit E-Mail aus der Firma, falls leer mit E-Mail aus dem Kontakt
                    ck1 = "emailfirma";
                    ck2 = "email";
                }
                else
                {
                    ck1 = "email";
                    ck2 = "emailfirma";
                }
                eMail = ModulDatentypen.nzStr(recordAdresse.getValue(ck1));
                if (String.IsNullOrEmpty(eMail))
                {
                    eMail = ModulDatentypen.nzStr(recordAdresse.getValue(ck2));
                    if (String.IsNullOrEmpty(eMail))
                    {
                        throw new InvalidOperationException("Die Adresse hat keinen Kundenportal-Benutzernamen oder es wurde keine gültige E-Mail-Adresse hinterlegt.");
                    }
                }
            }
            // Returned trimmed; callers validate this trimmed value.
            return eMail.Trim();
        }

        /// <summary>
        /// Sendet eine E-Mail, wobei eine Fehlermeldung geworfen wird, falls die benötigten SMTP-Einstellungen fehlen.
        /// </summary>
        /// <param name="datenordner">Datenordner, zu dem die E-Mail gehört.</param>
        /// <param name="eMail">E-Mail-Adresse des Empfängers.</param>
        /// <param name="html">HTML-formatierter Inhalt</param>
        /// <param name="betreff">E-Mail-Betreff</param>
        private static void sendEMail(ClassService service, ClassDatenordner datenordner, String eMail, String html, String betreff)
        {
            ClassEMailEinstellungen emailSettings = service.getEMailEinstellungen(datenordner);
            // Sender and SMTP host are checked before sending, so a service without them fails
            // with this message instead of a mail error.
            if (String.IsNullOrEmpty(emailSettings.actEMailAbsender) || String.IsNullOrEmpty(emailSettings.actSMTPHost))
            {
                throw new Exception("Prüfen Sie die SMTP-Einstellungen des touch-Services, damit E-Mails korrekt versendet werden können!");
            }
            try
            {
                ModulEMail.sendMail(emailSettings, eMail, "", "", betreff, html, "", null, ModulEMail.DefaultSendTimeoutMilliseconds);
            }
            catch (SmtpException smtpEx)
            {
                // Only an SmtpException is rewrapped, with its numeric status code; other
                // exceptions from sendMail pass through unchanged.
                throw new Exception("Die E-Mail konnte nicht versendet werden. Prüfen Sie die SMTP-Einstellungen des touch-Services.\r\nFehlermeldung:\r\n" + ((int)smtpEx.StatusCode).ToString() + " " + smtpEx.Message);
            }
        }

        private static ClassDbRecord getAdresseFromBenutzer(ClassDatenordner datenordner, ClassDbRecord recordBenutzer)
        {
            // The address is looked up by the user's idadresse against system_id; a dangling
            // reference throws instead of returning null.
            String IDAdresse = ModulDatentypen.nzStr(recordBenutzer.getValue("idadresse"));
            ClassDbRecord recordAdresse = datenordner.actDb.loadRecord("Data_Adressen", IDAdresse, "*", "system_id");
            if (recordAdresse == null)
            {
                throw new InvalidOperationException("Adresse nicht gefunden");
            }
            return recordAdresse;
        }

        public static void startRegistrationEx(ClassService service, ClassDatenordner datenordner, ClassDbRecord regData)
        {
            // Input überprüfen
            String eMail = (String)regData.getValue("email");
            if (garmeTo.ModulEMail.validateEmail(eMail) == false)
            {
                throw new InvalidOperationException("Ungültige E-Mail");
            }
            // Registration is refused when any user already exists for this e-mail, so nothing is
            // written for a repeated registration.
            if (datenordner.getBenutzerFromEMail(eMail) != null)
            {
                throw new InvalidOperationException("Benutzer bereits registriert! Bitte normal anmelden oder 'Kennwort vergessen' auswählen.");
            }

            // Adresse und Kontakt anlegen
            ClassDbRecordEdit recordAdresse;


            // A new address with a fresh GUID is always created. The IDAgentur written here
            // matters later, because benutzerFreischalten refuses an address with an empty agency.
            String IDAdresse = ModulSystem.newGUID();
            recordAdresse = new ClassDbRecordEdit(null);
            recordAdresse.setValue("system_id", IDAdresse);                // neue GUID bilden
            recordAdresse.setValue("system_idobject", "1067356201");
            recordAdresse.setValue("KontaktDurch", "Registrierung");
            recordAdresse.setValue("ErstkontaktAm", DateTime.Now);
            recordAdresse.setValue("IDAgentur", "887209845");

            // Kontaktdaten kopieren
            copyFeld(regData, recordAdresse, "anrede");
            copyFeld(regData, recordAdresse, "vorname");
            copyFeld(regData, recordAdresse, "name");
            copyFeld(regData, recordAdresse, "zusatz", "zusatz1", ModulDatentypen.dbFeldTyp.typText);
            copyFeld(regData, recordAdresse, "strasse", "straße", ModulDatentypen.dbFeldTyp.typText);
            copyFeld(regData, recordAdresse, "plz");
            copyFeld(regData, recordAdresse, "ort");
            copyFeld(regData, recordAdresse, "land");
            copyFeld(regData, recordAdresse, "eMail");
            // The e-mail goes into both eMail and webUser, so getEMail later returns it as the
            // portal user name.
            copyFeld(regData, recordAdresse, "eMail", "webUser");    // Nutzername

            copyFeld(regData, recordAdresse, "ansprechpartner");
            copyFeld(regData, recordAdresse, "telefon", "telefon1");


            // Anrede basteln, wie man sie eigentlich haben will
            String anrede = (String)recordAdresse.getValue("anrede");
            String name = (String)recordAdresse.getValue("name");
            String briefanrede;
            // A null anrede falls to default like any unknown value and yields the neutral
            // greeting; "Herr" with name X gives "Sehr geehrter Herr X,".
            switch (anrede)
            {
                case "Herr":
                    briefanrede = "Sehr geehrter Herr " + name + ",";
                    break;
                case "Frau":
                    briefanrede = "Sehr geehrte Frau " + name + ",";
                    break;
                default:
                    briefanrede = "Sehr geehrte Damen und Herren,";
                    break;
            }
            recordAdresse.setValue("briefanrede", briefanrede);

            // Bei der Registrierung über API-Parameter wird das Kennwort übergeben, muss aber noch auf dem Server gehasht werden
            recordAdresse.setValue("hostingAdminPassword", garmeTo.ModulString.sha512HashBerechnen((String)regData.getValue("kennwort")));

            // Änderungsinfo
            recordAdresse.setValue("system_last_change_info", "Registrierung");

            // The address is saved before enabling; if the enabling step then throws, for example
            // when sending the mail fails, the saved address remains.
            ModulData.saveRecordIntern(datenordner.actDb, "data_adressen", recordAdresse, true);

            // und jetzt den Benutzer freischalten
            benutzerFreischalten(service, datenordner, recordAdresse);
        }

        /// <summary>
        /// Copies one value unchanged; an empty feldNach means the target field has the same name
        /// as the source.
        /// </summary>
        private static void copyFeld(ClassDbRecord von, ClassDbRecord nach, String feldVon, String feldNach = "", ModulDatentypen.dbFeldTyp datentyp = ModulDatentypen.dbFeldTyp.typText)
        {
            if (String.IsNullOrEmpty(feldNach))
            {
                feldNach = feldVon;
            }
            nach.setValue(feldNach, von.getValue(feldVon));
        }

        /// <summary>
        /// Erstellt und sperrt oder entsperrt Zugänge im Kundenportal. Basierend auf einer Adresse
        /// </summary>
        /// <param name="IDAdresse">ID des Kontakts zum einzelnen Anlegen/Sperren/Entsperren</param>
        ///
        /// <returns>Benutzername(E-Mail), falls erfolgreich, nichts falls gesperrt</returns>
        public static String kupoBenutzerAnlegenSperrenEx(ClassService service, ClassUser benutzer, String IDAdresse, bool sperren)
        {
            // Stays empty when locking; when enabling it receives the portal user name, which is
            // the e-mail.
            String result = "";

            ClassDbRecord recordAdresse = benutzer.actDatenordner.getAdresse(IDAdresse);
            if (recordAdresse == null)
            {
                throw new InvalidOperationException("Adresse nicht gefunden");
            }
            if (sperren)
            {
                benutzerSperren(benutzer.actDatenordner, recordAdresse);
            }
            else
            {
                result = benutzerFreischalten(service, benutzer.actDatenordner, recordAdresse);
            }
            return result;
        }

        /// <summary>
        /// Benutzer aussperren, indem alle Benutzer/Endanwendergeräte gesperrt werden
        /// </summary>
        /// <param name="datenordner"></param>
        /// <param name="recordAdresse"></param>
        private static void benutzerSperren(ClassDatenordner datenordner, ClassDbRecord recordAdresse)
        {
            // Every non-deleted login record of the address is marked gesperrt and also gets
            // system_delete_at. That hides it from the uniqueness check and from later lock runs.
            // benutzerFreischalten still finds it because it loads by IDAdresse without a delete
            // filter.
            String IDAdresse = ModulDatentypen.nzStr(recordAdresse.getValue("system_id"));
            String filter = "IDAdresse=" + datenordner.actDb.objToSqlConst(IDAdresse) +
              " AND system_delete_at is null"; // nicht laden, falls gelöscht

            ClassDbRecordList records = datenordner.actDb.loadRecords("APIGroups", filter, "*", "", 0);
            foreach (ClassDbRecord record in records)
            {
                record.setValue("statusDate", DateTime.Now);
                record.setValue("status", ModulDatenordner.typUserStatus.gesperrt);
                record.setValue("system_delete_at", DateTime.Now);

                ModulData.saveRecordIntern(datenordner.actDb, "apiGroups", record, false);
            }
        }

        /// <summary>
        /// Benutzer freischalten, indem ein apiGroups-Record angelegt wird
        /// </summary>
        /// <param name="datenordner"></param>
        /// <param name="recordAdresse"></param>
        private static String benutzerFreischalten(ClassService service, ClassDatenordner datenordner, ClassDbRecord recordAdresse)
        {
            // The checks run in the order agency, e-mail, uniqueness, and each failure throws
            // before any record is changed.
            if (ModulDatentypen.nzStr(recordAdresse.getValue("IDAgentur")) == "")
            {
                throw new InvalidOperationException("Für die Freischaltung zum Kundenportal muss im Kunden eine Agentur eingetragen sein!");
            }
            String eMail = getEMail(recordAdresse);
            if (!ModulEMail.validateEmail(eMail))
            {
                throw new InvalidOperationException("Ungültige E-Mail");
            }
            String IDAdresse = ModulDatentypen.nzStr(recordAdresse.getValue("system_id"));
            // A user name counts as taken only when a non-deleted login record of a different
            // address uses it, so enabling the same address again with its own e-mail passes.
            String filter = "EMail=" + datenordner.actDb.objToSqlConst(eMail) +
              " AND IDAdresse<>" + datenordner.actDb.objToSqlConst(IDAdresse) +
              " AND system_delete_at is null" // nicht laden, falls gelöscht
              ;
            if (datenordner.actDb.loadRecords("APIGroups", filter, "*", "", 0).Count > 0)
            {
                throw new InvalidOperationException("Freischaltung nicht möglich! Der Benutzername ist bereits vergeben.");
            }

            // No delete filter here, so a locked, soft-deleted record of this address is restored
            // and reused rather than duplicated.
            filter = "IDAdresse=" + datenordner.actDb.objToSqlConst(IDAdresse);
            ClassDbRecord recordBenutzer = datenordner.actDb.loadRecordSel("apiGroups", filter, "*", "");
            bool neuerBenutzer = recordBenutzer == null;

            if (neuerBenutzer)
            {
                // The display name is "vorname name", or just name when vorname is empty.
                String anzeigename = ModulDatentypen.nzStr(recordAdresse.getValue("name"));
                String vorname = ModulDatentypen.nzStr(recordAdresse.getValue("vorname"));

                if (!String.IsNullOrEmpty(vorname))
                {
                    anzeigename = vorname + " " + anzeigename;
                }

                recordBenutzer = ModulGroups.createGroupUserEx(anzeigename, eMail, "", IDAdresse, true, true, "kundenportal");

                // New accounts start as offen and become freigeschaltet only when
                // endChangePasswordEx sets the first password.
                recordBenutzer.setValue("status", ModulDatenordner.typUserStatus.offen);
                recordBenutzer.setValue("statusDate", DateTime.Now);
            }
            else
            {
                // When an existing record is reactivated, its deletion mark is removed and a
                // locked status goes back to offen with a new status date.
                if (recordBenutzer.getValue("system_delete_at") != null)
                {
                    recordBenutzer.setValue("system_delete_at", null);
                }

                if ((ModulDatenordner.typUserStatus)recordBenutzer.getValue("status") == ModulDatenordner.typUserStatus.gesperrt)
                {
                    recordBenutzer.setValue("status", ModulDatenordner.typUserStatus.offen);
                    recordBenutzer.setValue("statusDate", DateTime.Now);
                }
                // Credentials, failed-login counters and the archive date are reset, so the
                // account can be used only after a new password is set with the emailed code.
                recordBenutzer.setValue("email", eMail);
                recordBenutzer.setValue("password", ""); // Sicherheit: Da neu freigeschaltet, gibt es noch kein Kennwort. Es ist auch keins mehr vom alten Benutzer da (gesperrt/wieder freigeschaltet)
                recordBenutzer.setValue("salt", "");
                recordBenutzer.setValue("IDparent_user_group", "kundenportal");
                recordBenutzer.setValue("failedLoginCount", 0);
                recordBenutzer.setValue("failedLoginAt", null);
                recordBenutzer.setValue("system_ArchivDatum", null);
            }

            // Einmal-Schlüssel bilden und in DB speichern
            String key = setOneTimeKey(recordBenutzer, "changePassword");

            // The key is written before the save and the mail is sent after it, so the code in the
            // mail is the one stored for endChangePasswordEx to check.
            ModulData.saveRecordIntern(datenordner.actDb, "apiGroups", recordBenutzer, neuerBenutzer);

            // Bestätigung senden
            String link = service.getExternURL();
            String html = ModulDatenordner.getVorlage(datenordner, "registration");
            // The special placeholders link, code and email are filled first;
            // vorlagePlatzhalterErsetzen then fills the general ones from the address record.
            html = ModulDatenordner.spezialPlatzhalterErsetzen(html, "link", link);
            html = ModulDatenordner.spezialPlatzhalterErsetzen(html, "code", key);
            html = ModulDatenordner.spezialPlatzhalterErsetzen(html, "email", eMail);
            html = ModulDatenordner.vorlagePlatzhalterErsetzen(html, datenordner, recordAdresse, null);

            sendEMail(service, datenordner, eMail, html, "Registrierung für das Kundenportal");

            return eMail; // Rückgabewert Benutzername/E-Mail
        }

        public static void startChangePasswordEx(ClassService service, ClassDatenordner datenordner, String eMail)
        {
            if (ModulEMail.validateEmail(eMail) == false)
            {
                throw new InvalidOperationException("Ungültige E-Mail");
            }
            ClassDbRecord recordBenutzer = datenordner.getBenutzerFromEMail(eMail);
            if (recordBenutzer == null)
            {
                throw new InvalidOperationException("Benutzer nicht gefunden");
            }
            ClassDbRecord recordAdresse = getAdresseFromBenutzer(datenordner, recordBenutzer);

            // Users with multiSession set and locked users are both refused with the same message.
            if (ModulDatentypen.nzBool(recordBenutzer.getValue("multiSession")))
            {
                throw new InvalidOperationException("Kennwort-Zurücksetzung nicht möglich");
            }
            if ((ModulDatenordner.typUserStatus)recordBenutzer.getValue("status") == ModulDatenordner.typUserStatus.gesperrt)
            {
                throw new InvalidOperationException("Kennwort-Zurücksetzung nicht möglich");
            }
            // Einmal-Schlüssel bilden und in DB speichern
            setOneTimeKey(recordBenutzer, "changePassword");
            // The record is saved with the new key before the mail is built; the key placed into
            // the mail is read back from the record and is the value setOneTimeKey just wrote.
            ModulData.saveRecordIntern(datenordner.actDb, "APIGroups", recordBenutzer, false);

            // Bestätigung senden
            String key = (String)recordBenutzer.getValue("oneTimeKey");

            String html = ModulDatenordner.getVorlage(datenordner, "ResetPassword");

            html = ModulDatenordner.spezialPlatzhalterErsetzen(html, "code", key);
            html = ModulDatenordner.vorlagePlatzhalterErsetzen(html, datenordner, recordAdresse, null);

            sendEMail(service, datenordner, eMail, html, "Kennwort-Zurücksetzung Bestätigung");
        }

        public static String endChangePasswordEx(ClassDatenordner datenordner, String eMail, String password, String key)
        {
            String salt = "";

            ClassDbRecord recordBenutzer = datenordner.getBenutzerFromEMail(eMail);
            if (recordBenutzer == null)
            {
                throw new InvalidOperationException("Benutzer nicht gefunden");
            }
            // The user record's own system_id, not its idadresse, is what this method returns.
            String IDAdresse = ModulDatentypen.nzStr(recordBenutzer.getValue("system_id"));

            if ((ModulDatenordner.typUserStatus)recordBenutzer.getValue("status") == ModulDatenordner.typUserStatus.gesperrt)
            {
                throw new InvalidOperationException("Kennwort-Zurücksetzung nicht möglich");
            }

            // Checking and clearing come before the password is set, and the cleared key is saved
            // together with the new password, so the same code cannot complete a second reset.
            checkOneTimeKey(datenordner, recordBenutzer, "changePassword", key);
            ModulGroups.clearOneTimeKey(recordBenutzer);

            // salt starts empty and is filled through the ref parameter; the hash and its salt are
            // stored side by side.
            recordBenutzer.setValue("password", ModulString.rfc2898HashBerechnen(password, ref salt, false));
            recordBenutzer.setValue("salt", salt);
            recordBenutzer.setValue("statusDate", DateTime.Now);
            // This step turns an offen account from benutzerFreischalten into freigeschaltet.
            recordBenutzer.setValue("status", ModulDatenordner.typUserStatus.freigeschaltet);

            ModulData.saveRecordIntern(datenordner.actDb, "APIGroups", recordBenutzer, false);
            return IDAdresse;
        }

        public static String startRegisterDeviceEx(ClassService service, ClassUser benutzer, String IDDevice, String info)
        {
            String url;
            String eMail;

            // The key is stored on the signed-in user's record and saved before the link is built,
            // so endRegisterDeviceEx can compare it.
            String key = setOneTimeKey(benutzer.actRecord, "registerDevice");
            ModulData.saveRecordIntern(benutzer.actDatenordner.actDb, "APIGroups", benutzer.actRecord, false);

            // Only info is URL-encoded; the IDs and the key are inserted as they are.
            url = service.getExternURL() + "/endRegisterDevice?IDDatabase=" + benutzer.actDatenordner.actID + "&IDUser=" + benutzer.actID + "&key=" + key + "&IDDevice=" + IDDevice +
              "&info=" + HttpUtility.UrlEncode(info);

            eMail = getEMail(benutzer.actAdresse);
            if (ModulEMail.validateEmail(eMail) == false)
            {
                throw new InvalidOperationException("Ungültige E-Mail");
            }

            String html = ModulDatenordner.getVorlage(benutzer.actDatenordner, "NewDevice");
            html = ModulDatenordner.spezialPlatzhalterErsetzen(html, "link", url);
            html = ModulDatenordner.spezialPlatzhalterErsetzen(html, "device", info);
            html = ModulDatenordner.vorlagePlatzhalterErsetzen(html, benutzer.actDatenordner, benutzer.actAdresse, null);

            sendEMail(service, benutzer.actDatenordner, eMail, html, "Geräte-Autorisierung");
            return eMail;
        }

        /// <summary>
        /// Schließt die Geräteregistrierung ab und legt in der Datenbank das Device an
        /// </summary>
        public static Stream endRegisterDeviceEx(ClassDatenordner datenordner, String IDUser, string key, String IDDevice, String info, String IPAdress)
        {
            ClassDbRecord recordBenutzer = datenordner.getBenutzerFromID(IDUser);
            if (recordBenutzer == null)
            {
                throw new InvalidOperationException("Benutzer nicht gefunden");
            }
            // The key must be of type registerDevice, and a key left by a password flow counts as
            // no longer valid. It is cleared and saved before any device is written.
            checkOneTimeKey(datenordner, recordBenutzer, "registerDevice", key);
            ModulGroups.clearOneTimeKey(recordBenutzer);
            ModulData.saveRecordIntern(datenordner.actDb, "APIGroups", recordBenutzer, false);

            // Up to two device IDs may be joined with "|", and each one gets info with its
            // position appended. For example, "a|b" with info "Tab" registers a as "Tab1" and b as
            // "Tab2". Three or more parts throw after the key has already been cleared.
            if (IDDevice.Contains("|"))
            {
                // das "|" bedeutet, es sind mehrere Geräte eingeschlossen
                String[] IDDevices = IDDevice.Split('|');
                int anzhl = IDDevices.Length;
                if (anzhl > 2)
                {
                    throw new InvalidOperationException("Zuviele Geräte");
                }
                for (int i = 0; i < anzhl; i++)
                {
                    IDDevice = IDDevices[i];
                    updateDevice(datenordner, IDUser, IDDevice, IPAdress, info + (i + 1).ToString(), true);
                }
            }
            else
            {
                updateDevice(datenordner, IDUser, IDDevice, IPAdress, info, true);
            }
            return ModulServiceEx.textToHTMLStream("Das Gerät wurde erfolgreich registriert. Sie können sich jetzt auf dem Gerät wie gewohnt anmelden.");
        }

        public static void updateDevice(ClassDatenordner datenordner, String IDUser, String IDDevice, string IPAdress, String info, bool istVerifiziert)
        {
            // There is one device record per pair of IDUser and IDDevice; an existing record is
            // updated, otherwise a new one is created.
            String filter = "IDUser=" + garmeTo.ModulDatenbank.sqlStringKonstEx(IDUser, "'", false, false) +
              " AND IDDevice=" + garmeTo.ModulDatenbank.sqlStringKonstEx(IDDevice, "'", false, false);

            ClassDbRecord recordDevice = datenordner.actDb.loadRecordSel("APIDevices", filter, "*", "");
            bool neuerEintrag = recordDevice == null;

            if (neuerEintrag)
            {
                recordDevice = new ClassDbRecord();
                recordDevice.setValue("system_id", ModulSystem.newGUID());
                recordDevice.setValue("system_idobject", "devices");
                recordDevice.setValue("IDUser", IDUser);
                recordDevice.setValue("IDDevice", IDDevice);
                // info is written only on creation, so later calls keep the first description.
                recordDevice.setValue("info", info);
            }

            // The login count, last login time and IP address change on every call.
            recordDevice.setValue("countLogins", ModulDatentypen.nzIntEx(recordDevice.getValue("countLogins")) + 1);
            recordDevice.setValue("lastLogin", DateTime.Now);
            recordDevice.setValue("IPAdress", IPAdress);
            // istVerifiziert is only ever written as true here, so a call with false leaves an
            // earlier verification in place.
            if (istVerifiziert)
            {
                recordDevice.setValue("istVerifiziert", istVerifiziert);
            }
            ModulData.saveRecordIntern(datenordner.actDb, "APIDevices", recordDevice, neuerEintrag);
        }

        private static String setOneTimeKey(ClassDbRecord record, String typ)
        {
            // Each call overwrites key, type and time, so only the code of the most recently
            // started flow stays valid.
            String key = ModulString.getZufallString(12, false, true, true, false);
            record.setValue("oneTimeKey", key);
            record.setValue("oneTimeType", typ);
            record.setValue("oneTimeDate", DateTime.Now);
            return key;
        }

        private static void checkOneTimeKey(ClassDatenordner datenordner, ClassDbRecord recordBenutzer, String checkTyp, String checkKey)
        {
            String keyTeS = ModulDatentypen.nzStr(recordBenutzer.getValue("oneTimeKey"));
            String keyArtTeS = ModulDatentypen.nzStr(recordBenutzer.getValue("oneTimeType"));
            // The value is cast directly, so oneTimeDate must hold a DateTime or null.
            DateTime? keyZeitTeS = (DateTime?)recordBenutzer.getValue("oneTimeDate");
            if (keyZeitTeS != null)
            {
                // Keys older than 30 days count as missing. A key set 31 days ago gives TotalDays
                // 31 > 30 and is rejected, while one exactly 30 days old still passes.
                if ((DateTime.Now - (DateTime)keyZeitTeS).TotalDays > 30) // zu lange ungültig
                {
                    keyZeitTeS = null;
                }
            }
            // Missing, expired or wrong-type keys throw without being counted as failed logins.
            if (keyZeitTeS == null || String.IsNullOrEmpty(keyTeS) || checkTyp != keyArtTeS)
            {
                throw new InvalidOperationException("Der Sicherheitscode ist nicht mehr gültig");
            }
            if (checkKey != keyTeS)
            {
                // Only a wrong code against an otherwise valid key goes through failedLogin before
                // throwing.
                datenordner.failedLogin(recordBenutzer, "");
                throw new InvalidOperationException("Der Sicherheitscode ist ungültig");
            }
        }
    }
}
