/*
 * Installation-time setup for the Windows service. InitializeComponent builds a process installer
 * and a service installer, then adds both to Installers so they are applied together during
 * install.
 */
namespace Synolio.NexusModbus {
    
    
    /// <summary>
    /// RunInstaller(true) lets installutil find this class. It registers the service as
    /// SynolioNexusModbus, running as LocalSystem and starting automatically.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.Container components = null;
        
        /// <summary>
        /// Sets the account the service process runs under; with LocalSystem, no user name or
        /// password is needed.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        
        /// <summary>
        /// Sets the service's name and start mode.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        
        public ProjectInstaller() {
            // 该调用是设计器所必需的。
            InitializeComponent();
        }
        
        private void serviceInstaller1_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e) {

        }
        
        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>

        protected override void Dispose(bool disposing) {
            if(disposing) {
                if (components != null) {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }
        
        /// <summary>
        /// 设计器支持所需的方法 - 不要使用代码编辑器修改
        /// 此方法的内容。
        /// </summary>
        private void InitializeComponent() {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "SynolioNexusModbus";
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller1.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller1_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                        this.serviceProcessInstaller1,
                        this.serviceInstaller1});
        }
    }
}
