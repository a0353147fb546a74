/*
 * This test finds every installer type in the installprinter assembly that InstallUtil would run
 * and checks that there is exactly one. It then drives that installer's Install, Commit and
 * Uninstall in order, using one set of command-line parameters and one shared state dictionary.
 * The test passes only if none of the three steps throws.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using Xunit;

namespace FenviVia.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallCommitAndUninstallEndInTheInstallersOwnCatchWithoutTheDriverControlProgram()
        {
            // InstallUtil runs every public Installer that carries [RunInstaller(true)].
            Type[] oTypes = typeof(installprinter.InstallerClass).Assembly.GetTypes()
                .Where(oType => typeof(Installer).IsAssignableFrom(oType) && TypeDescriptor.GetAttributes(oType).Contains(new RunInstallerAttribute(true)))
                .ToArray();
            // Exactly one type qualifies, and it must be InstallerClass.
            Assert.Equal(new[] { typeof(installprinter.InstallerClass) }, oTypes);

            Installer oInstaller = (Installer)Activator.CreateInstance(oTypes[0]);
            // InstallContext parses each "/key=value" entry into its Parameters, and the installer
            // reads them from there.
            oInstaller.Context = new InstallContext(null, new[] { "/type=1", "/printer=FenviVia PDF", "/name=FenviVia_Printer", "/file=DriverCtrl.exe", "/reg=FenviVia.reg" });
            // The same dictionary passes through all three steps, so state saved by Install is
            // available to Commit and Uninstall.
            IDictionary oState = new Hashtable();
            oInstaller.Install(oState);
            oInstaller.Commit(oState);
            oInstaller.Uninstall(oState);
        }
    }
}
