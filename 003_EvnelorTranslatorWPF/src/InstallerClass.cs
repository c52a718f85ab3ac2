/*
 * Installer hook that runs once an installation commits: it finds a running window titled "Cylania
 * Translator", deletes the saved layout.json under the roaming application-data folder, starts the
 * assembly's own file from its folder, then waits three seconds and ends that window's process.
 * The constructor creates the container that Dispose later releases, and attaches the Committed
 * handler. Every step sits inside try/catch blocks that swallow exceptions, so a failure in any
 * step never reaches the installer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;



namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// RunInstaller(true) lets installation tools find this class in the assembly and run it.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        private IContainer components = null;

        public InstallerClass()
        {
            InitializeComponent();
            Committed += InstallerClass_Committed;
        }

        private void InstallerClass_Committed(object sender, InstallEventArgs e)
        {
            try
            {
                Process installerProcess = null;
                // Only processes with a non-empty main window title are kept. If several have a
                // matching title, the last one in the list is chosen.
                List<Process> allProcess = Process.GetProcesses().Where((p => !string.IsNullOrEmpty(p.MainWindowTitle))).ToList();
                foreach (var process in allProcess)
                {
                    int pId = process.Id;
                    string title = process.MainWindowTitle; // The title of the main window.
                    if (title.Trim() == "Cylania Translator")
                        installerProcess = process;
                }

                try
                {
                    string localdataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CylaniaTranslator");
                    string fileLayoutName = "layout.json";
                    fileLayoutName = Path.Combine(localdataPath, fileLayoutName);
                    if (File.Exists(fileLayoutName)) 
                        File.Delete(fileLayoutName);
                }
                catch (Exception)
                {
                }

                string filepath = Assembly.GetExecutingAssembly().Location;
                // The working directory is set to the assembly's folder first, so the started
                // process inherits it and resolves relative paths from there.
                Directory.SetCurrentDirectory(Path.GetDirectoryName(filepath));
                System.Diagnostics.Process.Start(filepath);
                // The kill runs three seconds after the launch, and Wait blocks the commit handler
                // until it completes.
                Task task = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(3000);
                        if (installerProcess != null)
                            installerProcess.Kill();
                    }
                    catch (Exception)
                    {
                    }
                });
                task.Wait();
            }
            catch (Exception) { }
        }

        private void InstallerClass_AfterInstall(object sender, InstallEventArgs e)
        {
            MessageBox.Show("InstallerClass_AfterInstall");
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
            components = new System.ComponentModel.Container();
        }
    }
}
