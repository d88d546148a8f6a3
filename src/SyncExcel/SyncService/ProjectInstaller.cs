/*
 * Installer, run by the .NET install tooling, that registers the Windows service under the
 * LocalSystem account and moves its config and key files around install and uninstall. After
 * install it creates the tmp and logs folders and moves the config, connection and key files from
 * the parent folder into the executable's folder. Before uninstall it copies those files back up
 * to the parent, and after uninstall it empties the executable's folder, so a later install can
 * pick them up again. All paths are derived from the assemblyPath installer parameter.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.IO;
using SyncExcel.Core;

namespace SyncExcel
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private System.ComponentModel.IContainer components = null;
        private ServiceProcessInstaller syncExcelServiceProcessInstaller1;
        private ServiceInstaller syncExcelServiceInstaller1;
        /// <summary>
        /// Each name starts with the directory separator so it can be concatenated straight onto a
        /// folder path, for example "C:\App" plus "\syncexcel.config".
        /// </summary>
        readonly string connectionName = Path.DirectorySeparatorChar + "excelfiles.config";
        readonly string configName = Path.DirectorySeparatorChar + "syncexcel.config";
        readonly string keyName = Path.DirectorySeparatorChar + "EXCELSYNC.key";
        /// <summary>
        /// DeleteFilesUninstall leaves only the file with this name in place.
        /// </summary>
        readonly string exeName = @"SynExcel.exe";
        public ProjectInstaller()
        {
            InitializeComponent();
        }

        private void SyncExcelServiceInstaller1_AfterInstall(object sender, InstallEventArgs e)
        {
            CreateFolder("tmp");
            CreateFolder("logs");
            CopyConfigFilesFromRootToApp();
        }

        private void SyncExcelServiceInstaller1_AfterUninstall(object sender, InstallEventArgs e)
        {
            DeleteFilesUninstall();
        }

        private void SyncExcelServiceInstaller1_BeforeUninstall(object sender, InstallEventArgs e)
        {
            CopyConfigFilesFromAppToRoot();
        }

        /// <summary>
        /// Copy config files located on the root path to debug/release. Than delete them from root
        /// </summary>
        private void CopyConfigFilesFromRootToApp()
        {
            // The root is the parent of the executable's folder, which is where a previous
            // uninstall staged these files.
            var keyfile = string.Concat(InstallationRootPath(), keyName);
            var configFile = string.Concat(InstallationRootPath(), configName);
            var connectionFile = string.Concat(InstallationRootPath(), connectionName);
            if (File.Exists(configFile))
            {
                var destFile = string.Concat(InstallationPath(), configName);
                // The config file is copied through ConfigManager.CopyData, while the connection
                // and key files use a plain overwriting File.Copy.
                ConfigManager.CopyData(configFile, destFile);
                // Each source is deleted after copying, so no copies remain in the root folder
                // once they are in the app folder.
                File.Delete(configFile);
            }
            if (File.Exists(connectionFile))
            {
                var destFile = string.Concat(InstallationPath(), connectionName);
                File.Copy(connectionFile, destFile, true);
                File.Delete(connectionFile);
            }

            if (File.Exists(keyfile))
            {
                var destFile = string.Concat(InstallationPath(), keyName);
                File.Copy(keyfile, destFile, true);
                File.Delete(keyfile);
            }
        }


        /// <summary>
        /// Copy config files located on the debug/release folder to root. 
        /// </summary>
        private void CopyConfigFilesFromAppToRoot()
        {

            var keyfile = string.Concat(InstallationRootPath(), keyName);
            var keyfileApp = string.Concat(InstallationPath(), keyName);

            var configFile = string.Concat(InstallationRootPath(), configName);
            var configFileApp = string.Concat(InstallationPath(), configName);

            var connectionFile = string.Concat(InstallationRootPath(), connectionName);
            var connectionFileApp = string.Concat(InstallationPath(), connectionName);

            if (File.Exists(configFileApp))
            {
                // These files are only copied, not moved, because DeleteFilesUninstall clears the
                // app folder after uninstall anyway.
                File.Copy(configFileApp, configFile, true);
            }
            if (File.Exists(connectionFileApp))
            {
                File.Copy(connectionFileApp, connectionFile, true);
            }

            if (File.Exists(keyfileApp))
            {
                File.Copy(keyfileApp, keyfile, true);
            }

        }

        private void DeleteFilesUninstall()
        {
            // Every file except the executable is deleted, and every subfolder, including tmp and
            // logs, is removed recursively.
            var diApp = new DirectoryInfo(this.InstallationPath());
            foreach (var file in diApp.EnumerateFiles())
            {
                if (file.Name != exeName)
                    file.Delete();
            }
            foreach (var dir in diApp.EnumerateDirectories())
            {
                dir.Delete(true);
            }
        }
        private string InstallationPath()
        {
            // assemblyPath is the full path of the installed executable, so its directory is the
            // installation folder.
            var assemblyPath = Context.Parameters["assemblyPath"];
            return Path.GetDirectoryName(assemblyPath);
        }
        private string InstallationRootPath()
        {
            var assemblyPath = InstallationPath();
            return Path.GetDirectoryName(assemblyPath);
        }
        private void CreateFolder(string folderName)
        {
            var folderPath = Path.Combine(InstallationPath(), folderName);

            //create the folder if it does not exist yet
            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.syncExcelServiceProcessInstaller1 = new ServiceProcessInstaller();
            this.syncExcelServiceInstaller1 = new ServiceInstaller();
            this.syncExcelServiceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.syncExcelServiceProcessInstaller1.Password = null;
            this.syncExcelServiceProcessInstaller1.Username = null;
            this.syncExcelServiceInstaller1.Description = "Excel Integration Module for PrileVan";
            this.syncExcelServiceInstaller1.DisplayName = "PrileVan Excel Integration";
            this.syncExcelServiceInstaller1.ServiceName = "PrileVan Excel Integration";
            this.syncExcelServiceInstaller1.AfterInstall += new InstallEventHandler(this.SyncExcelServiceInstaller1_AfterInstall);
            this.syncExcelServiceInstaller1.AfterUninstall += new InstallEventHandler(this.SyncExcelServiceInstaller1_AfterUninstall);
            this.syncExcelServiceInstaller1.BeforeUninstall += new InstallEventHandler(this.SyncExcelServiceInstaller1_BeforeUninstall);
            this.Installers.AddRange(new Installer[] {
                this.syncExcelServiceProcessInstaller1,
                this.syncExcelServiceInstaller1});
        }
    }
}
