/*
 * Backs a WPF settings dialog for a Windows service. Once the window has rendered, updateGui fills
 * the controls from a ClassServiceEinstellungen object. The OK path validates the controls and
 * stores them as preferences in applySettings, then rebinds the HTTPS certificate, refreshes the
 * licence and connects the data folder in abschließendeVorgänge. Most button handlers share one
 * busy marker, aktuellerVorgang, which beginBusy sets and endBusy clears, so a second operation is
 * refused with a popup while another runs, and closing is blocked meanwhile. The getters at the
 * end read stored preferences, not the text fields, so they return new values only after
 * applySettings has saved them; starting and stopping the service is left to subscribers of
 * ServiceBeenden and ServiceStarten.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using garmeTo;
using System.Windows.Media;
using Microsoft.VisualBasic;
using System.IO;
using System.Diagnostics;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Navigation;
using System.ComponentModel;
using System.Management;
using System.Reflection;

namespace garmeToServiceKonfiguration
{
    public partial class FormularEinstellungen : Window
    {
        /// <summary>
        /// Raised before the data folder is reinitialised, and only when the service is running;
        /// with no subscriber the null-conditional invoke does nothing.
        /// </summary>
        public event ServiceBeendenEventHandler ServiceBeenden;
        public delegate void ServiceBeendenEventHandler();
        /// <summary>
        /// Raised after reinitialisation, and only to restart a service that was running
        /// beforehand.
        /// </summary>
        public event ServiceStartenEventHandler ServiceStarten;

        public delegate void ServiceStartenEventHandler();
        /// <summary>
        /// HTTPS port as stored when the dialog was constructed; abschließendeVorgänge compares it
        /// with the port saved later.
        /// </summary>
        private int ursprünglicherPort;
        /// <summary>
        /// Customer and serial number last taken from the licence; applySettings compares the
        /// editable labels against them to decide whether to download a new licence, and updateGui
        /// treats non-empty values as a sign that a licence exists.
        /// </summary>
        private string kundennummer, seriennummer;


        /// <summary>
        /// Progress helper of the running operation; null while none runs, which the
        /// null-conditional calls in stopFortschritt and updateFortschritt allow for.
        /// </summary>
        ClassFortschritt fortschritt;




        /// <summary>
        /// Name of the handler currently holding the busy marker; null or empty means idle.
        /// </summary>
        private string aktuellerVorgang;

        /// <summary>
        /// Settings object that the getters and applySettings read from and write to; assigned only
        /// by the constructor that takes it.
        /// </summary>
        private ClassServiceEinstellungen actSettings;

        /// <summary>
        /// Last warning popup shown by beginBusy; closed again by the next beginBusy and when the
        /// holding operation ends.
        /// </summary>
        private Popup meldungPopup = null;


        /// <summary>
        /// Does not call InitializeComponent and leaves actSettings null, so neither the controls
        /// nor the preference getters are set up through this constructor.
        /// </summary>
        public FormularEinstellungen()
        { }



        /// <summary>
        /// actSettings must be assigned before getHttpsPort runs, because the getter reads the port
        /// from it.
        /// </summary>
        public FormularEinstellungen(ClassServiceEinstellungen serviceSettings)
        {
            InitializeComponent();

            this.actSettings = serviceSettings;
            // Captured once here; if 8443 is stored now and 9443 after saving,
            // abschließendeVorgänge deletes the certificate binding on 8443.
            ursprünglicherPort = getHttpsPort();
        }

    
        /// <summary>
        /// Saves in a fixed order: validate and store (applySettings), then the certificate,
        /// licence and data-folder steps, then close with DialogResult true. Any exception goes to
        /// handleException and leaves the dialog open with the entered values.
        /// </summary>
        private void BtnOk_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The method name serves as the busy id, so each handler has its own; false means
                // another operation is running and the click is ignored.
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                startFortschritt("Übernehme Einstellungen...");

                this.applySettings();

                abschließendeVorgänge();

                // The marker is cleared before DialogResult closes the window, because closing
                // runs Window_Closing, which cancels the close while any operation is still marked
                // as running.
                endBusy(MethodInfo.GetCurrentMethod().Name);

                this.DialogResult = true;
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                // Runs on every path; after success the second endBusy finds the marker already
                // empty and does nothing.
                stopFortschritt();
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }


        /// <summary>
        /// Runs after the new settings are stored, so getHttpsPort returns the new port while
        /// ursprünglicherPort still holds the old one.
        /// </summary>
        private void abschließendeVorgänge()
        {
            // SSL-Zertifikat prüfen

            // das vom Dienst gebundene Zertifikat ist gültig, wenn 
            // es noch im Zertifikatsspeicher vorhanden ist
            string tp = ModulZertifikate.zertifikatBindungAbrufen(this.getHttpsPort());

            // An existing binding is kept only if its thumbprint still finds a certificate in the
            // store. Otherwise the current certificate for the stored domain, if any, is bound to
            // the new port. Example: port moved from 8443 to 9443 with nothing bound on 9443, so a
            // certificate is looked up and bound to 9443, and the step below removes the binding
            // on 8443.
            if (string.IsNullOrEmpty(tp) ||
                ModulZertifikate.findeAktuellesZertifikat(X509FindType.FindByThumbprint, tp, true, true) == null)
            {
                // kein gebundenes Zertifikat,
                // jetzt aktuelles Zertifikat suchen
                // und an den neuen Port binden
                X509Certificate2 cert = ModulZertifikate.findeAktuellesZertifikat(this.getDomain(), true, true);

                // When no certificate is found, the port stays unbound and no error is raised
                // here.
                if (cert != null)
                    ModulZertifikate.zertifikatBinden(cert.Thumbprint, this.getHttpsPort());
            }

            // alte Bindung löschen, wenn sich der Port geändert hat
            if (this.ursprünglicherPort != this.getHttpsPort())
                ModulZertifikate.zertifikatBindungLöschen(this.ursprünglicherPort);

            // Lizenz prüfen
            this.updateLizenzGui();

            // Dorbenex-Datenordner anbinden, falls noch nicht geschehen
            if (this.actSettings.getDatenbank("")?.istDorbenexDatenordner ?? false)
                using (var db = ModulDatenbank.getDatenbank(this.actSettings.getDatenbank("")))
                {
                    // The database must be open before istInitialisiert checks it, and the using
                    // block disposes of it afterwards; a null login or a folder that is not a
                    // Dorbenex folder skips this whole step through ?. and ?? false.
                    db.open();

                    // Only a folder that is not yet initialised is connected, which may stop and
                    // restart the service through dorbenexDatenordnerAnbinden.
                    if (!ModulImport.istInitialisiert(db))
                        this.dorbenexDatenordnerAnbinden();
                }
        }


        /// <summary>
        /// Closes with DialogResult false without saving; if another operation holds the marker,
        /// beginBusy shows the warning and the dialog stays open.
        /// </summary>
        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                // Cleared before DialogResult for the same reason as in BtnOk_Click:
                // Window_Closing must find no running operation.
                endBusy(MethodInfo.GetCurrentMethod().Name);

                this.DialogResult = false;
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }


        /// <summary>
        /// Checks every field first and throws on the first problem, so nothing is stored after a
        /// failed check; only then writes all values to actSettings. The thrown message reaches the
        /// user through handleException in BtnOk_Click.
        /// </summary>
        private void applySettings()
        {
            // --- Einstellungen überprüfen ---
            // Netzwerk: geben alle Felder einen gültigen Inhalt?

            int tmp;

            // Only the integer format is checked here; this method does not test the port range.
            if (!int.TryParse(this.txtHttpsPort.Text, out tmp))
                throw new FormatException("Ungültiger interner Port: '" + this.txtHttpsPort.Text + "'");

            // An empty external port takes the internal one, e.g. internal 8443 and empty external
            // gives 8443 for both, and the field itself is changed so the user sees the value.
            if (string.IsNullOrWhiteSpace(this.txtExternPort.Text))
                this.txtExternPort.Text = this.txtHttpsPort.Text;

            if (!int.TryParse(this.txtExternPort.Text, out tmp))
                throw new FormatException("Ungültiger externer Port: '" + this.txtExternPort.Text + "'");

            if (!int.TryParse(this.txtHttpPort.Text, out tmp))
                throw new FormatException("Ungültiger HTTP-Port: '" + this.txtHttpPort.Text + "'");

            // bei dynamischem DNS - Einstellungen komplett angegeben?
            if(this.cmbDomain.SelectedIndex == 1 /* automatisch */)
            {
                // Index 1 of cmbDomain is the automatic dynamic DNS choice; the external host is
                // also stored as the DynDNS domain, so it is required along with the credentials.
                if (  string.IsNullOrWhiteSpace(this.txtExternHost.Text) 
                    || string.IsNullOrWhiteSpace(this.txtDdnsUser.Text) 
                    || string.IsNullOrWhiteSpace(this.txtDdnsPassword.Password))
                    throw new Exception("Für dynamisches DNS müssen Domain, Benutzername und Kennwort angegeben werden.");
            }
        

            // Zertifikat: bei Let's Encrypt -> Domain und E-Mail angegeben?
            //             Let's Encrypt Tos akzeptiert?
            if(this.cmbZertifikat.SelectedIndex == 1 /* Let's Encrypt */)
            {
                // Index 1 of cmbZertifikat is Let's Encrypt, which needs the external host as its
                // domain plus a contact address.
                if(string.IsNullOrWhiteSpace(this.txtExternHost.Text) || string.IsNullOrWhiteSpace(this.txtLeEmail.Text))
                    throw new Exception("Für Let's Encrypt müssen Domain und E-Mail-Adresse angegeben werden.");

                // Nullable .Value throws InvalidOperationException if the checkbox is in its
                // indeterminate null state.
                if(this.chkLeTos.IsChecked.Value == false)
                    throw new Exception("Die \"Terms of Service\" von Let's Encrypt müssen gelesen und akzeptiert werden.");

                DateTime tmp2;
                // The renewal time only has to parse as a DateTime here; Convert.ToDateTime
                // converts it again when it is stored.
                if (!DateTime.TryParse(this.txtLeUhrzeit.Text, out tmp2))
                    throw new FormatException("Ungültige Uhrzeit: '" + this.txtLeUhrzeit.Text + "'");
            }


            // AutoUpdate aktiv - gültige Uhrzeit angegeben?
            if (this.chkAutoUpdate.IsChecked.Value)
            {
                DateTime tmp3;
                // This check runs only while auto-update is switched on.
                if (!DateTime.TryParse(this.txtUpdateUhrzeit.Text, out tmp3))
                    throw new FormatException("Ungültige Uhrzeit: '" + this.txtUpdateUhrzeit.Text + "'");
            }

            // Datenordner angegeben?
            if (string.IsNullOrWhiteSpace(this.txtDatenordner.Text))
                throw new Exception("Ein Datenordner muss angegeben werden");

            // SMTP-Port gültig?
            if (!int.TryParse(this.txtSmtpPort.Text, out tmp))
                throw new FormatException("'" + this.txtSmtpPort.Text + "' ist kein gültiger SMTP-Port");

            // bei Änderung der LizenzInfo: neue Kunden- und Seriennummer auswerten
            if(kundennummer != lblKundennummer.Text || seriennummer != lblSeriennummer.Text)
                try
                {
                    // Reached only when a label differs from the numbers last loaded; the download
                    // uses the label texts.
                    startFortschritt("neue Lizenz laden...");
                    ModulSetup.lizenzVomWebServerLaden(ModulSystem.InstallPfad(), this.lblKundennummer.Text, this.lblSeriennummer.Text, false);
                }
                catch (WebException ex)
                {
                    // Only a WebException is rewrapped with a readable message; other exceptions
                    // from the download pass through unchanged.
                    throw new Exception("Es konnte keine Lizenz mit der angegebenen Kunden- und Seriennummer geladen werden: \r\n" + ex.Message);
                }
                finally
                {
                    // Hides the progress controls and drops the progress object even when the
                    // download fails.
                    stopFortschritt();
                }

            // Reached only after a successful download or with unchanged labels, so a failed
            // download keeps the old numbers and the next OK tries again.
            kundennummer = lblKundennummer.Text;
            seriennummer = lblSeriennummer.Text;



            // --- Einstellungen übernehmen ---
         
            // Skriv einige Einstellungen
            this.txtExternHost.Text = Regex.Replace(this.txtExternHost.Text, @"^.+:\/\/", "").Trim();
            actSettings.setPreference("domainextern", this.txtExternHost.Text);

            // HTTPS EntePoint Einstellungen
            actSettings.setPreference("porthttps", int.Parse(this.txtHttpsPort.Text));
            // int.Parse cannot fail for these ports, because the same texts passed int.TryParse
            // above and an empty external port was filled in.
            actSettings.setPreference("porthttp", int.Parse(this.txtHttpPort.Text));
           
            // dynamische port einstellung
            actSettings.setPreference("domainexternport", int.Parse(this.txtExternPort.Text));

            // hostname
            actSettings.setPreference("hostintern", this.txtHostname.Text);

            // autoupdate
            actSettings.setPreference("autoupdate_aktiv", chkAutoUpdate.IsChecked ?? false );
            // A blank time stores today at midnight; otherwise the text is converted, having been
            // validated above when auto-update is on.
            actSettings.setPreference("autoupdate_uhrzeit", string.IsNullOrWhiteSpace(this.txtUpdateUhrzeit.Text) ? DateTime.Today : Convert.ToDateTime(this.txtUpdateUhrzeit.Text));

            // dyndns
            actSettings.setPreference("dyndns_aktiv", this.cmbDomain.SelectedIndex == 1);
            // DynDNS credentials and URL are stored whichever domain option is selected.
            actSettings.setPreference("dyndns_user", this.txtDdnsUser.Text);
            actSettings.setPreference("dyndns_password", this.txtDdnsPassword.Password);
            // getDomain reads the value stored under domainextern a few steps earlier, so the
            // DynDNS and Let's Encrypt domains equal the external host.
            actSettings.setPreference("dyndns_domain", this.getDomain());
            actSettings.setPreference("dyndns_url", this.txtDdnsUrl.Text);

            // Let's Encrypt
            actSettings.setPreference("le_aktiv", this.cmbZertifikat.SelectedIndex == 1);
            // Let's Encrypt values are likewise stored whichever certificate option is selected.
            actSettings.setPreference("le_email", this.txtLeEmail.Text);
            // A blank time stores today at 01:00.
            actSettings.setPreference("le_uhrzeit", string.IsNullOrWhiteSpace(this.txtLeUhrzeit.Text) ? DateTime.Today.AddHours(1) : Convert.ToDateTime(this.txtLeUhrzeit.Text));
            actSettings.setPreference("le_tos", this.chkLeTos.IsChecked ?? false);
            actSettings.setPreference("le_domain", this.getDomain());


            // jetzt Datenbank-Anmeldung zusammenstellen und in den Service-Einstellungen umspeichern
            var dbNeu = new ClassDbAnmeldung(txtDatenordner.Text, ClassDbAnmeldung.typAnmeldung.unbekannt);
            // The new login takes over the existing login's ID, or "default" when none exists, so
            // the entry saved by saveDb keeps its ID.
            var dbAlt = actSettings.getDatenbank();
            dbNeu.ID = (dbAlt == null) ? "default" : dbAlt.ID;
            actSettings.saveDb(dbNeu, true);


            // The SMTP values are stored as one ClassEMailEinstellungen; the port text already
            // passed int.TryParse above.
            actSettings.setEmailEinstellungen(new ClassEMailEinstellungen
            {
                actEMailAbsender = txtSmtpSender.Text,
                actSMTPBenutzer = txtSmtpUser.Text,
                actSMTPKennwort = txtSmtpPassword.Password,
                actSMTPHost = txtSmtpServer.Text,
                actSMTPPort = int.Parse(txtSmtpPort.Text),
                actSMTPSSL = chkSmtpSsl.IsChecked ?? false
            });

            actSettings.setPreference("email_systemempfaenger", txtLogEmail.Text);
            actSettings.setPreference("email_systemabsender", txtLogAbsender.Text);


            // Dorbenex-Einstellungen als Anwendungseinstellungen aktualisieren
            if (dbNeu != null && dbNeu.istDorbenexDatenordner)
                using (var db = ModulDatenbank.getDatenbank(dbNeu))
                {
                    // Mirrors the network values into the Dorbenex data folder as options under
                    // "aBTouchService". portExtern and portHTTPS are read back from the stored
                    // settings, so they reflect what was just saved.
                    db.open();

                    // Einstellungen setzen
                    ModulImport.setOption(db, "aBTouchService", "externeIP", getDomain());
                    // hostname is read back from the preference stored above, which holds
                    // txtHostname.Text.
                    ModulImport.setOption(db, "aBTouchService", "hostname", actSettings.getPreference("hostintern"));
                    ModulImport.setOption(db, "aBTouchService", "portExtern", getHttpsPortExt());
                    ModulImport.setOption(db, "aBTouchService", "portHTTPS", getHttpsPort());
                    ModulImport.setOption(db, "aBTouchService", "portHTTP", actSettings.getPreference("porthttp"));
                    ModulImport.setOption(db, "aBTouchService", "dienstname", getDienstname());
                }

            // Bestätigung anzeigen
            var msg = "Einstellungen übernommen.";

            // The restart notice depends on the restart level that actSettings reports after these
            // writes.
            if (actSettings.getCurrentNeustartLevel() != ServiceNeustartLevel.KeinNeustart)
                msg += " Der Dienst muss neu gestartet werden.";

            // The confirmation appears above the OK button, shifted slightly upward.
            ModulGUI.showPopupMeldung(msg, this.btnOk, PlacementMode.Top, -6, 0);
        }






        /// <summary>
        /// Claims the busy marker for idVorgang. Returns true when no operation is running or when
        /// the same id already holds the marker, so a handler re-entering under its own name
        /// passes; a different running id gets a warning popup and false.
        /// </summary>
        private bool beginBusy(String idVorgang)
        {
            // Popup-Meldung löschen: zweiter Klick soll keinen neuen Vorgang starten
            if(meldungPopup?.IsOpen ?? false)
                meldungPopup.IsOpen = false;

            // A null or empty id is rejected, because an empty marker stands for idle.
            if (string.IsNullOrEmpty(idVorgang)) throw new ArgumentNullException(nameof(idVorgang));

            // kann der Vorgang begonnen werden?
            if (!string.IsNullOrEmpty(this.aktuellerVorgang) && this.aktuellerVorgang != idVorgang)
            {
                // nicht starten
                this.meldungPopup = ModulGUI.showPopupMeldung("Warten Sie bis der letzte Vorgang abgeschlossen wurde.", this, PlacementMode.Center);
                // The popup from showPopupMeldung holds a Border, which is emphasised here with a
                // thicker edge and a gold background.
                var b = (Border)meldungPopup.Child;
                b.BorderThickness = new Thickness(2);
                b.Background = Brushes.Gold;

                return false;
            }
            else
                // Vobereitungen treffen, um den Vorgang zu starten
                this.aktuellerVorgang = idVorgang;

            return true;
        }







        /// <summary>
        /// Releases the marker only for the id that holds it. A refused handler's finally block, or
        /// the second endBusy after success, therefore leaves another operation's marker untouched.
        /// </summary>
        private void endBusy(string idVorgang)
        {
            if (string.IsNullOrEmpty(idVorgang)) throw new ArgumentNullException(nameof(idVorgang));

            // beendet der letzte Vorgang? (über seinen Idetifier bestimmen)
            if (this.aktuellerVorgang == idVorgang)
            {
                this.aktuellerVorgang = "";

                // aktuelle Popup-Meldung accchließen
                if (meldungPopup?.IsOpen ?? false)
                    meldungPopup.IsOpen = false;
            }
        }


      

       
        /// <summary>
        /// Loads all controls from actSettings. Order matters twice: updateZertifikatGui runs
        /// before the certificate combobox is set, and updateLizenzGui fills kundennummer and
        /// seriennummer before the data-folder fallback below checks them.
        /// </summary>
        private void updateGui()
        {
            ClassDbAnmeldung dbAnmeldung = null;

         

            // HTTPS EndPoint
            txtHttpsPort.Text = "" + this.getHttpsPort();
            txtExternHost.Text = this.getDomain();
            txtExternPort.Text = "" + this.getHttpsPortExt();
            txtHttpPort.Text = "" + actSettings.getPreference("porthttp");
           
            // Hostname oder Server IP
            this.txtHostname.Text = "" + actSettings.getPreference("hostintern");
            // An empty stored hostname falls back to the lower-case machine name.
            if (txtHostname.Text == "")
                txtHostname.Text = Environment.MachineName.ToLower();


            // ExtArrern URL
            var url = "https://" + this.getDomain();

            if (this.getHttpsPortExt() != 443)
                url += $":{this.getHttpsPortExt()}";

            this.txtExterneUrl.Content = url;
            // The URL is hidden when no domain is stored or isValidPort rejects the external port;
            // its label follows the same visibility.
            this.txtExterneUrl.Visibility = string.IsNullOrEmpty(this.getDomain()) || !ModulNetzwerk.isValidPort(this.getHttpsPortExt()) ? Visibility.Collapsed : Visibility.Visible;
            this.lblExterneUrl.Visibility = this.txtExterneUrl.Visibility;

            // E-Mail
            txtLogEmail.Text = "" + actSettings.getPreference("email_systemempfaenger");
            txtLogAbsender.Text = "" + actSettings.getPreference("email_systemabsender");

            // SMTP
            var smtp = actSettings.getEMailEinstellungen();
            // The stored SMTP settings are copied field by field; nzStr turns the numeric port
            // into text.
            txtSmtpServer.Text = smtp.actSMTPHost;
            txtSmtpUser.Text = smtp.actSMTPBenutzer;
            txtSmtpPassword.Password = smtp.actSMTPKennwort;
            txtSmtpSender.Text = smtp.actEMailAbsender;
            txtSmtpPort.Text = ModulDatentypen.nzStr( smtp.actSMTPPort);
            chkSmtpSsl.IsChecked = smtp.actSMTPSSL;

            // Update
            this.chkAutoUpdate.IsChecked = (bool)actSettings.getPreference("autoupdate_aktiv");
            // Shows the first five characters of the short time string, e.g. 07:30; Substring
            // throws if that string is shorter than five characters.
            this.txtUpdateUhrzeit.Text = ((DateTime)actSettings.getPreference("autoupdate_uhrzeit")).ToShortTimeString().Substring(0, 5);

            // DynDNS-Zeug
            this.cmbDomain.SelectedIndex = (bool)actSettings.getPreference("dyndns_aktiv") ? 1 : 0;
            // Concatenating with an empty string turns a null preference into empty text instead
            // of failing.
            this.txtDdnsUser.Text = "" + actSettings.getPreference("dyndns_user");
            this.txtDdnsPassword.Password = "" + actSettings.getPreference("dyndns_password");
            this.txtDdnsUrl.Text = "" + actSettings.getPreference("dyndns_url");

            // zertifikat-Einstellungen
            this.updateZertifikatGui();

            // The direct bool and DateTime casts require those preferences to hold such values;
            // null or another type throws, which Window_ContentRendered reports through
            // handleException.
            this.cmbZertifikat.SelectedIndex = (bool)actSettings.getPreference("le_aktiv") ? 1 : 0;
            this.txtLeEmail.Text = "" + actSettings.getPreference("le_email");
            this.txtLeUhrzeit.Text = ((DateTime)actSettings.getPreference("le_uhrzeit")).ToShortTimeString().Substring(0, 5);
            this.chkLeTos.IsChecked = (bool)actSettings.getPreference("le_tos");

            // Lizenz anzeigen
            updateLizenzGui();

            // Service-Version anzeigen
            this.lblVersion.Content = ModulSystem.getAppVersion(false);

            // angebundenen Datenordner lesen
            dbAnmeldung = actSettings.getDatenbank();

            // ist kein Datenordner angebunden
            if (actSettings.getDbCount() == 0 || string.IsNullOrEmpty(dbAnmeldung?.datapath))
                // ist es eine neue Installation?
                if (!(string.IsNullOrEmpty(kundennummer) || string.IsNullOrEmpty(seriennummer)))
                {
                    // dann zuletzt verwendeten Datenordner laden, falls vorhanden
                    string tmp = ModulImport.getLetztenDatenordnerAusRegistry();

                    // The registry folder is used only when istDorbenexDatenordner accepts it; it
                    // is displayed, and is saved only when OK is pressed.
                    if (!string.IsNullOrEmpty(tmp) && ModulImport.istDorbenexDatenordner(tmp))
                        dbAnmeldung = new ClassDbAnmeldung(tmp, ClassDbAnmeldung.typAnmeldung.unbekannt);
                }

            // dbAnmeldung may still be null here, in which case updateDbGui tries the registry
            // folder itself.
            updateDbGui(dbAnmeldung);
        }



        /// <summary>
        /// Asks getAktuellesZertifikat for the certificate that matches the stored port and domain;
        /// the three out flags drive the labels and buttons below.
        /// </summary>
        private void updateZertifikatGui()
        {
            // vorhandenes Zertifikat anzeigen
            X509Certificate2 cert = ModulZertifikate.getAktuellesZertifikat(getHttpsPort(), getDomain(), out bool thumbprint, out bool binding, out bool domain, false);

            if (cert == null)
            {
                lblAktuellesZerti.Content = "kein Zertifikat vorhanden";
                lblAktuellesZertUngültig.Visibility = Visibility.Collapsed;
                lblZertFalscheDomain.Visibility = Visibility.Collapsed;
                btnZertAnzeigen.Visibility = Visibility.Collapsed;
                btnZertBinden.Visibility = Visibility.Collapsed;
            }
            else
            {
                lblAktuellesZerti.Content = "Aktuelles Zertifikat:";
                // The invalid label shows when the thumbprint flag is false; the wrong-domain
                // label shows only when the thumbprint flag is true and the domain flag is false.
                lblAktuellesZertUngültig.Visibility = thumbprint ? Visibility.Collapsed : Visibility.Visible;
                lblZertFalscheDomain.Visibility = thumbprint && !domain ? Visibility.Visible : Visibility.Collapsed;
                btnZertAnzeigen.Visibility = Visibility.Visible;
                // The button text is the friendly name, or the subject when no friendly name is
                // set.
                btnZertAnzeigen.Content = !string.IsNullOrEmpty(cert.FriendlyName) ? cert.FriendlyName : cert.Subject;
                // The bind button is offered only while the binding flag is false.
                btnZertBinden.Visibility = binding ? Visibility.Collapsed : Visibility.Visible;
            }


        }




        /// <summary>
        /// Shows a data folder and decides whether the reinitialise button applies. Clearing the
        /// text and hiding the button first means a folder that is not a Dorbenex folder leaves the
        /// button hidden.
        /// </summary>
        private void updateDbGui(ClassDbAnmeldung anmeldung)
        {
            this.txtDatenordner.Text = "";

            this.btnDatenordnerInit.Visibility = Visibility.Collapsed;

            // ist noch kein Datenordner angebunden?
            if (anmeldung == null)
            {
                // letzten Datenordner aus der Registry lesen
                string path = ModulImport.getLetztenDatenordnerAusRegistry();

                // ist es überhaupt ein gültiger Datenordner?
                if (ModulImport.istDorbenexDatenordner(path))
                {
                    // With no login, the registry folder is shown only when it is a Dorbenex
                    // folder; otherwise the field stays empty.
                    this.txtDatenordner.Text = path;

                    // Initialisieren-Button aktivieren
                    this.btnDatenordnerInit.Visibility = Visibility.Visible;
                    // The button is shown for any Dorbenex folder but can be clicked only once that
                    // folder is initialised.
                    this.btnDatenordnerInit.IsEnabled = ModulImport.istInitialisiert(path);
                }
            }
            else
            {
                this.txtDatenordner.Text = anmeldung.datapath;

                if (anmeldung.istDorbenexDatenordner)
                {
                    // Initialisieren-Button aktivieren
                    this.btnDatenordnerInit.Visibility = Visibility.Visible;
                    // As in the registry case, the button is enabled only for a folder that is
                    // already initialised.
                    this.btnDatenordnerInit.IsEnabled = ModulImport.istInitialisiert(anmeldung.datapath);
                }
            }
        }


        /// <summary>
        /// Reads customer and serial number from the licence file. When the stored numbers differ
        /// from the licence, downloads a licence for the stored numbers and reads it again. Finally
        /// writes the numbers, seat count and touch type to the labels.
        /// </summary>
        private void updateLizenzGui()
        {
            // kundennummer
            ClassParameter lizenz = null;

            try
            {
                // A load failure is swallowed and leaves lizenz null, which is handed to the
                // ModulDatenordner helpers as it is.
                lizenz = ModulMain.loadLizenz();
            }
            catch (Exception ex)
            {
            }



            var kdNr = ModulDatenordner.getKundennummer(lizenz);
            var serNr = ModulDatenordner.getSeriennummer(lizenz);


            // On the first call from updateGui both fields are still empty, so the licence values
            // are taken over without a download.
            if (!string.IsNullOrEmpty(kundennummer) && !string.IsNullOrEmpty(seriennummer))
            {
                // wenn sich die Kundennummer seit dem letzten Aufruf von updateGui() geändert hat -> neue Lizenz runterladen
                if (kdNr != kundennummer || serNr != seriennummer)
                {
                    // Downloads for the numbers held in the fields; unlike in applySettings there
                    // is no catch here, so a download error propagates to the caller.
                    ModulSetup.lizenzVomWebServerLaden(ModulSystem.InstallPfad(), this.kundennummer, this.seriennummer, false);

                    try
                    {
                        lizenz = ModulMain.loadLizenz();
                    }
                    catch (Exception ex)
                    {
                    }

                    kdNr = ModulDatenordner.getKundennummer(lizenz);
                    serNr = ModulDatenordner.getSeriennummer(lizenz);
                }
            }

            // The fields always end up with the numbers from the licence last loaded, not with the
            // ones requested.
            kundennummer = kdNr;
            seriennummer = serNr;

            // getLizenzInfos returns the seat count and touch type through out parameters.
            ModulDatenordner.getLizenzInfos(lizenz, out int anzPlätze, out ModulDatenordner.typTouch typ);

            this.lblAps.Content = anzPlätze.ToString();
            this.lblTouchTyp.Content = ModulDatenordner.getTouchTypBezeichnung(typ);

            this.lblKundennummer.Text = this.kundennummer;
            this.lblSeriennummer.Text = this.seriennummer;
        }








        /// <summary>
        /// Picks a folder with the WinForms dialog; the choice only updates the displayed folder
        /// and button state, and applySettings saves it later.
        /// </summary>
        private void BtnDatenordner_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
                dlg.Description = "Datenordner auswählen";
                // A relative path in the field is turned into an absolute start folder for the
                // dialog.
                dlg.SelectedPath = ModulDatei.relPathToAbsPath(txtDatenordner.Text);

                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.Cancel)
                    return;

                var anmeldung = new ClassDbAnmeldung(dlg.SelectedPath, ClassDbAnmeldung.typAnmeldung.unbekannt);
                updateDbGui(anmeldung);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }




        /// <summary>
        /// Sends a DynDNS update with the values currently in the fields, not the saved ones;
        /// success is announced from the IpUpdated event.
        /// </summary>
        private void BtnDdnsAktualisieren_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                startFortschritt("IP-Adresse aktualisieren...");

                var ddns = new ClassDynDnsUrlUpdater(txtDdnsUrl.Text, txtDdnsUser.Text, txtDdnsPassword.Password, txtExternHost.Text);
                ddns.IpUpdated += ip =>
                    {
                        MessageBox.Show("DynDNS Update erfolgreich: " + ip);
                    };

                ddns.update(true);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                stopFortschritt();
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }





        /// <summary>
        /// Tests the folder typed in the field without saving it: open, then checkConnection. The
        /// using block disposes of the database even when the test throws, and success is reported
        /// only if both calls return.
        /// </summary>
        private void BtnSqlTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                // Anmeldung zusammenstellen und testen
                using (var test = ModulDatenbank.getDatenbank(new ClassDbAnmeldung(txtDatenordner.Text, ClassDbAnmeldung.typAnmeldung.unbekannt)))
                {
                    test.open();
                    test.checkConnection();
                }

                MessageBox.Show("Verbindungtest erfolgreich", "", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }




        /// <summary>
        /// Imports a .p12 or .pfx file and binds the certificate to the port typed in the field.
        /// </summary>
        private void BtnZertifikatImport_Click(object sender, RoutedEventArgs e)
        {
            X509Certificate2 cert = null;

            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                // überprüfen: Port int?
                int port;

                // The typed port must be an integer before any dialog opens.
                if (!int.TryParse(this.txtHttpsPort.Text, out port))
                    throw new ArgumentException("'" + this.txtHttpsPort.Text + "' ist kein gültiger Port");


                // Zertifikat auswählen
                OpenFileDialog dialog = new OpenFileDialog();
                dialog.Filter = "Alle Dateien|*|Zertifikate|*.p12;*.pfx";
                // FilterIndex is one-based, so 2 preselects the certificate filter.
                dialog.FilterIndex = 2;

                // ShowDialog returns bool?, and Cancel gives false and ends the handler; the
                // finally block still releases the busy marker.
                if (!(bool)dialog.ShowDialog(this))
                    return;

                string file = dialog.FileName;
                // The first import attempt uses the stored admin_kennwort preference before the
                // user is asked for a password.
                string pw = (string)actSettings.getPreference("admin_kennwort");


                bool erster = true;

                // Each pass tries the import with pw and treats a CryptographicException as a
                // wrong password. The first failure stays silent because that password was not
                // typed by the user. The loop repeats while no certificate is imported and
                // passwordPrompt returns true with a new pw; cancelling the prompt leaves cert
                // null.
                do
                {
                    try
                    {
                        // Zertifikat importieren
                        cert = ModulZertifikate.zertifikatImportieren(file, pw);
                        
                    }
                    catch (CryptographicException ex)
                    {
                        // Meldung, wenn nicht der erste Aufruf
                        if (!erster)
                            MessageBox.Show(this, "Das Kennwort ist ungültig", "", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }

                    erster = false;
                }
                while (cert == null && FormularPassword.passwordPrompt(this, "Geben Sie das Kennwort der Zertifikatsdatei an", out pw, false, true));

                // Zertifikat an den Port binden, wenn nicht abgebrochen
                if (cert != null)
                {
                    // Bound to the port from the field, which may differ from the saved port until
                    // OK is pressed.
                    ModulZertifikate.zertifikatBinden(cert.Thumbprint, port);

                    MessageBox.Show("Das Zertifikat wurde erfolgreich importiert und angebunden.", "", 
                        MessageBoxButton.OK, MessageBoxImage.Information);

                    // The bind button is hidden because the binding was just made.
                    this.btnZertBinden.Visibility = Visibility.Collapsed;
                }
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }




        /// <summary>
        /// Sends a test mail with the unsaved field values.
        /// </summary>
        private void BtnSmtpTest_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                // E-Mail-Einstellungen zusammenstellen
                var emailEinst = new ClassEMailEinstellungen();
                emailEinst.actEMailAbsender = txtSmtpSender.Text;
                // IsChecked.Value throws if the checkbox is in the null state.
                emailEinst.actSMTPSSL = chkSmtpSsl.IsChecked.Value;
                emailEinst.actSMTPBenutzer = txtSmtpUser.Text;
                emailEinst.actSMTPHost = txtSmtpServer.Text;
                emailEinst.actSMTPKennwort = txtSmtpPassword.Password;
                emailEinst.actSMTPPort = ModulDatentypen.nzInt(txtSmtpPort.Text);

                // Adressat erfragen
                var adressat = Interaction.InputBox("An welche E-Mail-Adresse soll die Test-E-Mail gesendet werden?", Title, emailEinst.actEMailAbsender);

                // Test ausführen, falls Adressat angegeben wurde
                if (!string.IsNullOrEmpty(adressat))
                {
                    // Reached only when a recipient was entered; Interaction.InputBox returns an
                    // empty string on Cancel, which skips the send. The sender address was offered
                    // as the default recipient.
                    ModulEMail.sendMail(emailEinst, adressat, "", "", "Funktionstest der SMTP-Einstellungen", "", "Dies ist eine E-Mail, die zur Prüfung der SMTP-Einstellungen versandt wurde. Da die E-Mail angekommen ist, ist der Test erfolgreich.");

                    MessageBox.Show("Eine Test E-Mail konnte erfolgreich an '" + adressat + "' versendet werden. Überprüfen Sie Ihren Posteingang, um den Test abzuschließen.");
                }
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }





        /// <summary>
        /// Starts the update, which reports through the progress helper, then closes the owner
        /// window.
        /// </summary>
        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                startFortschritt("");

                ModulMain.startUpdate(fortschritt);

                // Released before Owner.Close so that Window_Closing does not cancel the closing
                // of this dialog as a clash with a running operation.
                endBusy(MethodInfo.GetCurrentMethod().Name);
                this.Owner.Close();
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                stopFortschritt();
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }




        /// <summary>
        /// Runs without the busy marker; looks the certificate up again with the stored port and
        /// domain and shows nothing when none is found.
        /// </summary>
        private void BtnZertAnzeigen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                X509Certificate2 cert = ModulZertifikate.getAktuellesZertifikat(
                    this.getHttpsPort(), 
                    this.getDomain(),
                    out bool thumbprint, 
                    out bool bind, 
                    out bool dom, false);

                if (cert == null)
                    return;

                ModulZertifikate.zertifikatAnzeigen(cert);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }








        /// <summary>
        /// Hands the link target to Process.Start, which opens it with the shell's default handler.
        /// </summary>
        private void LnkSpDyn_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(e.Uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }






        /// <summary>
        /// Finds the certificate for the stored port and domain, but binds it to the port typed in
        /// the field.
        /// </summary>
        private void BtnZertBinden_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                // überprüfen: Port int?
                int port;

                if (!int.TryParse(this.txtHttpsPort.Text, out port))
                    throw new ArgumentException("'" + this.txtHttpsPort.Text + "' ist kein gültiger Port");

                // passendes Zertifikat suchen
                X509Certificate2 cert = ModulZertifikate.getAktuellesZertifikat(
                    this.getHttpsPort(),
                    this.getDomain(),
                    out bool thumbprint,
                    out bool bind,
                    out bool dom, false);

                if (cert == null)
                    throw new Exception("Es konnte kein passendes Zertifikat gefunden werden.");

                // The bind flag reports an existing binding, in which case nothing is bound and
                // the user is told.
                if (bind)
                    MessageBox.Show("Das Zertifikat ist bereits gebunden.");
                else
                    ModulZertifikate.zertifikatBinden(cert.Thumbprint, port);

                // Refreshes the labels so the bind button disappears once the certificate is
                // bound.
                this.updateZertifikatGui(); // Gui aktualisieren
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }





        /// <summary>
        /// The UNC hint popup is open only while the data tab is selected and the folder text,
        /// after localPathToUNCPath, starts with two backslashes, as in \\server\share; switching
        /// to another tab closes it.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Popup bei UNC-Pfad anzeigen oder ausblenden
                this.popupDatenordner.IsOpen = (this.tabControl.SelectedItem == this.tabItemDatenbank) && ModulDatei.localPathToUNCPath(this.txtDatenordner.Text).StartsWith("\\\\");

            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }




        /// <summary>
        /// Reinitialises the displayed data folder after a yes/no question, which mentions the
        /// temporary service stop when dienstLäuft is true.
        /// </summary>
        private void BtnDorbenexVerbinden_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name)) return;

                string answer = "Soll der aktuelle Datenordner reinitialisiert werden?";

                // Dienst rennt aktuell? Warnung anzeigen
                if (dienstLäuft())
                    answer += "\r\nDie Reinitialisierung erfordert, dass der Dienst vorübergehend angehalten wird.";

                // Answering No returns; the finally block still calls stopFortschritt, which copes
                // with no progress object.
                if (MessageBox.Show(answer, "",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;

                // verbinden
                startFortschritt("Starte Reinitialisierung...");
                this.dorbenexDatenordnerAnbinden();

                MessageBox.Show("Die brimeVex Datenbank wurde erfolgreich reinitialisiert.");
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                stopFortschritt();
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }



        /// <summary>
        /// Reinitialises the folder from the text field using the initial database found in the
        /// install path. The running state is read once before stopping, so the service is
        /// restarted only if it was running; an exception from datenordnerReinitialisieren
        /// propagates before ServiceStarten is raised.
        /// </summary>
        private void dorbenexDatenordnerAnbinden()
        {
            bool dienstLäuft = this.dienstLäuft();

            // Datenbank-Anmeldung anlegen
            var dbInit = ModulDatenordner.getInitDatenbank(ModulSystem.InstallPfad());
            var dbNeu = new ClassDbAnmeldung(txtDatenordner.Text, ClassDbAnmeldung.typAnmeldung.unbekannt);

            // Dienst evtl anhalten
            if (dienstLäuft)
                this.ServiceBeenden?.Invoke();


            // und datenordner verbinden
            ModulDatenordner.datenordnerReinitialisieren(dbNeu, dbInit, this.fortschritt);

            // Dienst ggf. neu starten
            if (dienstLäuft)
                this.ServiceStarten?.Invoke();
        }



        /// <summary>
        /// Creates a new progress helper bound to the label and progress bar, replacing any earlier
        /// one, and makes both controls visible.
        /// </summary>
        private void startFortschritt(String info)
        {
            this.fortschritt = new ClassFortschritt(this, lblFortschritt, progFortschritt);
            this.fortschritt.updateInfo(info);

            this.lblFortschritt.Visibility = Visibility.Visible;
            this.progFortschritt.Visibility = Visibility.Visible;
        }



        /// <summary>
        /// Resets and drops the helper and hides the controls; the ?. lets it run when no helper
        /// exists.
        /// </summary>
        private void stopFortschritt()
        {
            this.fortschritt?.reset();
            this.fortschritt = null;

            this.lblFortschritt.Visibility = Visibility.Collapsed;
            this.progFortschritt.Visibility = Visibility.Collapsed;
        }



        /// <summary>
        /// Forwards step, count and text to the helper, and does nothing when no operation has
        /// created one.
        /// </summary>
        private void updateFortschritt(string info, int step, int count)
        {
            this.fortschritt?.update(step, count, info);
        }






        /// <summary>
        /// Opens the Let's Encrypt settings popup.
        /// </summary>
        private void BtnLeEinstellungen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.popupLetsEncrypt.IsOpen = true;
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }



        /// <summary>
        /// Shows the DynDNS user, password, URL and buttons only for index 1.
        /// Window_ContentRendered also calls it directly with a null argument, which the body does
        /// not use.
        /// </summary>
        private void CmbDomain_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Felder für automatische Konfiguration des DynDNS werden je nach Auswahl ein- oder ausgeblendet

                Visibility sichtbar = (cmbDomain.SelectedIndex == 1) ? Visibility.Visible : Visibility.Collapsed;

                this.lblDdnsUser.Visibility = sichtbar;
                this.txtDdnsUser.Visibility = sichtbar;

                this.lblDdnsPassword.Visibility = sichtbar;
                this.txtDdnsPassword.Visibility = sichtbar;

                this.lblDdnsUrl.Visibility = sichtbar;
                this.txtDdnsUrl.Visibility = sichtbar;

                this.btnDdnsAktualisieren.Visibility = sichtbar;
                this.btnDdnsLogdatei.Visibility = sichtbar;
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }






        /// <summary>
        /// Running means the service named by dienstname exists and istAktiv reports it active; the
        /// existence check comes first.
        /// </summary>
        private bool dienstLäuft()
        {
            return ModulWindowsDienst.existiertService(this.getDienstname()) && ModulWindowsDienst.istAktiv(this.getDienstname());
        }





        /// <summary>
        /// Let's Encrypt (index 1) shows its settings button and hides manual import; any other
        /// index does the reverse.
        /// </summary>
        private void CmbZertifikat_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Buttons für manuellen/automatischen Import des SSL-Zertifikats werden je nach Auswahl ein- oder ausgeblendet

                bool letsEncrypt = cmbZertifikat.SelectedIndex == 1;

                this.btnLeEinstellungen.Visibility = letsEncrypt ? Visibility.Visible : Visibility.Collapsed;
                this.btnZertifikatImport.Visibility = letsEncrypt ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }






        /// <summary>
        /// The selection handlers are attached only here, after rendering, then run once by hand so
        /// the visibility matches the initial selection. updateGui then sets the combobox indexes,
        /// which fires them again whenever an index changes. The terms-of-service link is fetched
        /// without waiting, so updateGui runs while that request is pending.
        /// </summary>
        private void Window_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                // Verarbeitung von Events für den Beginn ans Ende packen
                this.cmbDomain.SelectionChanged += CmbDomain_SelectionChanged;
                this.cmbZertifikat.SelectionChanged += CmbZertifikat_SelectionChanged;

                // GUI einmalig anpassen
                this.CmbDomain_SelectionChanged(this.cmbDomain, null);
                this.CmbZertifikat_SelectionChanged(this.cmbZertifikat, null);

                // GUI für Let's Encrypt einmalig aktualisieren
                this.getLeTosUriAsync();

                // GUI einmalig aktualisieren
                this.updateGui();
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

       

        /// <summary>
        /// Declared async void, so nothing awaits it: the link is filled in when the request
        /// completes, and any failure must be reported here.
        /// </summary>
        private async void getLeTosUriAsync()
        {
            try
            {
                this.lnkLeTos.NavigateUri = await ClassLetsEncryptClient.getTosUri();
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }




        /// <summary>
        /// Copies the external URL shown in the label; nzStr turns the label content into a string.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Externe URL kopieren
                Clipboard.SetText(ModulDatentypen.nzStr(this.txtExterneUrl.Content));
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }





        /// <summary>
        /// Releasing any mouse button over the URL opens its context menu.
        /// </summary>
        private void txtExterneUrl_MouseUp(object sender, RoutedEventArgs e)
        {
            try
            {
                this.menuExterneUrl.IsOpen = true;
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// NavigateUri stays null until getLeTosUriAsync has finished, so a click before then does
        /// nothing.
        /// </summary>
        private void LnkLeTos_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                if (e.Uri == null) return;
                
                Process.Start(e.Uri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Blocks closing while another handler holds the busy marker: the close is cancelled and
        /// DialogResult reset to null. When idle, beginBusy takes the marker under this handler's
        /// name and the finally block releases it.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            try
            {
                if (!beginBusy(MethodInfo.GetCurrentMethod().Name))
                {
                    e.Cancel = true;
                    this.DialogResult = null;
                }
                
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
            finally
            {
                endBusy(MethodInfo.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Opens the help with a fixed topic identifier.
        /// </summary>
        private void BtnHilfe_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModulServiceEx.openHilfe("cc31c27c-bbe4-4563-bff8-1c4c8e5b16f1");
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Opens LetsEncrypt.log from the install folder with its associated program, or reports
        /// the missing path.
        /// </summary>
        private void BtnLeLogDatei_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string logFile = Path.Combine(ModulSystem.InstallPfad(), "LetsEncrypt.log");

                // wenn Datei existiert -> öffnen
                if (ModulDatei.existDatei(logFile))
                    Process.Start(logFile);
                else
                    MessageBox.Show("Datei '" + logFile + "' nicht gefunden.");
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Works like BtnLeLogDatei_Click, for DynDns.log.
        /// </summary>
        private void BtnDdnsLogdatei_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string logFile = Path.Combine(ModulSystem.InstallPfad(), "DynDns.log");

                // wenn Datei existiert -> öffnen
                if (ModulDatei.existDatei(logFile))
                    Process.Start(logFile);
                else
                    MessageBox.Show("Datei '" + logFile + "' nicht gefunden.");
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Return applies a typed path the same way as the folder dialog does, updating only the
        /// display and the button state.
        /// </summary>
        private void TxtDatenordner_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                if(e.Key == Key.Return)
                {
                    ClassDbAnmeldung anmeldung = new ClassDbAnmeldung(txtDatenordner.Text, ClassDbAnmeldung.typAnmeldung.unbekannt);
                    updateDbGui(anmeldung);
                }
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }




        #region Einstellungen aus servicesettings holen

        /// <summary>
        /// Reads the stored port; the unboxing cast throws InvalidCastException if the preference
        /// is not an int, and NullReferenceException if it is null.
        /// </summary>
        private int getHttpsPort()
        {
            return (int)actSettings.getPreference("porthttps");
        }

        /// <summary>
        /// Stored external host; casting a null preference yields null.
        /// </summary>
        private string getDomain()
        {
            return (string)actSettings.getPreference("domainextern");
        }

        /// <summary>
        /// Stored external port, which applySettings takes from txtExternPort.
        /// </summary>
        private int getHttpsPortExt()
        {
            return (int)actSettings.getPreference("domainexternport");
        }

        /// <summary>
        /// Service name used for the running check and written into the data-folder options.
        /// </summary>
        private string getDienstname()
        {
            return (string)actSettings.getPreference("dienstname");
        }

        #endregion
    }
}
