/*
 * Holds the names under which the service configuration is stored: the table and key-column names,
 * the configuration file names, and the preference keys read through calls such as getPreference.
 */
namespace garmeTo
{
    public static class ModulServiceConfigKonstanten
    {
        /// <summary>
        /// Each table name is paired with the column that serves as its key.
        /// </summary>
        public const string PreferencesTable = "preferences";
        public const string PreferencesKey = "propid";
        public const string DatabasesTable = "databases";
        public const string DatabasesKey = "system_id";

        /// <summary>
        /// ModulSetup checks that a file with this name exists in the install path before it opens
        /// the service settings for the version check.
        /// </summary>
        public const string KonfigurationsDateiName = "config.db";
        public const string KonfigurationsDateiNameAlt = "garmeToService.ini";

        /// <summary>
        /// The stored key is the string value, not the constant name. A constant can therefore be
        /// renamed freely, but changing a value leaves the entries already stored under the old key
        /// unreachable.
        /// </summary>
        public const string KeyAdminKennwort = "admin_kennwort";
        /// <summary>
        /// ModulSetup.garmeToWindowsDienstInstallieren reads the literal "dienstname" instead of
        /// this constant, so the two must stay equal.
        /// </summary>
        public const string KeyDienstname = "dienstname";
        public const string KeyAdminPipeName = "admin_pipename";
        public const string KeyHostIntern = "hostintern";
        public const string KeyPortHttp = "porthttp";
        public const string KeyAdminZugangExtern = "admin_zugangextern";
        public const string KeyCorsAktiv = "cors";
        public const string KeyPortHttps = "porthttps";
        public const string KeyDomainExtern = "domainextern";
        public const string KeyPortHttpsExtern = "domainexternport";
        public const string KeyAutoUpdateAktiv = "autoupdate_aktiv";
        public const string KeyAutoUpdateUhrzeit = "autoupdate_uhrzeit";
        public const string KeyAutoUpdateWochentag = "autoupdate_wochentag";
        public const string KeyDynDnsAktiv = "dyndns_aktiv";
        public const string KeyDynDnsDomain = "dyndns_domain";
        public const string KeyDynDnsPassword = "dyndns_password";
        public const string KeyDynDnsUser = "dyndns_user";
        public const string KeyDynDnsUrl = "dyndns_url";
        public const string KeyEmailAbsender = "email_absender";
        public const string KeySmtpUser = "email_smtpuser";
        public const string KeySmtpServer = "email_smtpserver";
        public const string KeySmtpPassword = "email_smtppassword";
        public const string KeySmtpPort = "email_smtpport";
        public const string KeySmtpSsl = "email_smtpssl";
        public const string KeyEmailSystemAbsender = "email_systemabsender";
        public const string KeyEmailSystemEmpfaenger = "email_systemempfaenger";
        public const string KeyLetsEncryptAktiv = "le_aktiv";
        public const string KeyLetsEncryptDomain = "le_domain";
        public const string KeyLetsEncryptEmail = "le_email";
        public const string KeyLetsEncryptP12Kennwort = "le_p12password";
        public const string KeyLetsEncryptUhrzeit = "le_uhrzeit";
        public const string KeyLetsEncryptPort = "le_port";
        public const string KeyLetsEncryptTestumgebung = "le_test";
        public const string KeyLetsEncryptTosAkzeptiert = "le_tos";

        /// <summary>
        /// When the default data folder check fails, ModulSetup puts the value stored under this
        /// key into its error message.
        /// </summary>
        public const string KeyStandardDbId = "db_standarddb";
        public const string KeyDorbenexAutoSyncDisabled = "db_agentaautosyncdisabled";

        public const string Key2FaktorKupo = "auth_2faktorkupo";
        public const string Key2FaktorBenutzer = "auth_2faktorusers";
        public const string KeyFailedLoginCount = "failedlogincount";
        public const string KeyFailedLoginAt = "failedloginat";
    }
}
