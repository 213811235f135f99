/*
 * Configures installation as an automatically started LocalSystem service, letting the installer
 * parameter "servicename" replace the default name and "logfile" pick the log target. Before
 * install, the name sets both display and service name, and the description is set every time.
 * Before uninstall, only the service name is set, so the uninstall must be given the same
 * "servicename" to remove the right service. Each before and after step writes one line to the log
 * file.
 */
using System;
using System.Configuration.Install;
using garmeTo;

namespace garmeToServiceWindowsDienst {
    [System.ComponentModel.RunInstaller(true)]
    public partial class ProjectInstaller : Installer {
        public ProjectInstaller() {
            InitializeComponent();

            // InitializeComponent must run first, since these handlers use actServiceInstaller;
            // the After events are wired inside it.
            BeforeInstall += ProjectInstaller_BeforeInstall;
            BeforeUninstall += ProjectInstaller_BeforeUninstall;
        }

        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e) {
            String logDatei;
            String dienstName = Context.Parameters?["servicename"];
            // Without a "logfile" parameter this is null and is passed to insertLog unchanged.
            logDatei = Context.Parameters["logfile"];

            // Uninstall must use the same name as install. Without the parameter, the default
            // "garmeToService" is removed.
            if (!string.IsNullOrEmpty(dienstName)) {
                actServiceInstaller.ServiceName = dienstName;
            }

            ModulMsg.insertLog("Beginne Deinstallation des Dienstes", logDatei, false);
        }

        private void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e) {
            String logDatei;
            String dienstName = Context.Parameters?["servicename"];
            logDatei = Context.Parameters["logfile"];

            // A missing or empty parameter keeps the designer default "garmeToService" for both
            // names.
            if (!string.IsNullOrEmpty(dienstName)) {
                actServiceInstaller.DisplayName = dienstName;
                actServiceInstaller.ServiceName = dienstName;
            }

            // Set on every install, whether or not a custom name was given.
            actServiceInstaller.Description = "Ermöglicht den Zugriff auf brimeVex touch / Kundenportal";

            ModulMsg.insertLog("Beginne Installation des Dienstes", logDatei, false);
        }

        private void actServiceInstaller_AfterUninstall(object sender, InstallEventArgs e) {
            // The log file is read again from Context because each handler runs independently.
            String logDatei = Context.Parameters["logfile"];
            ModulMsg.insertLog("Deinstallation des Dienstes abgeschlossen", logDatei, false);
        }

        private void actServiceInstaller_AfterInstall(object sender, InstallEventArgs e) {
            String logDatei = Context.Parameters["logfile"];
            ModulMsg.insertLog("Installation des Dienstes abgeschlossen", logDatei, false);
        }
    }
}
