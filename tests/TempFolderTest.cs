using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The install and uninstall tests share the user's Run and Uninstall keys, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaTia.Tests
{
    /// <summary>
    /// A fresh temporary folder for each test, with install locations inside it, removed afterwards
    /// together with the Run value and Apps-list entry that an install leaves in the registry.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", AppKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelsaBex";
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "belsabex-" + Guid.NewGuid().ToString("N"));
        protected static readonly string Built = typeof(Engine).Assembly.Location;

        protected TempFolderTest() { Directory.CreateDirectory(Folder); }

        protected InstallLocations Locations()
        {
            string app = Path.Combine(Folder, "app");
            return new InstallLocations { Source = Built, Directory = app, Config = Path.Combine(app, "settings.dat"),
                StartMenuLink = Path.Combine(Folder, "menu", "Bách Nhật.lnk"), DesktopLink = Path.Combine(Folder, "desktop", "Bách Nhật.lnk") };
        }

        protected static Settings WithPin()
        {
            var settings = new Settings { ChildName = "An", Minutes = 10 };
            Store.SetPin(settings, "4321");
            return settings;
        }

        protected static object RegistryValue(string key, string name)
        {
            using (var open = Registry.CurrentUser.OpenSubKey(key)) return open == null ? null : open.GetValue(name);
        }

        public void Dispose()
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey)) run.DeleteValue("BelsaBex", false);
            Registry.CurrentUser.DeleteSubKeyTree(AppKey, false);
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
