/*
 * Registers the hardware service with the Windows installer as an automatic service running under
 * LocalSystem, and runs the system tools net.exe and sc.exe around install and uninstall. Before
 * uninstall the service is stopped and the run is flagged as an uninstall, and after uninstall its
 * registration is deleted. When a non-uninstall run commits, the service is reconfigured so it may
 * interact with the desktop. Every command goes through RunProcess, which runs it hidden and waits
 * for it to finish.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

namespace Torrimex.HService
{
    [Obfuscation(Feature = "renaming")]
    public enum ServiceState
    {
        /// <summary>
        /// The values are set explicitly and count up in lifecycle order: stopped, starting,
        /// started, stopping.
        /// </summary>
        Stopped = 0,
        Starting = 1,
        Started = 2,
        Stopping = 3,
    } ;

    [Obfuscation(Feature = "renaming")]
    [RunInstallerAttribute(true)]
    public class ProjectInstaller : Installer
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private Container components = null ;
        private ServiceProcessInstaller serviceProcessInstaller;
        private ServiceInstaller hardwareServiceInstaller;
        /// <summary>
        /// Set only in BeforeUninstall. The Committed handler reads it so the desktop
        /// reconfiguration runs only for installs.
        /// </summary>
        private bool _IsUninstall = false;

        public ProjectInstaller()
        {
            // This call is required by the Designer.
            InitializeComponent();

            // install event handlers
            BeforeInstall += ProjectInstaller_BeforeInstall;
            // These handlers are attached after InitializeComponent, so
            // hardwareServiceInstaller.ServiceName is already set when any of them builds a
            // command line.
            BeforeUninstall += ProjectInstaller_BeforeUninstall;
            AfterUninstall += ProjectInstaller_AfterUninstall;
            Committed += ProjectInstaller_Committed;
        }

        /// <summary>
        /// Stops and removes any existing registration under the same name so the new install can
        /// create it; a running service would only be marked for deletion. The exit codes are
        /// ignored, so a missing service is not an error.
        /// </summary>
        private void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            StopService();
            DeleteServiceConfiguration();
        }

        private void ProjectInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            // The exit code is ignored, so if the registration is already gone this step has no
            // effect on the uninstall.
            DeleteServiceConfiguration();
        }

        private void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            _IsUninstall = true;
            StopService();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new ServiceProcessInstaller();
            this.hardwareServiceInstaller = new ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // hardwareServiceInstaller
            // 
            this.hardwareServiceInstaller.Description =
                "Provides a communication path between Windows and the M16 microprocesor";
            this.hardwareServiceInstaller.ServiceName = "Torrimex Hardware Service";
            this.hardwareServiceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new Installer[] { this.serviceProcessInstaller, this.hardwareServiceInstaller });

        }

        #endregion

        private void ProjectInstaller_Committed(object sender, InstallEventArgs e)
        {
            if (!_IsUninstall)
            {
                AllowServiceToInteractWithDesktop();
            }
        }

        private void StopService()
        {
            string filePath = Environment.SystemDirectory + @"\net.exe";
            // The name is quoted because it contains spaces, e.g. stop "Torrimex Hardware
            // Service".
            string args = string.Format("stop \"{0}\"", hardwareServiceInstaller.ServiceName);
            RunProcess(filePath, args);
        }

        private void AllowServiceToInteractWithDesktop()
        {
            string filePath = Environment.SystemDirectory + @"\sc.exe";
            // sc.exe needs the space after "type=". Passing both "interact" and "own" keeps the
            // service in its own process while allowing desktop interaction.
            string args = string.Format("config \"{0}\" type= interact type= own", hardwareServiceInstaller.ServiceName);
            RunProcess(filePath, args);
        }

        private void DeleteServiceConfiguration()
        {
            string filePath = Environment.SystemDirectory + @"\sc.exe";
            string args = string.Format("delete \"{0}\"", hardwareServiceInstaller.ServiceName);
            RunProcess(filePath, args);
        }

        private int RunProcess(string fileName, string args)
        {
            using (Process process = new Process())
            {
                process.StartInfo.FileName = fileName;
                process.StartInfo.Arguments = args;
                process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                process.Start();
                // This blocks with no timeout, so in BeforeInstall the stop finishes before the
                // delete starts. A tool that hangs also stalls the installer.
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
