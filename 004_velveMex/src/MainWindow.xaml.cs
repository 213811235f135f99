using garmeTo;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using wf = System.Windows.Forms;

namespace velveMex
{
    public partial class MainWindow : Window
    {
        ClassFortschritt fortschritt;
        BackgroundWorker installer;
        bool autoStart;
        bool autoClose;
        bool quiet;

        bool systemMeldungen, istUpdate, dienstWiederStarten;
        String dienstname, installationsVerzeichnis, kundennummer, seriennummer;
        bool abgeschlossen = false;
        String nextApp, nextAppArguments, nextAppCmdLine, nextAppArgumentsCmdLine, logFile;

        public MainWindow()
        {
            InitializeComponent();

            Title = "Installation: brimeVex touch / Kundenportal";

            // quiet implies both autoClose and autoStart, so a quiet run needs no user action at
            // all.
            quiet = ModulString.getOption(ModulSystem.getCmdLine(), "quiet") == "1";
            autoClose = quiet || ModulString.getOption(ModulSystem.getCmdLine(), "autoClose") == "1";
            autoStart = quiet || ModulString.getOption(ModulSystem.getCmdLine(), "autoStart") == "1";

            // The install path comes from the command line, then the last saved path, then the
            // fixed default.
            String installpath = ModulString.getOption(ModulSystem.getCmdLine(), "installpath");
            if (String.IsNullOrEmpty(installpath))
            {
                installpath = ModulSetup.getLastInstallpfad();
            }
            if (String.IsNullOrEmpty(installpath))
            {
                installpath = @"C:\aB-touch";
            }
            txtInstallpfad.Text = installpath;

            String kundennummer = ModulString.getOption(ModulSystem.getCmdLine(), "kundennummer");
            // In quiet mode only the command line counts; saved numbers are not filled in, so
            // missing numbers stop the install at the empty check.
            if (String.IsNullOrEmpty(kundennummer) && !quiet)
            {
                kundennummer = ModulSetup.getLastKundennummer();
            }
            txtKundennummer.Text = kundennummer;

            String seriennummer = ModulString.getOption(ModulSystem.getCmdLine(), "seriennummer");
            if (String.IsNullOrEmpty(seriennummer) && !quiet)
            {
                seriennummer = ModulSetup.getLastSeriennummer();
            }
            txtSeriennummer.Text = seriennummer;

            // Acceptance comes from the command line or the registry, and this includes quiet
            // mode.
            bool agbAkzeptiert = (ModulString.getOption(ModulSystem.getCmdLine(), "agbAkzeptiert") == "1");
            if (!agbAkzeptiert)
            {
                agbAkzeptiert = ModulSetup.getLastAgbAkzeptiertRegistry();
            }
            chkAgb.IsChecked = agbAkzeptiert;

            systemMeldungen = ModulString.getOption(ModulSystem.getCmdLine(), "systemMeldungen") == "1";
            nextAppCmdLine = ModulString.getOption(ModulSystem.getCmdLine(), "nextApp");
            nextAppArgumentsCmdLine = ModulString.getOption(ModulSystem.getCmdLine(), "nextAppArguments");
            logFile = ModulString.getOption(ModulSystem.getCmdLine(), "logfile");
            // The default log name has no folder, so it is resolved against the working directory.
            if (String.IsNullOrEmpty(logFile))
            {
                logFile = "velveMex.log";
            }

            fortschritt = new ClassFortschritt(this, lblStatusbar, progressbar);
            installer = new BackgroundWorker() { WorkerSupportsCancellation = true };
            installer.DoWork += Installer_DoWork;
            // Exceptions thrown in Installer_DoWork do not reach the UI directly. They arrive as
            // e.Error in Installer_RunWorkerCompleted.
            installer.RunWorkerCompleted += this.Installer_RunWorkerCompleted;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // auf das Rendern warten bis zum ersten Aufruf, damit Sperrbildschirm sichtbar ist. Fixes #974.
            try
            {
                Version minFWVersion;
                // minFWVersion is null when no usable framework was found, which selects the
                // second message.
                if (!ModulSetup.isFrameworkInstalled(out minFWVersion))
                {
                    if (minFWVersion != null)
                    {
                        throw new System.Exception("Auf Ihrem System ist das .NET Framework " + minFWVersion.ToString() + " installiert. Bitte aktualisieren Sie das .NET Framework auf " + ModulSetup.MinDotNetVersion.ToString() + " oder höher, bevor Sie brimeVex touch / Kundenportal installieren.");
                    }
                    else
                    {
                        throw new System.Exception("Auf Ihrem System muss erst das .NET Framework " + ModulSetup.MinDotNetVersion.ToString() + " oder höher installiert werden, bevor Sie brimeVex touch / Kundenportal installieren können.");
                    }
                }
                if (autoStart)
                {
                    // With autoStart the install begins only after rendering and after the
                    // framework check has passed.
                    installationStarten(0);
                }
            }
            catch (Exception ex)
            {
                // Any failure here closes the window, including in quiet mode.
                handleException(ex);
                Close();
            }
        }

        private void Installer_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cancellation is only checked between steps. A step that has already started always
            // runs to its end.
            if (installer.CancellationPending) { e.Cancel = true; return; }
            fortschritt.updateInfo("Lade Lizenz...");

            ModulDatenordner.typTouch lizenz;
            int zugriff;
            String lizenzDatei;

            try
            {
                // The licence download gets its own message so the user checks the numbers and the
                // connection; the cause stays as the inner exception.
                lizenzDatei = ModulSetup.lizenzVomWebServerLaden(ModulSystem.InstallPfad(), kundennummer, seriennummer, quiet);
            }
            catch (Exception ex)
            {
                throw new Exception("Fehler beim Herunterladen der Lizenz. Stellen Sie sicher, dass die eingegebenen Lizenzdaten (Kunden- und Seriennummer) richtig sind und dass Sie mit dem Internet verbunden sind.\r\n\r\nFehler:\r\n" + ex.Message, ex);
            }

            if (installer.CancellationPending) { e.Cancel = true; return; }
            ModulDatenordner.getLizenzInfos(new ClassParameter(ModulDatei.loadText(lizenzDatei, "<LIZENZ-SCHLUESSEL>")), out zugriff, out lizenz);
            // typTouch.keine means the licence file holds no usable licence for these numbers.
            if (lizenz == ModulDatenordner.typTouch.keineLizenz)
            {
                throw new Exception("Es wurde keine gültige Lizenz für Kundennummer '" + kundennummer + "' und Seriennummer '" + seriennummer + "' gefunden.");
            }

            //####################################### Update-Vorbereitung #######################
            if (istUpdate)
            {
                fortschritt.updateInfo("Suche nach laufendem Dienst...");
                // The service is stopped only if it exists and is running. Only then is a restart
                // marked for the end.
                if (ModulWindowsDienst.existiertService(dienstname) && ModulWindowsDienst.istAktiv(dienstname))
                {
                    fortschritt.updateInfo("Beende Dienst...");
                    ModulWindowsDienst.dienstBeenden(dienstname);
                    dienstWiederStarten = true;
                    if (installer.CancellationPending) { e.Cancel = true; return; }
                }

                fortschritt.updateInfo("Installationsverzeichnis sichern...");
                // An old backup is removed first so the copy gives a fresh snapshot, e.g.
                // "C:\aB-touch" goes to "C:\aB-touch Backup".
                if (ModulDatei.existOrdner(installationsVerzeichnis + @" Backup"))
                {
                    ModulDatei.deleteOrdner(installationsVerzeichnis + @" Backup");
                }
                //verschieben geht nicht, weil das Programm als Server gerade ausgeführt wird.
                ModulDatei.copyOrdner(installationsVerzeichnis, installationsVerzeichnis + @" Backup", "*", true);
            }
            else
            {
                dienstWiederStarten = true; //onfalls startet der Dienst bei der Installation. um dan warten auszuschalten
            }
            
            //####################################### Update-Ende #######################

            // Programmdateien kopieren
            //#################################
            // #810 Laufende Programme Killen
            foreach(string datei in Directory.GetFiles(ModulSystem.InstallPfad(), "*.exe",  SearchOption.TopDirectoryOnly))
            {
                ModulSystem.prozessKillen(Path.Combine(installationsVerzeichnis, ModulDatei.getName(datei, @"\")));
            }

            fortschritt.updateInfo("Programmdateien kopieren...");
            // The target folder must exist before the whole source folder is copied into it.
            ModulDatei.createOrdner(installationsVerzeichnis,false);
            ModulDatei.copyOrdner(ModulSystem.InstallPfad(), installationsVerzeichnis, "*", true);
            //#################################

            //Ordner für UserData anlegen #############################
            //#################################
            ModulDatei.createOrdner(Path.Combine(installationsVerzeichnis, "aBWebApp", "userdata"), false);
            //#################################

            // Windows-Dienst
            //#################################
            if (!ModulWindowsDienst.existiertService(dienstname))
            {
                fortschritt.updateInfo("Windows Dienst installieren...");
                ModulSetup.garmeToWindowsDienstInstallieren(installationsVerzeichnis, false);
            }

            //Verknüpfung auf Desktop
            //####
            if (!istUpdate)
            {
                ModulSystem.verknüpfungAnlegen(Path.Combine(installationsVerzeichnis, @"garmeToServiceKonfiguration.exe"), Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), @"brimeVex touch - Kundenportal - Service-Einstellungen");
            }
        }


        private void Installer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            String showMessage = "";

            // Parameter aktualisieren
            btnInstall.IsEnabled = true;
            chkAgb.IsEnabled = true;
            txtInstallpfad.IsEnabled = true;
            txtKundennummer.IsEnabled = true;
            txtSeriennummer.IsEnabled = true;

            try
            {
                if (e.Error != null) //#33 keine Exception wenn Benutzer abbricht
                {
                    handleException(e.Error);
                    // Ein für das Update beendeter Dienst wird auch nach einem Fehler wieder gestartet.
                    if (istUpdate && dienstWiederStarten)
                    {
                        fortschritt.updateInfo("Dienst starten...");
                        ModulWindowsDienst.dienstStarten(dienstname);
                    }
                }
                else
                {
                    // This also runs when the install was cancelled, so a service stopped for the
                    // update is started again.
                    if (dienstWiederStarten)
                    {
                        fortschritt.updateInfo("Dienst starten...");
                        ModulWindowsDienst.dienstStarten(dienstname);
                    }

                    // Once set, cancelDialog no longer asks before closing.
                    abgeschlossen = true;
                    // Fortschritt Starten
                    if (e.Cancelled)
                    {
                        fortschritt.updateInfo("Die Installation wurde abgebrochen.");
                        showMessage = "Die Installation wurde abgebrochen.";
                    }
                    else
                    {
                        fortschritt.update(0, 0, "Installation abgeschlossen");
                        showMessage = "Die Installation wurde erfolgreich abgeschlossen.";
                    }
                    showOrLog(showMessage, false, MessageBoxImage.Asterisk, MessageBoxButton.OK, MessageBoxResult.None, "");

                    if (!e.Cancelled)
                    {
                        // A notice goes out only for a successful install, not for a cancelled
                        // one.
                        meldungsEmailSenden(showMessage, true);
                    }
                }
            }
            catch (Exception ex) //die Prüfungen können fehlschlagen, wenn der Benutzer Probleme beim Start der Programme hat
            {
                fortschritt.updateInfo("Installation unvollständig");
                // Exception behandeln
                handleException(ex);
            }
            finally
            {
                // The next program starts only after a clean finish. autoClose is set after the
                // start call, so a failed start leaves the window open.
                if (e.Error == null && !e.Cancelled && !String.IsNullOrEmpty(nextApp))
                {
                    try
                    {
                        startNextApp();
                        autoClose = true;
                    }
                    catch (Exception x)
                    {
                        handleException(x);
                    }
                }
                //#44 Im LeseMeEx-Modus das unerwünschte Schließen des Einstellungsdialog nach der Anwendunspflege verhindern,
                if (autoClose)
                    Close();
            }
        }

        private void startNextApp()
        {
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(nextApp);

            Process.Start(new ProcessStartInfo()
            {
                FileName = nextApp,
                Arguments = nextAppArguments,
                WorkingDirectory = ModulDatei.cutName(nextApp, @"\")
            });

        }

        private void installationStarten(int verzögerterStartUmSekunden = 0)
        {
            // A second start while the worker runs is ignored.
            if (installer.IsBusy) return;
            abgeschlossen = false;

            if (chkAgb.IsChecked.Value != true)
            {
                showOrLog("Sie müssen die allgemeinen Geschäftsbedingungen akzeptieren.", false, MessageBoxImage.Asterisk, MessageBoxButton.OK, MessageBoxResult.None, "");
                if (quiet) { Close(); }
                return;
            }

            String installpfad = txtInstallpfad.Text;
            // This check uses the path as typed, before the conversion below.
            if (ModulServiceImport.checkProgrammOrdner(installpfad))
            {
                throw new Exception("Der Installationspfad darf kein brimeVex Programmordner sein.");
            }

            //Postprozessing des Ordners um UNC-Pfade zu den lokalen Laufwerken zu erzeugen
            try
            {
                // Local paths that map to a share are turned into UNC paths. If the lookup fails,
                // a notice is shown and the path stays as typed.
                installpfad = ModulDatei.localPathToUNCPath(installpfad);
            }
            catch (System.Management.ManagementException ex)
            {
                showOrLog(ModulMsg.msg(ex, false), false, MessageBoxImage.None, MessageBoxButton.OK, MessageBoxResult.None, "");
            }

            
            //Prüfung, ob es ein UNC-Pfad ist
            if (installpfad.StartsWith(@"\\"))
            {
                throw new Exception("Der Installationspfad darf nicht auf einem anderen Computer liegen.");
            }


            // These values are saved before the empty-number check below, so the next start
            // prefills whatever was typed.
            ModulRegistry.setGarmeToOptionGlobal("setup", "installpath", installpfad);
            ModulRegistry.setGarmeToOptionGlobal("setup", "kundennummer", txtKundennummer.Text);
            ModulRegistry.setGarmeToOptionGlobal("setup", "seriennummer", txtSeriennummer.Text);
            ModulRegistry.setGarmeToOptionGlobal("setup", "agbakzeptiert", chkAgb.IsChecked.Value);

            // Wenn das Installationsverzeichnis dem aktuellen Installationsverzeichnis entspricht und ein update durchgeführt werden soll, dann download aus dem aB-Setup.exe ausrufen. Sonst geht die Installation nicht!
            if (ModulSystem.InstallPfad().TrimEnd('\\') == installpfad.TrimEnd('\\'))
            {
                ModulSetup.startUpdate(installpfad, txtKundennummer.Text, txtSeriennummer.Text, chkAgb.IsChecked.Value, true, quiet, autoClose, systemMeldungen, nextAppCmdLine, nextAppArgumentsCmdLine);
                Close();
                return;
            }
            installationsVerzeichnis = installpfad;

            // If the target folder already has a config.db, the service name is read from it;
            // otherwise the default name is used.
            if (ModulDatei.existDatei(Path.Combine(installationsVerzeichnis, "config.db")))//Name wie in GARMETOService.ModulDatei.
            {
                using (ClassServiceEinstellungen servicekonfiguration = ClassServiceEinstellungen.getEinstellungen(installationsVerzeichnis, true))
                {
                    dienstname = (String)servicekonfiguration.getPreference("dienstname");
                }
            }
            else
            {
                dienstname = "garmeToService";
            }
            // A run counts as an update exactly when a service with this name already exists.
            istUpdate = ModulWindowsDienst.existiertService(dienstname);
            if (istUpdate)
            {
                ModulSetup.checkVersionssprung3Punkt1(installationsVerzeichnis);
            }

            showOrLog("Installation gestartet", true, MessageBoxImage.None, MessageBoxButton.OK, MessageBoxResult.None, "");

            // The next program is reset from the command line on each start, so a value set by an
            // earlier run does not carry over.
            nextApp = nextAppCmdLine;
            nextAppArguments = nextAppArgumentsCmdLine.Replace(@"\\", @"/"); //Fix, ansonsten läuft das path-Argument bei anderen Ordnervariablen nicht.

            kundennummer = txtKundennummer.Text;
            seriennummer = txtSeriennummer.Text;
            if (String.IsNullOrEmpty(kundennummer) || String.IsNullOrEmpty(seriennummer))
            {
                throw new ArgumentException("Kunden- und Seriennummer müssen ausgefüllt werden");
            }

            // On a fresh install with no next program given, the configuration tool opens
            // afterwards.
            if (!istUpdate && String.IsNullOrEmpty(nextApp))
            {
                nextApp = Path.Combine(installationsVerzeichnis, @"garmeToServiceKonfiguration.exe");
                nextAppArguments = @"/inEinstellungenSpringen=" + 1;
            }

            installer.RunWorkerAsync(verzögerterStartUmSekunden); //Parameter zum warten
            // The inputs stay disabled while the worker runs and are enabled again in
            // Installer_RunWorkerCompleted.
            btnInstall.IsEnabled = false;
            chkAgb.IsEnabled = false;
            txtInstallpfad.IsEnabled = false;
            txtKundennummer.IsEnabled = false;
            txtSeriennummer.IsEnabled = false;
        }

        private void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                installationStarten();
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cancelDialog())
                {
                    // While the worker runs, cancelling only asks it to stop; the window closes
                    // when the worker ends.
                    if (installer.IsBusy)
                    {
                        cancelSetup();
                    }
                    else
                    {
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }

        /// <summary>
        /// The dialog shows the display form of the message, while the log gets the form from
        /// ModulMsg.msg(ex, true). Every handled error also triggers a failure notice.
        /// </summary>
        private void handleException(Exception ex)
        {
            // Exception in der Oberfläche anzeigen, aber in der Oberfläche Sonderzeichen bearbeiten
            showOrLog(ModulMsg.msg(ex, false), false, MessageBoxImage.Error, MessageBoxButton.OK, MessageBoxResult.None, ModulMsg.msg(ex, true));
            meldungsEmailSenden(ex.Message, false);
        }

        /// <summary>
        /// erfolg true means success, false means failure with the log file attached, and null
        /// sends the message as both subject and body. A notice is sent only when systemMeldungen
        /// is set.
        /// </summary>
        private void meldungsEmailSenden(String meldung, bool? erfolg)
        {
            String emailSubject;
            string emailBody;
            String[] attachments = null;
            try
            {
                //Keine Fehlermeldungen, wenn nicht vorhanden, da auch der Updater-Dienst dann fehlt
                if (systemMeldungen)
                {
                    //Mail-Erstellung
                    if (erfolg == true)
                    {
                        emailBody = "Das automatische Update für brimeVex touch / Kundenportal wurde erfolgreich auf " + Environment.MachineName + " durchgeführt.\r\n";
                        emailSubject = Environment.MachineName + ": Automatisches Update für brimeVex touch / Kundenportal durchgeführt";
                    }
                    else if (erfolg == false)
                    {
                        emailBody = "Das automatische Update für brimeVex touch / Kundenportal auf " + Environment.MachineName + " konnte nicht durchgeführt werden.\r\nFehler: " + meldung;
                        emailSubject = Environment.MachineName + ": Automatisches Update für brimeVex touch / Kundenportal fehlgeschlagen";
                        attachments = new string[] { logFile }; //logfile anfügen
                    }
                    else
                    {
                        emailBody = meldung;
                        emailSubject = meldung;
                    }

                    //Frfolg, Nachricht, Betreff, Attachment
                    using (ClassServiceEinstellungen servicekonfiguration = ClassServiceEinstellungen.getEinstellungen(installationsVerzeichnis, true))
                    {
                        //siehe #849 Die Leseme App sucht im installpfad den Service-Dienst
                        ModulServiceEx.systemNachrichtSenden(servicekonfiguration, emailBody, emailSubject, erfolg, attachments);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors while sending are only logged, never shown. This also keeps
                // handleException from calling itself again.
                ModulMsg.insertLog(ex.Message, logFile);
            }
        }

        private MessageBoxResult showOrLog(String message, bool quiet = false, MessageBoxImage icon = MessageBoxImage.None, MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxResult quietResult = MessageBoxResult.None, String logMsg = "")
        {
            if (String.IsNullOrEmpty(logMsg))
            {
                logMsg = message;
            }
            // The quiet parameter can only add to the window's own quiet mode, never turn it off.
            quiet = quiet || this.quiet;
            // The "Quiet: " prefix is used only when a quiet answer is given in place of a real
            // one.
            if (quiet && quietResult != MessageBoxResult.None)
            {
                logMsg = "Quiet: " + logMsg;
            }

            ModulMsg.insertLog(logMsg, logFile);

            // In quiet mode no box is shown and quietResult is returned, but the message is still
            // logged.
            if (quiet)
            {
                return quietResult;
            }
            else
            {
                return MessageBox.Show(message, "", buttons, icon);
            }
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModulServiceEx.openHilfe("6330bbd8-d9e3-4837-8ef3-31a0036a1d75");
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }

        private void BtnInstallpfad_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                wf.FolderBrowserDialog fd = new wf.FolderBrowserDialog();
                fd.Description = "brimeVex Programm-Ordner auswählen";
                fd.SelectedPath = txtInstallpfad.Text;
                // On cancel the previous path stays in the box.
                if (fd.ShowDialog() == System.Windows.Forms.DialogResult.Cancel) { return; }

                txtInstallpfad.Text = fd.SelectedPath;
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }

        private void LinkAgb_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(linkAgb.NavigateUri.AbsoluteUri);
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // graceful abort, which waits for thread to complete
            try
            {
                // The close is refused while the worker runs. cancelSetup sets autoClose, so the
                // window closes once the worker has ended.
                if (installer.IsBusy)
                {
                    e.Cancel = true;
                    cancelSetup();
                }
            }
            catch (Exception ex)
            {
                handleException(ex);
            }
        }

        private void cancelSetup()
        {
            if (cancelDialog())
            {
                fortschritt.updateInfo("Installation wird abgebrochen. Bitte warten...");
                autoClose = true;
                installer.CancelAsync();
                fortschritt.actAbbruch = true;
            }
        }

        private bool cancelDialog()
        {
            // Returns true without asking in quiet mode or after the install has finished.
            return (quiet || abgeschlossen || (MessageBox.Show("Wollen Sie die Installation wirklich abbrechen?", "", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes));
        }
    }
}
