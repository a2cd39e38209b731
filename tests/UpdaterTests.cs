/*
 * Tests the update hand-off. ReadRequest accepts update.request only when its hash and version
 * match the named build and that version is newer than the running one. StopPrevious signals a
 * running copy through a named event, waits for its reply and then for the gate mutex. Apply
 * refuses, and RouteInstalledLaunch declines, a folder with no installed executable.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace MelsaTia.Tests
{
    public class UpdaterTests : TempFolderTest
    {
        static readonly Version Older = new Version(1, 1, 0, 0);

        void WriteRequest(string token, string hash, string version)
        {
            // The request always names the built assembly, so only the token, hash and claimed
            // version vary.
            File.WriteAllText(Path.Combine(Folder, "update.request"), Store.Json.Serialize(new UpdateRequest { Token = token, Source = Built, Hash = hash, Version = version }));
        }

        [Fact]
        public void ReadRequestTakesOnlyAnUnchangedNewerBuild()
        {
            string token = Guid.NewGuid().ToString("N"), hash = Updater.Hash(Built), version = Updater.VersionOf(Built).ToString();
            Assert.Equal("1.2.0.0", version);
            WriteRequest(token, hash, version);
            Assert.Equal(token, Updater.ReadRequest(Folder, Older).Token);
            // A build of the same version as the running one is refused; it must be strictly
            // newer.
            Assert.Throws<IOException>(() => Updater.ReadRequest(Folder, new Version(1, 2, 0, 0)));
            WriteRequest(token, hash.Substring(1) + "0", version);
            // A hash altered in one character, a version the file doesn't carry, or a token with a
            // non-hex character each makes ReadRequest throw.
            Assert.Throws<IOException>(() => Updater.ReadRequest(Folder, Older));
            WriteRequest(token, hash, "1.3.0.0");
            Assert.Throws<IOException>(() => Updater.ReadRequest(Folder, Older));
            WriteRequest(token.Substring(1) + "g", hash, version);
            Assert.Throws<IOException>(() => Updater.ReadRequest(Folder, Older));
        }

        // The running copy as Main.ReceiveUpdate acts: it holds the app gate, wakes on the event,
        // reads the request, replies and, when ready, lets the gate go.
        void HandOff(string status, Action<Mutex, string> caller)
        {
            string eventName = "BelsaBex-Test-" + Guid.NewGuid().ToString("N");
            using (var gate = new Mutex(false, "BelsaBex-Gate-" + Guid.NewGuid().ToString("N")))
            using (var signal = new EventWaitHandle(false, EventResetMode.AutoReset, eventName))
            using (var held = new ManualResetEventSlim())
            using (var done = new ManualResetEventSlim())
            {
                var listener = new Thread(() =>
                {
                    gate.WaitOne();
                    held.Set();
                    if (signal.WaitOne(10000)) Updater.Reply(Folder, Updater.ReadRequest(Folder, Older), status, status == "ready" ? "" : "Phần phụ huynh đang mở.");
                    // A busy listener holds the gate until the caller finishes, so StopPrevious
                    // gets the reply while the gate is still taken.
                    if (status != "ready") done.Wait(10000);
                    // A mutex must be released by the thread that acquired it, so the listener
                    // releases its own hold.
                    gate.ReleaseMutex();
                });
                listener.Start();
                // The caller starts only after the listener owns the gate.
                held.Wait();
                try { caller(gate, eventName); }
                finally { done.Set(); listener.Join(); }
            }
        }

        [Fact]
        public void StopPreviousWaitsForTheRunningCopy()
        {
            HandOff("ready", (gate, eventName) =>
            {
                Updater.StopPrevious(Folder, Built, gate, eventName, 10000);
                // In the ready case StopPrevious returns with the gate owned by the calling
                // thread, which must release it.
                gate.ReleaseMutex();
            });
            HandOff("busy", (gate, eventName) =>
                Assert.Equal("Phần phụ huynh đang mở.", Assert.Throws<InvalidOperationException>(() => Updater.StopPrevious(Folder, Built, gate, eventName, 10000)).Message));
            using (var gate = new Mutex())
                Assert.Throws<IOException>(() => Updater.StopPrevious(Folder, Built, gate, "BelsaBex-None-" + Guid.NewGuid().ToString("N"), 1000));
        }

        [Fact]
        public void ApplyAndRouteLeaveFirstSetupAlone()
        {
            var at = Locations();
            Assert.False(Updater.RouteInstalledLaunch(at, new UserStartupRegistration(), new UserAppRegistration()));
            Store.Save(at.Config, new Settings());
            // Settings without the installed executable make Apply throw and copy nothing.
            Assert.Throws<IOException>(() => Updater.Apply(at, new UserStartupRegistration(), new UserAppRegistration()));
            Assert.False(File.Exists(Path.Combine(at.Directory, "BelsaBex.exe")));
            at.Source = Path.Combine(at.Directory, "BelsaBex.exe");
            // A launch from the installed executable's own path is not rerouted.
            Assert.False(Updater.RouteInstalledLaunch(at, new UserStartupRegistration(), new UserAppRegistration()));
        }
    }
}
