using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;

namespace PortablePersonality.Service.Installation
{
    /// <summary>
    /// RunInstaller(true) lets installer tools discover and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        [DllImport("User32.dll")]
        private static extern Boolean SetForegroundWindow(IntPtr hWnd);

        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller = null;
        private System.ServiceProcess.ServiceInstaller serviceInstaller = null;


        public Installer()
        {
            InitializeComponent();
        }

        #region InstallerOverrides
        public override void Install(IDictionary stateServer)
        {
            try
            {
                // Install the Service and its registry entries
                base.Install(stateServer);

                // Start UI to get user settings
                RegistryKey rKey = Registry.LocalMachine.OpenSubKey(Config.RegistryKey);

                // Get the installation directory to obtain the P2Config executable
                object val = null;
                // This only works after base.Install, because registering the service is what
                // writes ImagePath.
                if (null == (val = rKey.GetValue("ImagePath")))
                {
                    throw new Exception("Service's Image Path cannot be retrieved from Registry");
                }
                string imagePath = (string)val;
                // A path with spaces may be stored in quotes, which FileInfo would not accept.
                imagePath = imagePath.Trim('"');

                FileInfo fInfo = new FileInfo(imagePath);
                string imageDirectory = fInfo.DirectoryName;

                // Start P2Config with a visible window
                ProcessStartInfo psi = new ProcessStartInfo(imageDirectory + @"\P2Config.exe");
                if (psi != null)
                {
                    Process p = Process.Start(psi);
                    p.WaitForInputIdle(); // its main window exists from here on
                    // Brings the configuration window in front of the setup UI. Install then
                    // blocks until P2Config exits.
                    SetForegroundWindow(p.MainWindowHandle);
                    p.WaitForExit();
                    p.Close();
                }
                else
                {
                    throw new Exception("\"" + imageDirectory + @"\P2Config.exe" + "\" cannot be started");
                }
            }
            catch (Exception e)
            {
                // Every failure becomes an InstallException, so the installer framework treats the
                // install as failed and rolls it back.
                string exMsg = "Error during custom installation: " + e.TargetSite + " " + e.ToString();
                throw new InstallException(exMsg, e);
            }
        }

        public override void Uninstall(IDictionary stateServer)
        {
            // A Win32Exception ends the uninstall without an error; any other exception is
            // rethrown as an InstallException.
            try
            {
                // Uninstall the Service and its registry entries
                base.Uninstall(stateServer);

                // DeleteEventSource throws for a source that is not registered, so check first.
                if (EventLog.SourceExists(Config.EventLogSource))
                    EventLog.DeleteEventSource(Config.EventLogSource);
                
                return;
            }
            catch (Win32Exception) { }
            catch (Exception e)
            {
                throw new InstallException("An error occured during the custom uninstallation:\n" + e.ToString(), e);
            }
        }
        #endregion InstallerOverrides

        #region RegistryHelpers

        private bool TryGetSubKey(RegistryKey parentKey, string subKeyName, out RegistryKey subKey)
        {
            // On false, subKey is null.
            return (null != (subKey = parentKey.OpenSubKey(subKeyName)));
        }

        private bool TryGetValue(RegistryKey parentKey, string valueName, out string value)
        {
            // A missing value yields an empty string and false.
            value = "";
            object val = null;
            if (null != (val = parentKey.GetValue(valueName)))
            {
                value = val.ToString();
            }
            return (val != null);
        }

        private string[] FindSourceNamesFromLog(string logName)
        {
            List<string> sourceNames = new List<string>();
            // An absent log key or one without subkeys gives an empty array.
            RegistryKey rKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Eventlog\" + logName);
            if (null != rKey && rKey.SubKeyCount > 0)
            {
                string[] asK = rKey.GetSubKeyNames();
                sourceNames.Capacity = rKey.SubKeyCount;
                sourceNames.AddRange(asK);
            }
            return sourceNames.ToArray();
        }

        #endregion RegistryHelpers 

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base part is disposed even when components is null.
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = Config.ServiceDescription;
            this.serviceInstaller.ServiceName = Config.ServiceNameInternal;
            this.serviceInstaller.DisplayName = Config.ServiceName;
            this.serviceInstaller.StartType = ServiceStartMode.Automatic;
            // 
            // Installer (the installer of the P2 Service)
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceInstaller,
            this.serviceProcessInstaller});
        }

        #endregion
    }
}
