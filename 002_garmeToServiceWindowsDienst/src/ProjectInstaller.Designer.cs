namespace garmeToServiceWindowsDienst {
    partial class ProjectInstaller : System.Configuration.Install.Installer {
        private System.ComponentModel.IContainer components = null;
        internal System.ServiceProcess.ServiceProcessInstaller actServiceProcessInstaller;
        internal System.ServiceProcess.ServiceInstaller actServiceInstaller;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Vom Komponenten-Designer generierter Code

        private void InitializeComponent() {
            this.actServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.actServiceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // actServiceProcessInstaller
            // 
            this.actServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.actServiceProcessInstaller.Password = null;
            this.actServiceProcessInstaller.Username = null;
            // 
            // actServiceInstaller
            // 
            this.actServiceInstaller.DisplayName = "garmeToService";
            this.actServiceInstaller.ServiceName = "garmeToService";
            this.actServiceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.actServiceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.actServiceInstaller_AfterInstall);
            this.actServiceInstaller.AfterUninstall += new System.Configuration.Install.InstallEventHandler(this.actServiceInstaller_AfterUninstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.actServiceProcessInstaller,
                this.actServiceInstaller});

        }

        #endregion
    }
}
