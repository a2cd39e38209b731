/*
 * Tests that Installer.Install copies the built assembly into the install folder, saves the
 * settings and writes the user's Run value and Apps-list entry. It also tests that a failing
 * startup registration undoes a first install and leaves an earlier install byte for byte as it
 * was.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace MelsaTia.Tests
{
    public class InstallTests : TempFolderTest
    {
        class FailingStartup : IStartupRegistration
        {
            /// <summary>
            /// Install reports this refusal as an IOException, not as the
            /// UnauthorizedAccessException thrown here.
            /// </summary>
            public void Set(bool enabled, string executable) { throw new UnauthorizedAccessException("Run key refused"); }
        }

        [Fact]
        public void FirstInstallCopiesSavesAndRegisters()
        {
            var at = Locations();
            var result = Installer.Install(WithPin(), true, true, at, new UserStartupRegistration(), new UserAppRegistration());

            string exe = Path.Combine(at.Directory, "BelsaBex.exe");
            Assert.Equal(exe, result.Executable);
            Assert.Equal(File.ReadAllBytes(Built), File.ReadAllBytes(exe));
            var saved = Store.Load(at.Config);
            Assert.True(Store.CheckPin(saved, "4321"));
            Assert.True(saved.AutoStart);
            // The Run value and the uninstall command both quote the executable path, so a path
            // with spaces stays one argument.
            Assert.Equal("\"" + exe + "\" --startup", RegistryValue(RunKey, "BelsaBex"));
            Assert.Equal("\"" + exe + "\" --request-uninstall", RegistryValue(AppKey, "UninstallString"));
            Assert.Equal("1.2.0.0", RegistryValue(AppKey, "DisplayVersion"));
            // Shell links and the scheduled task are missing here: the startup extras, the Start menu and the Desktop shortcut each warn.
            Assert.Equal(3, result.Warnings.Count);

            // A repeat install leaves a single executable with no side copies and keeps the
            // previous settings file as settings.dat.bak.
            Installer.Install(saved, false, false, at, new UserStartupRegistration(), new UserAppRegistration());
            Assert.Equal(new[] { "BelsaBex.exe" }, Directory.GetFiles(at.Directory, "BelsaBex.exe*").Select(Path.GetFileName));
            Assert.True(File.Exists(at.Config + ".bak"));
        }

        [Fact]
        public void FailedStartupRegistrationRollsBack()
        {
            var at = Locations();
            Assert.Throws<IOException>(() => Installer.Install(WithPin(), false, true, at, new FailingStartup(), new UserAppRegistration()));
            // After the rolled-back first install only the log is left: no executable, no settings
            // and no uninstall entry.
            Assert.Equal(new[] { "install.log" }, Directory.GetFiles(at.Directory).Select(Path.GetFileName));
            Assert.Null(RegistryValue(AppKey, "UninstallString"));

            Installer.Install(WithPin(), false, true, at, new UserStartupRegistration(), null);
            // A backup may not exist yet, so null stands for its absence and the same check is
            // repeated after the failure.
            byte[] config = File.ReadAllBytes(at.Config), backup = File.Exists(at.Config + ".bak") ? File.ReadAllBytes(at.Config + ".bak") : null;
            var changed = WithPin();
            changed.Minutes = 30;
            var error = Assert.Throws<IOException>(() => Installer.Install(changed, false, false, at, new FailingStartup(), null));
            Assert.Contains("Windows chưa cho phép ghi", error.Message);
            Assert.Equal(config, File.ReadAllBytes(at.Config));
            Assert.Equal(backup, File.Exists(at.Config + ".bak") ? File.ReadAllBytes(at.Config + ".bak") : null);
            Assert.Equal(File.ReadAllBytes(Built), File.ReadAllBytes(Path.Combine(at.Directory, "BelsaBex.exe")));
            // No temporary, staged or displaced copies remain after rollback.
            Assert.Empty(Directory.GetFiles(at.Directory, "*.previous").Concat(Directory.GetFiles(at.Directory, "*.new")).Concat(Directory.GetFiles(at.Directory, "*.tmp")));
        }
    }
}
