/*
 * Tests Uninstaller.Remove and Uninstaller.Run. Remove deletes the app's own files, Run value and
 * Apps-list entry from a folder within the allowed one, and returns leftovers as failure text. Run
 * reads an uninstall request from the install folder and refuses malformed tokens.
 */
using System;
using System.IO;
using Xunit;

namespace MelsaTia.Tests
{
    public class UninstallTests : TempFolderTest
    {
        [Fact]
        public void RemoveDeletesOnlyTheAppsFiles()
        {
            var at = Locations();
            Installer.Install(WithPin(), true, true, at, new UserStartupRegistration(), new UserAppRegistration());
            Store.Save(at.Config, WithPin());
            // The pause marker is one of the app's own files, which Remove deletes.
            Recovery.Pause(at.Directory);
            string notes = Path.Combine(at.Directory, "notes.txt");
            File.WriteAllText(notes, "của bé");
            // The plan names the folder to clear and the folder it must lie within; here they are
            // the same.
            var plan = new RemovalPlan { Directory = at.Directory, AllowedDirectory = at.Directory + Path.DirectorySeparatorChar, DesktopLink = at.DesktopLink, StartMenuLink = at.StartMenuLink };

            var failures = Uninstaller.Remove(plan, new UserStartupRegistration(), new UserAppRegistration());
            // The user's own file is kept and reported, while everything the install and the pause
            // created is gone.
            Assert.Equal(new[] { notes }, Directory.GetFileSystemEntries(at.Directory));
            Assert.Contains(failures, f => f.Contains("Giữ lại file khác"));
            Assert.Null(RegistryValue(RunKey, "BelsaBex"));
            Assert.Null(RegistryValue(AppKey, "UninstallString"));

            File.Delete(notes);
            // A second Remove over the removed install still succeeds and, with no foreign file
            // left, deletes the folder itself.
            Assert.DoesNotContain(Uninstaller.Remove(plan, new UserStartupRegistration(), new UserAppRegistration()), f => f.Contains("Giữ lại file khác"));
            Assert.False(Directory.Exists(at.Directory));
        }

        [Fact]
        public void RemoveRefusesOtherFoldersAndRunABadToken()
        {
            string other = Path.Combine(Folder, "other"), file = Path.Combine(other, "BelsaBex.exe");
            Directory.CreateDirectory(other);
            File.WriteAllText(file, "");
            // A folder outside AllowedDirectory is refused with IOException before anything in it
            // is deleted.
            Assert.Throws<IOException>(() => Uninstaller.Remove(new RemovalPlan { Directory = other, AllowedDirectory = Path.Combine(Folder, "app") }, new UserStartupRegistration(), new UserAppRegistration()));
            Assert.True(File.Exists(file));
            // A drive root: "C:\" is refused with IOException on Windows; Mono's "/" is refused before any step too.
            string root = Path.GetPathRoot(Folder);
            Assert.ThrowsAny<Exception>(() => Uninstaller.Remove(new RemovalPlan { Directory = root, AllowedDirectory = root }, new UserStartupRegistration(), new UserAppRegistration()));
            Assert.True(File.Exists(Built));

            // Run reads its request from the install folder under LocalApplicationData, here moved into the temp folder.
            string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            try
            {
                Assert.StartsWith(Folder, Uninstaller.InstallDirectory);
                Directory.CreateDirectory(Uninstaller.InstallDirectory);
                // Each request file carries the same token passed to Run, so the refusal rests on
                // the token's form alone. The tokens are empty, short, 32 characters with a
                // non-hex one, and hyphenated.
                foreach (var token in new[] { "", "1234", Guid.NewGuid().ToString("N").Substring(1) + "z", Guid.NewGuid().ToString() })
                {
                    File.WriteAllLines(Path.Combine(Uninstaller.InstallDirectory, "uninstall.request"), new[] { token, "1", Built });
                    Assert.Contains("chưa hợp lệ", Assert.Throws<IOException>(() => Uninstaller.Run(token)).Message);
                }
            }
            finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
        }
    }
}
