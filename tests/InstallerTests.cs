/*
 * Runs the installer's install routine into a random temp folder and checks that the app, the
 * worker script and the icon land there. It also checks that the progress callback ends at 100 and
 * that the per-user registry key records the folder and version, which GetSavedOrDefaultDir then
 * returns.
 */
using System.Collections.Generic;
using System.IO;
using AuraGraphiteStudioInstaller;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void PerformInstallExtractsPayloadWritesRegistryAndReportsProgress()
    {
        string dir = Path.Combine(Path.GetTempPath(), "aura_install_" + Path.GetRandomFileName());
        var steps = new List<int>();
        Program.PerformInstall(dir, (pct, msg) => steps.Add(pct));

        Assert.True(File.Exists(Path.Combine(dir, "AURAGraphiteStudio.exe")));
        Assert.True(File.Exists(Path.Combine(dir, "ai_core", "graphite_worker.py")));
        Assert.True(File.Exists(Path.Combine(dir, "aura_graphite.ico")));
        Assert.Equal(100, steps[steps.Count - 1]);
        using (var k = Registry.CurrentUser.OpenSubKey(@"Software\AURA\GraphiteStudio"))
        {
            Assert.Equal(dir, k.GetValue("InstallDir"));
            Assert.Equal(Program.AppVersion, k.GetValue("Version"));
        }
        Assert.Equal(dir, Program.GetSavedOrDefaultDir());
        Directory.Delete(dir, true);
    }
}
