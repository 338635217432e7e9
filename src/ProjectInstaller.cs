/*
 * Installer that registers the service for automatic start under the LocalSystem account, with
 * service and display name "Front Panel Service".
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace FrontPanelService
{
    /// <summary>
    /// RunInstaller(true) lets installation tools such as InstallUtil find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller serviceInstaller1;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();
            this.serviceInstaller1 = new ServiceInstaller();

            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.serviceInstaller1.Description = "Updates Dorrovik Front Panel with hardware information on request";
            this.serviceInstaller1.DisplayName = "Front Panel Service";
            this.serviceInstaller1.ServiceName = "Front Panel Service";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.Installers.AddRange(new Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }
    }
}
