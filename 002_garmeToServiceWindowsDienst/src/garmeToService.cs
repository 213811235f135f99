/*
 * Runs a Windows service that builds a shared ClassServiceEx from an optional licence file, routes
 * its error, info and reinstall events into garmeToService.log, and starts it. A failed start is
 * logged, sent as a system message when preferences are loaded, and rethrown. Stopping closes the
 * shared service on a worker task, waiting at most one minute.
 */
using garmeTo;
using System;
using System.IO;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace garmeToServiceWindowsDienst {
    public partial class garmeToService : ServiceBase {
        public garmeToService() {
            InitializeComponent();
        }

        protected override void OnStart(string[] args) {
            try {
                ModulMsg.insertLog("Service wird gestartet...", "garmeToService.log", false);

                ClassParameter actParameter;
                String DateiLizenz = Path.Combine(ModulSystem.InstallPfad(), "aBLicence.liz");
                if (ModulDatei.existDatei(DateiLizenz)) {
                    actParameter = new ClassParameter(ModulDatei.loadText(DateiLizenz, "LICENCE_KEY_PLACEHOLDER"));
                } else {
                    // Without the licence file the service object is built with null parameters.
                    actParameter = null;
                }

                // Kept in the static ModulServiceEx.actService so OnStop and other code reach the
                // same instance; handlers are attached before start() so events raised during
                // start are logged.
                ModulServiceEx.actService = new ClassServiceEx(actParameter);
                ModulServiceEx.actService.fehler += ActService_fehler;
                ModulServiceEx.actService.info += ActService_info;
                ModulServiceEx.actService.DienstNeuinstallationErforderlich += ActService_DienstNeuinstallationErforderlich;

                ModulServiceEx.actService.start();

                try {
                    // An inner try means a failure to open and close data folder access is only
                    // logged and does not abort the start; ?. skips close when null comes back.
                    ModulServiceEx.actService.getDatenordnerZugriff("")?.close();
                }
                catch (Exception fehler) {
                    logError(fehler);
                }
            }
            catch (Exception fehler) {
                logError(fehler);

                // actService can still be null here if its constructor threw.
                if (ModulServiceEx.actService?.actSystemPreferences != null) {
                    ModulServiceEx.systemNachrichtSenden(ModulServiceEx.actService.actSystemPreferences, "Der brimeVex touch / Kundenportal - Service konnte nicht gestartet werden:" + "\n" + ModulMsg.msg(fehler, true), "[FEHLER] Der brimeVex touch / Kundenportal - Service konnte nicht gestartet werden", false, null);
                }
                // Rethrowing lets the service control manager register the failed start.
                throw;
            }
        }

        private void ActService_DienstNeuinstallationErforderlich() {
            logError(new NotImplementedException("'ActService_DienstNeuinstallationErforderlich' wurde nicht implementiert"));
        }

        private void ActService_fehler(Exception exception) {
            logError(exception);
        }

        private void ActService_info(string nachricht) {
            try {
                ModulMsg.insertLog(nachricht, "garmeToService.log", false);
            }
            catch (Exception fehler) {
                logError(fehler);
            }
        }

        protected override void OnStop() {
            try {
                ModulMsg.insertLog("Service wird beendet...", "garmeToService.log", false);

                // Wait(60000) returns after 60 seconds even if close is still running, so OnStop
                // never blocks longer.
                Task.Run(() => {
                    try {
                        ModulServiceEx.actService?.close();
                    }
                    catch (Exception fehler) {
                        logError(fehler);
                    }
                }).Wait(60000);
            }
            catch (Exception fehler) {
                logError(fehler);
            }
        }

        /// <summary>
        /// Exceptions from logging itself are swallowed so no handler or catch block throws again.
        /// </summary>
        private void logError(Exception fehler) {
            try {
                ModulMsg.insertLog(fehler, "garmeToService.log", false, true);
            }
            catch (Exception) { }
        }
    }

    static class Program {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main() {
            // Blocks and hands control to the service control manager, which calls OnStart and
            // OnStop.
            ServiceBase.Run(new garmeToService());
        }
    }
}
