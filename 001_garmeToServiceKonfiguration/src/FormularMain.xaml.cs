/*
 * Main window of a WPF tool that installs, uninstalls, starts and stops a Windows service, using
 * the service name, HTTP port and admin pipe name from the settings object loaded in the
 * constructor. Long operations pass through checkBusy, which allows only one at a time: start/stop
 * runs on the dienstSteuerung thread and install/uninstall on the installation task. Both report
 * progress through setStatus and showPopupMeldung, which marshal onto the UI dispatcher. updateGui
 * reads the current service state to set button texts and enabled flags, and it rebuilds
 * webAppUrl, so it has to run before any handler that uses that URL. Browser and clipboard admin
 * links get a session id from pipeLogin, which keeps a named-pipe channel to the service alive
 * between calls; Window_Closed closes the channel factory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.VisualBasic;
using garmeTo;
using System.ServiceProcess;
using System.ComponentModel;
using System.Management;

namespace garmeToServiceKonfiguration
{
    public partial class FormularMain : Window
    {

        /// <summary>
        /// Settings read once from the install folder. They supply the service name, port and pipe
        /// name, the admin password button writes to them, and Window_Closed disposes them.
        /// </summary>
        private ClassServiceEinstellungen config;
        private Uri webAppUrl;


        /// <summary>
        /// Thread of the latest start/stop request; checkBusy treats the window as busy while this
        /// thread IsAlive.
        /// </summary>
        private Thread dienstSteuerung;
        /// <summary>
        /// Task of the latest install or uninstall; checkBusy treats the window as busy until the
        /// task IsCompleted.
        /// </summary>
        private Task installation;

        /// <summary>
        /// Last popup opened by showPopupMeldung, kept so that the next message or status can close
        /// it first.
        /// </summary>
        System.Windows.Controls.Primitives.Popup meldungPopup;

        #region "Pipe Client"

        /// <summary>
        /// Created lazily in pipeLogin from the admin_pipename preference; pipeLogin sets it back
        /// to null on the pipe error it handles.
        /// </summary>
        private ChannelFactory<InterfaceApiAdmin> channelFactory;
        /// <summary>
        /// Reused across pipeLogin calls for as long as its state is Opened.
        /// </summary>
        private InterfaceApiAdmin channel;

        #endregion

        /// <summary>
        /// Refuses to run when the install path resolves to a path starting with \\. Unless the
        /// command line has dontcheckrunning=1, it also hands control to an already running
        /// instance. In both cases the window closes before InitializeComponent runs and before
        /// config is set.
        /// </summary>
        public FormularMain()
        {
            string installPfad = ModulSystem.InstallPfad();
            try
            {
                // If the conversion yields a path starting with \\, the check below rejects it; on
                // a ManagementException the unconverted path is checked instead.
                installPfad = ModulDatei.localPathToUNCPath(installPfad);
            }
            catch (ManagementException ex)
            {
                ModulMain.handleException(ex);
            }
            if (installPfad.StartsWith(@"\\"))
            {
                MessageBox.Show("Dieses Modul darf nicht über die Netzwerkumgebung gestartet werden." + Environment.NewLine + "Starten Sie das Konfigurations-Modul lokal auf dem Rechner, auf dem der Programm-Ordner installiert ist.", "", MessageBoxButton.OK, MessageBoxImage.Stop);
                Close();
                return;
            }

            // Noch nicht ausgeführt?
            if (ModulString.getOption(ModulSystem.getCmdLine(), "dontcheckrunning") != "1")
            {
                // All processes with this executable's name. More than one means another instance
                // exists, so the first other one is activated by its id and this window closes.
                var proc1 = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName);
                if (proc1.Length > 1)
                {
                    foreach (Process p in proc1)
                    {
                        if (p.Id != Process.GetCurrentProcess().Id)
                        {
                            Interaction.AppActivate(p.Id);
                            Close();
                            return;
                        }
                    }
                }
            }

            InitializeComponent();

            // These two options only produce a warning; config is still read from the default
            // install path below.
            if (!string.IsNullOrEmpty(ModulString.getOption(ModulSystem.getCmdLine(), "loginIni")))
            {
                // Nicht relevant für Service. Korrekt ist dann immer die Standard-Datei!
                MessageBox.Show("Eine abweichende Servicekonfigurationsdatei kann für einen Windows-Dienst nicht angegeben werden. Es wird immer die Standarddatei verwendet!","" , MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            if (!string.IsNullOrEmpty(ModulString.getOption(ModulSystem.getCmdLine(), "webAppOrdner")))
            {
                MessageBox.Show("Ein abweichender WebAppOrdner kann für einen Windows-Dienst nicht als Kommandozeilenparameter übergeben werden. Der Ordner muss im Programmverzeichnis liegen!", "", MessageBoxButton.OK, MessageBoxImage.Stop);
            }

            config = ClassServiceEinstellungen.getEinstellungen(ModulSystem.InstallPfad(), false);
        }


        private void DienstInstallieren_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            updateGui();
        }

        /// <summary>
        /// Runs once the window content is first drawn. It fills the GUI and webAppUrl, and with
        /// inEinstellungenSpringen=1 it opens the admin page in the browser, but only when the
        /// service exists and is running.
        /// </summary>
        private void FormularMain_ContentRendered(object sender, EventArgs e)
        {
            try
            {
                updateGui();

                if (ModulString.getOption(ModulSystem.getCmdLine(), "inEinstellungenSpringen") == "1")
                {

                    
                    var s = getService();
                    if ((s != null) && (s.Status == ServiceControllerStatus.Running))
                    {
                        MessageBox.Show("Es wird nun ein Browser-Fenster mit den Service-Einstellungen geöffnet.");
                        // pipeLogin returns the session id appended to the admin URL; webAppUrl
                        // was set by the updateGui call above.
                        string pipeSessionId = pipeLogin();
                        Process.Start(webAppUrl.AbsoluteUri + "?administration&IDSitzung=" + pipeSessionId);
                    }
                }
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }


        /// <summary>
        /// startStopAsync(false) acts as a toggle: a stopped service is started, and a running or
        /// paused one is stopped.
        /// </summary>
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                startStopAsync(false);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }


        /// <summary>
        /// Runs startStop on a new thread so the window stays responsive during waits of up to a
        /// minute. An exception on that thread goes to handleException there, and updateGui is then
        /// skipped.
        /// </summary>
        private void startStopAsync(bool neustart)
        {
            if (!checkBusy())
                return;

            dienstSteuerung = new Thread(() =>
            {
                try
                {
                    startStop(neustart);

                    // updateGui touches controls, so the worker thread has to go through the
                    // dispatcher.
                    this.Dispatcher.Invoke(() =>
                    {
                        updateGui();
                    });
                }
                catch (Exception ex)
                {
                    ModulMain.handleException(ex);
                }
            });
            dienstSteuerung.Start();
        }

        /// <summary>
        /// Startet bzw. beendet den Dienst oder startet ihn neu.
        /// </summary>
        /// <param name="neustart"></param>
        private void startStop(bool neustart)
        {
            try
            {
                // Does nothing when no service with the configured name exists.
                var service = getService();
                if (service == null)
                    return;

                // A pending transition is waited out for up to a minute and then treated as
                // finished, so the switch below only sees settled states. If the state is not
                // reached, WaitForStatus throws and the finally block still clears the status.
                var status = service.Status;
                if (status == ServiceControllerStatus.StartPending)
                {
                    setStatus("Dienst wird gestartet...");
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                    status = ServiceControllerStatus.Running;
                }
                else if (status == ServiceControllerStatus.StopPending)
                {
                    setStatus("Dienst wird beendet...");
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    status = ServiceControllerStatus.Stopped;
                }

                // Example: with neustart=true and a Stopped service nothing happens, because a
                // restart only applies to a service that is up. With neustart=false and Running,
                // the service is stopped.
                switch (status)
                {
                    case ServiceControllerStatus.Stopped:
                        if (!neustart)
                        {
                            setStatus("Dienst wird gestartet...");
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                            showPopupMeldung("Dienst gestartet");
                        }
                        break;
                    // Paused and pending pause/continue states are handled like Running: the
                    // service is stopped and then started again when neustart is set.
                    case ServiceControllerStatus.Running:
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                        setStatus("Dienst wird beendet...");
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                        if (neustart)
                        {
                            setStatus("Dienst wird neu gestartet...");
                            service.Start();
                            service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                            showPopupMeldung("Dienst neu gestartet");
                        }
                        else
                            showPopupMeldung("Dienst beendet");

                        break;
                }
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                // Runs on both success and failure, so the label and progress bar are always
                // hidden afterwards.
                setStatus("");
            }
        }

        /// <summary>
        /// Can be called from any thread because the work is marshalled through Dispatcher.Invoke.
        /// An empty status hides the label; a new status also closes any open popup. The progress
        /// bar is always shown or hidden together with the label.
        /// </summary>
        private void setStatus(string status)
        {
            this.Dispatcher.Invoke(() =>
            {
                lblStatus.Content = status;


                if (string.IsNullOrEmpty(status))
                {
                    lblStatus.Visibility = Visibility.Collapsed;

                }
                else
                {
                    // Otherwise a popup from an earlier message would stay over the new status.
                    if (meldungPopup?.IsOpen == true)
                        meldungPopup.IsOpen = false;
                    lblStatus.Visibility = Visibility.Visible;
                }
                progress.Visibility = lblStatus.Visibility;
            });
        }

        /// <summary>
        /// Marshalled through the dispatcher like setStatus, so worker code may call it. Only one
        /// popup is kept open at a time, placed below imgLogo.
        /// </summary>
        private void showPopupMeldung(string meldung)
        {
            this.Dispatcher.Invoke(() =>
            {

                if (meldungPopup?.IsOpen == true)
                    meldungPopup.IsOpen = false;

                meldungPopup = ModulGUI.showPopupMeldung(meldung, imgLogo, PlacementMode.Bottom, 0, 0);
            });
        }





        /// <summary>
        /// The same button installs or uninstalls: an existing service with the configured name is
        /// uninstalled, otherwise the service is installed.
        /// </summary>
        private async void BtnInstall_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var existiert = ModulWindowsDienst.existiertService(getDienstNameAusConfig());
                if (!existiert)
                {
                    // Before an install, each configured database's effective data path is
                    // converted. If any of them yields a \\ path, the user gets a warning, but the
                    // installation still goes ahead.
                    if (config.getDatenbankIds().Select(id => config.getDatenbank(id)?.datapathEffektiv("")).Any(dp => ModulDatei.localPathToUNCPath(dp).StartsWith(@"\\")))
                        MessageBox.Show("Dieser Service bindet mindestens einen Datenordner über das lokale Netzwerk an. Der Windows-Dienst MUSS somit unter einem anderen Benutzer als 'Lokales System' ausgeführt werden. Ändern Sie dies in den Windows-Dienst-Einstellungen manuell ab.","",MessageBoxButton.OK,MessageBoxImage.Warning);
                }
                // Awaited so that exceptions from the task reach the catch here and are passed to
                // handleException.
                await installAsync(existiert);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// The task is stored in installation before it is awaited, so checkBusy sees it as running
        /// from the start.
        /// </summary>
        private async Task installAsync(bool uninstall)
        {
            if (!checkBusy())
                return;

            await (installation = Task.Run(() =>
            {
                try
                {
                    // setStatus and showPopupMeldung dispatch to the UI themselves, so calling
                    // them from this pool thread is fine.
                    setStatus(uninstall ? "Dienst deinstallieren" : "Dienst installieren");
                    ModulSetup.garmeToWindowsDienstInstallieren(ModulSystem.InstallPfad(), uninstall);

                    if (!uninstall)
                    {
                        // startStop(false) starts the newly installed service when it is stopped
                        // and waits up to a minute inside this task, so checkBusy keeps blocking
                        // until the start is done.
                        startStop(false);
                        showPopupMeldung("Der Dienst wurde erfolgreich installiert und gestartet.");
                    }
                    else
                        showPopupMeldung("Der Dienst wurde deinstalliert.");

                    // Switches the install button text and sets the service buttons for the new
                    // state.
                    this.Dispatcher.Invoke(updateGui);
                }
                finally
                {
                    setStatus("");
                }
            }));
        }


        /// <summary>
        /// The service name comes from the dienstname preference; getService and the install check
        /// both use it, so a changed name points them at a different service.
        /// </summary>
        private string getDienstNameAusConfig()
        {
            return (string)config.getPreference("dienstname");
        }


        /// <summary>
        /// Works on controls, so it has to run on the UI thread. Without a service only install is
        /// offered; with one, start/stop is enabled and the web links are enabled only while the
        /// service is Running.
        /// </summary>
        private void updateGui()
        {
            Title = "Service-Konfiguration - " + ModulSystem.getAppVersion(false);

            var service = getService();
            if (service == null)
            {
                btnInstall.Content = "Windows-Dienst installieren";

                btnStart.IsEnabled = false;

                lnkWebAppAufrufen.IsEnabled = false;
                btnAnmeldungen.IsEnabled = false;
                btnEinstellungenWeb.IsEnabled = false;
            }
            else
            {
                btnInstall.Content = "Windows-Dienst deinstallieren";

                btnStart.IsEnabled = true;
                if (service.Status == ServiceControllerStatus.Running)
                    btnStart.Content = "Windows-Dienst beenden";
                else
                    btnStart.Content = "Windows-Dienst starten";

                lnkWebAppAufrufen.IsEnabled = service.Status == ServiceControllerStatus.Running;
                btnAnmeldungen.IsEnabled = lnkWebAppAufrufen.IsEnabled;
                btnEinstellungenWeb.IsEnabled = lnkWebAppAufrufen.IsEnabled;
            }

            webAppUrl = new Uri(string.Format("http://localhost:{0}", config.getPreference("porthttp")));
        }


        /// <summary>
        /// Callers treat a null result as "service not installed".
        /// </summary>
        private ServiceController getService()
        {
            return ModulWindowsDienst.getService(getDienstNameAusConfig());
        }

        private void BtnBeenden_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Close();
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Opens the local settings dialog modally; while it is open, the dialog can ask through
        /// its events to start or stop the service. Afterwards a restart runs if the changes need
        /// one, and the change state is reset so the next opening starts clean.
        /// </summary>
        private void einstellungenAnzeigen()
        {
            var f = new FormularEinstellungen(config) { Owner = this };
            f.ServiceBeenden += Einstellungen_ServiceBeenden;
            f.ServiceStarten += Einstellungen_ServiceStarten;
            f.ShowDialog();

            if (config.getCurrentNeustartLevel() != ServiceNeustartLevel.KeinNeustart)
                startStopAsync(true);
            config.resetÄnderungsStatus();
        }

        /// <summary>
        /// Acts only on a stopped service, so the toggle in startStopAsync(false) starts it.
        /// </summary>
        private void Einstellungen_ServiceStarten()
        {
            var service = getService();
            if (service == null)
                return;
            if (service.Status != ServiceControllerStatus.Stopped)
                return;
            startStopAsync(false);
        }

        /// <summary>
        /// Only a running service is stopped; any other state is left alone.
        /// </summary>
        private void Einstellungen_ServiceBeenden()
        {
            var service = getService();
            if ((service == null) || (service.Status != ServiceControllerStatus.Running))
                return;
            startStopAsync(false);
        }


        private void BtnAnmeldungen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Blocked while a start/stop or an installation is still running.
                if (!checkBusy())
                    return;

                var f = new FormularAnmeldungen() { Owner = this };
                f.ShowDialog();
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }

        }

        private void LnkWebAppAufrufen_RequestNavigate(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!checkBusy())
                    return;

                // webAppUrl is null only before updateGui has run for the first time.
                if (webAppUrl != null)
                    Process.Start(webAppUrl.AbsoluteUri);
                else
                    MessageBox.Show("Der Dienst ist noch nicht ausreichend konfiguriert.","",MessageBoxButton.OK,MessageBoxImage.Stop);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        private void BtnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModulServiceEx.openHilfe("e25b793c-cac3-4e6f-9b7b-9d7145feeebb");
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// For a running service, true is passed and the service is restarted. Otherwise false is
        /// passed, which starts a stopped service, and startStop returns early when there is no
        /// service.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                startStopAsync(getService()?.Status == ServiceControllerStatus.Running);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Returns false and shows a wait message while the start/stop thread is alive or the
        /// installation task has not completed; true lets the caller go ahead.
        /// </summary>
        private bool checkBusy()
        {
            if (dienstSteuerung?.IsAlive == true || installation?.IsCompleted == false)
            {
                if (meldungPopup?.IsOpen == true)
                    meldungPopup.IsOpen = false;
                showPopupMeldung("Warten Sie bis die aktuelle Aktion abgeschlossen ist.");
                return false;
            }
            return true;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing is cancelled while a start/stop thread or an installation is still running.
            e.Cancel = !checkBusy();
        }

        /// <summary>
        /// The value returned by sha512HashBerechnen is stored as admin_kennwort, not the entered
        /// text. The service only picks it up after a restart, which is not triggered here.
        /// </summary>
        private void BtnAdminKennwort_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if( garmeTo.FormularPassword.passwordPrompt(this, "Administratorkennwort für administrativen Webzugang vergeben", out string kennwort, true, true, true, null))
                {
                    var kennwortHash = garmeTo.ModulString.sha512HashBerechnen(kennwort);
                    config.setPreference("admin_kennwort", kennwortHash);
                    MessageBox.Show("Das Administratorkennwort wurde geändert. Der Dienst muss neu gestartet werden, damit diese Änderung in Kraft tritt.");
                }
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Ctrl+click opens the local settings dialog instead of the browser.
        /// </summary>
        private void BtnEinstellungenWeb_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!checkBusy())
                    return;

                if( Keyboard.Modifiers == ModifierKeys.Control)
                {
                    einstellungenAnzeigen();
                    return;
                }
                // The session id from the admin pipe is appended to the admin URL as IDSitzung.
                string pipeSessionId = pipeLogin();


                Process.Start(webAppUrl.AbsoluteUri + "?administration&IDSitzung=" + pipeSessionId);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);

            }

        }

        /// <summary>
        /// Tries the existing channel first. If the channel is not open, only the channel is
        /// discarded; if it fails with the pipe error handled below, the factory is discarded too.
        /// In both cases the missing objects are rebuilt before a second login. Any other
        /// communication error is rethrown to the caller.
        /// </summary>
        private string pipeLogin()
        {
            if (((IClientChannel)channel)?.State == CommunicationState.Opened)
            {
                try
                {
                    return channel.login("");
                }
                catch (CommunicationException ex)
                {
                    // Window beim Programmstart aufrufen kann zu "IOException: Die Pipe wird beendet" führen, wenn der Dienst gerade noch eine AP-IDU initialisiert ... 
                    // ... deshalb PipeException Error code 232 muss zum PingNewFactory führen

                    PipeException ex2 = null;
                    for (var e = ex.InnerException; (e != null) && (ex2 == null); e = e.InnerException)
                        ex2 = e as PipeException;

                    // The loop above walks the whole inner-exception chain, so a wrapped
                    // PipeException is found too; only this error code resets both objects.
                    if (ex2?.ErrorCode  == 232)
                    {
                        channelFactory = null;
                        channel = null;
                    }
                    else
                        throw;
                }
            }
            else
                channel = null;

            // The factory is created once and kept; only the error path above clears it.
            if (channelFactory == null)
                channelFactory = ModulService.getNamedPipesClientFactory<InterfaceApiAdmin>((string)config.getPreference("admin_pipename"));
            // A WCF channel cannot be reopened once it has faulted or closed, so a channel that is
            // not Opened is replaced with a fresh one.
            if (channel == null || ((IClientChannel)channel).State != CommunicationState.Opened)
            {

                channel = channelFactory.CreateChannel();
            }
            // A failure here is not caught and reaches the handleException of the calling handler.
            return channel.login("");
        }


        /// <summary>
        /// Closes the pipe factory with a ten-second limit and ignores communication errors, so
        /// that config is still disposed afterwards.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
 
                if ((channelFactory != null) && (channelFactory.State == CommunicationState.Opened))
                {
                    try
                    {
                        channelFactory?.Close(TimeSpan.FromSeconds(10));
                    }
                    catch (CommunicationException)
                    {
                    }
                }

                config?.Dispose();
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Ctrl+click on the logo switches the web-related buttons on or off together and shows the
        /// admin password button only while they are enabled; the next updateGui call sets the
        /// enabled flags again from the service state.
        /// </summary>
        private void imgLogo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control)
            {
                btnEinstellungenWeb.IsEnabled = !btnEinstellungenWeb.IsEnabled;
                btnAnmeldungen.IsEnabled = btnEinstellungenWeb.IsEnabled;
                lnkWebAppAufrufen.IsEnabled = btnEinstellungenWeb.IsEnabled;
                btnAdminKennwort.Visibility = btnEinstellungenWeb.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ModulMain.startUpdate(null);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }

        /// <summary>
        /// Copies the admin URL with a fresh session id from pipeLogin to the clipboard instead of
        /// opening a browser.
        /// </summary>
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            try
            {
                string pipeSessionId = pipeLogin();
                Clipboard.SetText(webAppUrl.AbsoluteUri + "?administration&IDSitzung=" + pipeSessionId);
            }
            catch (Exception ex)
            {
                ModulMain.handleException(ex);
            }
        }
    }
}
