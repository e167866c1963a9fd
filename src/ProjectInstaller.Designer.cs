using System.ServiceProcess;
using System.ComponentModel;

namespace NetWiCo
{
    /// <summary>
    /// Instalátor služby TinyWeightLogger
    /// </summary>
    partial class ProjectInstaller
    {
        /// <summary>
        /// Nutná proměnná návrháře.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Komponenta pro spouštění služeb.
        /// </summary>
        private ServiceProcessInstaller NetWiCoProcessInstaller1;
        
        /// <summary>
        /// Komponenta pro zajišťění instalace služby.
        /// </summary>
        private ServiceInstaller NetWiCoInstaller1;


        /// <summary>
        /// Úklid všech prostředků, které aplikace používá.
        /// </summary>
        /// <param name="disposing">hodnota true, pokud by se měl spravovaný prostředek uvolnit. Jinak false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Poznámka:
        /// Následující procedura je vyžadována návrhovým systémem Windows Form Designer.
        /// Její úpravy proveďte prosím v návrháři Windows Form designer.
        /// Nepoužívejte k jejich úpravě editor zdrojového kódu.
        /// </summary>
        private void InitializeComponent()
        {
            this.NetWiCoProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.NetWiCoInstaller1 = new System.ServiceProcess.ServiceInstaller();

            // 
            // NetWiCoProcessInstaller1
            // 
            this.NetWiCoProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.NetWiCoProcessInstaller1.Password = null;
            this.NetWiCoProcessInstaller1.Username = null;
            // 
            // NetWiCoInstaller1
            // 
            this.NetWiCoInstaller1.Description = "Network Weight Indicator Connector";
            this.NetWiCoInstaller1.DisplayName = "NetWiCo";
            this.NetWiCoInstaller1.ServiceName = "NetWiCo";
            this.NetWiCoInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.NetWiCoProcessInstaller1,
            this.NetWiCoInstaller1});

        }

    }
}
