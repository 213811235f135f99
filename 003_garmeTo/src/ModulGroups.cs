using System;

namespace garmeTo
{
    /// <summary>
    /// Systemeigenschaften bzw. Sytemzugriffe eines Groups
    /// </summary>
    public static class ModulGroups
    {
        /// <summary>
        /// gibt das SQL-WHERE-clausel für die Suche nach aktiven Produkten zu der aktuellen Adresse zurück.
        /// </summary>
        public static string getProdukteSel(string IDAdresse)
        {
            return "IDAdresse=" + ModulDatenbank.sqlStringKonstEx(IDAdresse) + " AND system_idobject='-5' AND (Ablauf is NULL OR Ablauf > getDate()) AND " + ModulDatenordner.getArchivAuswahlSelektion(archivAuswahl.nurAktive);
        }


        /// <summary>
        /// die feste ID des Admins/Supervisor-Guppe
        /// </summary>
        public const string adminsGroup = "admins";

        /// <summary>
        /// die feste ID der User-Guppe
        /// </summary>
        public const string usersGroup = "users";

        /// <summary>
        /// die feste ID der Standard-Guppe
        /// </summary>
        public const string standardGroup = "standard";

        /// <summary>
        /// die feste ID der Kundenportal-Guppe
        /// </summary>
        public const string kundenportalGroup = "kundenportal";

        /// <summary>
        /// die feste ID der Root-Guppe
        /// </summary>
        public const string rootGroup = "root";

        /// <summary>
        /// Group des Standard-Versicherungsverwaltungsprogramms (optisch anders aufgemacht als Standard)
        /// </summary>
        public const string verwaltungGroup = "verwaltung";

        /// <summary>
        /// die feste ID der Provisionen-Guppe.
        /// </summary>
        public const string provisionGroup = "provision";


        /// <summary>
        /// erzeugt den Datensatz eines neuen Benutzers (der Datensatz wird nicht gespeichert)
        /// </summary>
        /// <param name="name">Benutzername (muss eindeutig sein)</param>
        /// <param name="eMail">die zu hinterlegende E-Mail - Adresse</param>
        /// <param name="kennwort">wird als Hash mit Salt hinterlegt (leer: kein Kennwort)</param>
        /// <param name="idadresse">kann null sein, ansonten ist es die Verknüfung zu einer Adresse (Agentur / anderer Mitarbeiter / Provisionsempfänger)</param>
        /// <param name="IDMitgliedVon">die übergeordnete Benutzergruppe</param>
        public static ClassDbRecord createGroupUserEx(string name, string eMail, string kennwort, string idadresse, bool useAdressFilter, bool keinBenutzerFilter, string IDMitgliedVon)
        {
            string id = ModulSystem.newGUID();
            ClassDbRecord record = new ClassDbRecord();
            record.setValue("system_id", id);
            record.setValue("system_idobject", usersGroup);
            record.setValue("name", name);
            record.setValue("email", eMail);
            if (!String.IsNullOrEmpty(kennwort))
            {
                string salt = "";
                record.setValue("password", ModulString.rfc2898HashBerechnen(kennwort, ref salt, false));    // das Kennwort wird nur als Hash mit Salt gespeichert (wie bei der Kennwort-Zurücksetzung)
                record.setValue("salt", salt);
            }
            record.setValue("IDparent_user_group", IDMitgliedVon);
            record.setValue("IDAdresse", idadresse);
            record.setValue("useAdressFilter", useAdressFilter);
            record.setValue("keinBenutzerFilter", keinBenutzerFilter);
            return record;
        }

        /// <summary>
        /// löscht das Einmal-Kennwort Feld eines users
        /// </summary>
        public static void clearOneTimeKey(ClassDbRecord recordBenutzer)
        {
            recordBenutzer.setValue("oneTimeKey", "");
            recordBenutzer.setValue("oneTimeType", "");
            recordBenutzer.setValue("oneTimeDate", null);
        }
    }
}
