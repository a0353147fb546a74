/*
 * Runs as an installer custom action. After the base install it reads setup parameters, launches a
 * program in the product's DriverCtrl folder with type and printer arguments, then silently
 * imports a registry file from that folder. Before uninstall it launches the same program again,
 * without the registry step. Failures in either step are caught and ignored, so they never stop
 * the install or uninstall.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;

namespace installprinter
{
    /// <summary>
    /// RunInstaller(true) lets installer tools find and run this class from the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {

        public InstallerClass()
            : base()
        {
        }

        private void MyInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
        }


        private void MyInstaller_Committing(object sender, InstallEventArgs e)
        {
        }


        private void MyInstaller_Committed(object sender, InstallEventArgs e)
        {
        }

        public override void Install(System.Collections.IDictionary savedState)
        {
            base.Install(savedState);

        }
        protected override void OnAfterInstall(System.Collections.IDictionary savedState)
        {
            base.OnAfterInstall(savedState);
            try
            {
                // A missing key yields null, which string.Format writes as an empty string.
                string type = Context.Parameters["type"];
                string printer = Context.Parameters["printer"];
                string name = Context.Parameters["name"];
                string file = Context.Parameters["file"];
                string reg = Context.Parameters["reg"];
                // Quotes keep the space in Program Files inside one argument; name A and reg b.reg
                // give "C:\Program Files\FenviVia\A\DriverCtrl\b.reg".
                string regpath = string.Format("\"C:\\Program Files\\FenviVia\\{0}\\DriverCtrl\\{1}\"", name, reg);
                string file_path = string.Format("\"C:\\Program Files\\FenviVia\\{0}\\DriverCtrl\\{1}\"", name, file);
                string cmd = string.Format("{0} {1}", type, printer);
                // Process.Start does not wait, so the registry import can begin before this
                // program exits.
                Process.Start(file_path, cmd);
                Process.Start("regedit", "/s " + regpath);
            }
            catch
            {

            }


        }
        /// <summary>
        /// Runs before the uninstall removes files, so the program can still be started.
        /// </summary>
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
            try
            {
                string type = Context.Parameters["type"];
                string printer = Context.Parameters["printer"];
                string name = Context.Parameters["name"];
                string file = Context.Parameters["file"];
                string file_path = string.Format("\"C:\\Program Files\\FenviVia\\{0}\\DriverCtrl\\{1}\"", name, file);
                string cmd = string.Format("{0} {1}", type, printer);
                Process.Start(file_path, cmd);
            }
            catch
            {

            }


        }

        public override void Commit(System.Collections.IDictionary savedState)
        {
            base.Commit(savedState);

        }

        public override void Rollback(System.Collections.IDictionary savedState)
        {
            base.Rollback(savedState);

        }
    }
}
