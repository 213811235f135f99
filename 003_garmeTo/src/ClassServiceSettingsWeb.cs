/*
 * Builds a flat key/value record of the service settings for a web client and writes client-edited
 * values back into the service settings. The constructor that takes the service copies each
 * GUI-visible property, renames password fields with a "_sec" suffix and blanks their values, and
 * adds the database data path. It then appends read-only "_info" fields for version, licence and
 * certificate state, plus the list of fields that need a restart. saveToSettings reverses the
 * "_sec" renaming and writes matching values back. The two getFull methods merge fields present in
 * this record over a base configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace garmeTo {

    /// <summary>
    /// User "injection proof" settings class for web api
    /// </summary>
    [Serializable()]
    public class ClassServiceSettingsWeb : ClassDbRecord {

        /// <summary>
        /// Reads every value once, so the record is a snapshot of the service state at construction
        /// time.
        /// </summary>
        public ClassServiceSettingsWeb(ClassService service) {
            X509Certificate2 cert;
            bool certOk;
            bool certIsBound;
            bool certDomainMatch;

            int apsLizenz;
            ModulDatenordner.typTouch touchLizenz;

            List<string> restartFeldNamen = new List<string>();

            ClassServiceEinstellungen settings = service.actSystemPreferences;
            foreach (ClassServiceProperty eigenschaft in settings.actProperties.Values) {
                if (eigenschaft.sichtbarInGui) {
                    object wert = eigenschaft.Get();
                    string id = eigenschaft.IDPreference;
                    // Password values are never sent out; the key becomes, for example, "x_sec"
                    // with a null value, so that saveToSettings can map it back to "x".
                    if (eigenschaft.kennwortFeld) {
                        id += "_sec";
                        wert = null;
                    }
                    this.setValue(id, wert);
                    // A field counts as needing a restart if any of the three level flags is set;
                    // the collected keys are published as neustartfelder_info.
                    if ((eigenschaft.neustartLevel & (ServiceNeustartLevel.lvl1 | ServiceNeustartLevel.lvl2 | ServiceNeustartLevel.lvl3)) != 0) restartFeldNamen.Add(id);
                }
            }
            // The data path is not a regular property, so it is stored separately and always
            // listed as needing a restart.
            this.setValue("sqlanmeldung_datapath", settings.getDatenbank("")?.datapath);
            restartFeldNamen.Add("sqlanmeldung_datapath");
            // A suggestion from the registry is added only when no database is configured or its
            // path is empty.
            if (String.IsNullOrEmpty(settings.getDatenbank("")?.datapath)) this.setValue("sqlanmeldung_datapath_sug", ModulImport.getLetztenDatenordnerAusRegistry());

            //include service-side information, which shouldn't be set by the client:
            try {
                // Result blocks until the terms URI has been fetched; any exception stores a fixed
                // fallback value instead.
                this.setValue("letsencrypt_toslink_info", ClassLetsEncryptClient.getTosUri().Result.AbsoluteUri);
            } catch (Exception) {
                this.setValue("letsencrypt_tosLink_info", @"https://community.letsencrypt.org/tos");
            }

            this.setValue("service_version_info", ModulSystem.getAppVersion(true));

            ModulDatenordner.getLizenzInfos(service.actLizenz, out apsLizenz, out touchLizenz);
            this.setValue("lizenz_kundennummer", service.getLizenzKundennummer());
            this.setValue("lizenz_seriennummer", service.getLizenzSeriennummer());
            this.setValue("lizenz_aps_info", apsLizenz);
            this.setValue("lizenz_typ_info", touchLizenz);


            // The casts require porthttps to be an int and domainextern to be a string or null;
            // otherwise they throw InvalidCastException.
            cert = ModulZertifikate.getAktuellesZertifikat((int)settings.getPreference("porthttps"), (string)settings.getPreference("domainextern"), out certOk, out certIsBound, out certDomainMatch, false, null);
            this.setValue("zertifikat_gueltig_info", certOk);
            this.setValue("zertifikat_gebunden_info", certIsBound);
            this.setValue("zertifikat_domainPasst_info", certDomainMatch);
            // Keeps only the "cn" and "c" parts of the issuer as returned by sortAndFilter and
            // joins them with ", ".
            this.setValue("zertifikat_aussteller_info", ModulString.stringsVerketten(", ", ModulCollections.sortAndFilter<string, string>(ModulZertifikate.getIssuerParts(cert?.Issuer), new string[] { "cn", "c" }).Values.ToArray()));
            this.setValue("zertifikat_gueltigbis_info", cert?.NotAfter);
            // Sends an empty array rather than null when no certificate was found.
            this.setValue("zertifikat_domains_info", cert!=null ? ModulZertifikate.getDomains(cert).ToArray() : new string[] {});

            this.setValue("neustartfelder_info", restartFeldNamen.ToArray());
        }

        protected ClassServiceSettingsWeb(System.Runtime.Serialization.SerializationInfo serializationInfo, System.Runtime.Serialization.StreamingContext streamingContext) : base(serializationInfo, streamingContext) {
           
        }

        /// <summary>
        /// Copies every key of the given record, including "_sec" and "_info" keys, without any
        /// filtering.
        /// </summary>
        public ClassServiceSettingsWeb(ClassDbRecord dbRecord) {
            foreach (string key in dbRecord._Dictionary.Keys) {
                setValue(key, dbRecord.getValue(key));
            }
        }

        public void saveToSettings(ClassServiceEinstellungen settings) {
            foreach (string key in this._Dictionary.Keys) {
                // Strips the suffix so that, for example, "dyndns_password_sec" writes to the
                // property "dyndns_password".
                string feldname = key.EndsWith("_sec") ? key.Substring(0, key.Length - 4) : key;
                object value;

                switch (feldname) {
                    // Saves a login built from the new path and the ID of the current database;
                    // continue skips the property assignment below.
                    case "sqlanmeldung_datapath":
                    //because it's the only of these values, you can set via GUI and isn't a regular property
                    ClassDbAnmeldung dbAnmeldung = new ClassDbAnmeldung(ModulDatentypen.nzStr(this.getValue("sqlanmeldung_datapath")), ClassDbAnmeldung.typAnmeldung.normal, settings.getDatenbank("")?.ID);
                    settings.saveDb(dbAnmeldung, true);
                    continue;
                    case "admin_kennwort":
                        // The admin password is stored as a SHA-512 hash of the submitted text,
                        // never as plain text.
                        value = ModulString.sha512HashBerechnen(ModulDatentypen.nzStr(this.getValue(key)));
                        break;
                    default:
                        value = this.getValue(key);
                        break;
                }
                // Keys without a matching property are ignored silently, which drops the "_info"
                // and "_sug" fields.
                if (settings.actProperties.ContainsKey(feldname)) {
                    settings.actProperties[feldname].Set(value);
                }
            }
        }

        public ClassEMailEinstellungen getFullEmailSettings(ClassEMailEinstellungen baseSettings) {
            // Assignments go to the copy made by kopie, so the caller's settings object is not
            // changed here.
            baseSettings = baseSettings.kopie();
            if (this.existFeld("email_absender")) baseSettings.actEMailAbsender = ModulDatentypen.nzStr(this.getValue("email_absender"));
            if (this.existFeld("email_smtpserver")) baseSettings.actSMTPHost = ModulDatentypen.nzStr(this.getValue("email_smtpserver"));
            if (this.existFeld("email_smtpuser")) baseSettings.actSMTPBenutzer = ModulDatentypen.nzStr(this.getValue("email_smtpuser"));
            if (this.existFeld("email_smtppassword_sec")) baseSettings.actSMTPKennwort = ModulDatentypen.nzStr(this.getValue("email_smtppassword_sec")); //must often be available, to see if the updated password is actually enough to connect...
            if (this.existFeld("email_smtpport")) baseSettings.actSMTPPort = ModulDatentypen.nzInt(this.getValue("email_smtpport"));
            if (this.existFeld("email_smtpssl")) baseSettings.actSMTPSSL = ModulDatentypen.nzBool(this.getValue("email_smtpssl"));
            return baseSettings;
        }

        public void getFullDynDnsSettings(ClassServiceEinstellungen baseSettings, out string domain, out string user, out string password, out string url) {
            if (this.existFeld("dyndns_user")) user = ModulDatentypen.nzStr(this.getValue("dyndns_user")); else user = (string)baseSettings.getPreference("dyndns_user");
            // The fallback reads the stored preference by its name without "_sec".
            if (this.existFeld("dyndns_password_sec")) password = ModulDatentypen.nzStr(this.getValue("dyndns_password_sec")); else password = (string)baseSettings.getPreference("dyndns_password");           
            // The domain comes first from dyndns_domain, then from domainextern, and otherwise
            // from the stored dyndns_domain preference.
            if (this.existFeld("dyndns_domain")) domain = ModulDatentypen.nzStr(this.getValue("dyndns_domain")); else if (this.existFeld("domainextern")) domain = ModulDatentypen.nzStr(this.getValue("domainextern")); else domain = (string)baseSettings.getPreference("dyndns_domain");
            if (this.existFeld("dyndns_url")) url = ModulDatentypen.nzStr(this.getValue("dyndns_url")); else url = (string)baseSettings.getPreference("dyndns_url");            
        }
    }
}
