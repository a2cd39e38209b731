/*
 * Replaces a running per-user copy of the app with a newer executable, and removes an install.
 * RouteInstalledLaunch holds a per-user upgrade mutex and then the app gate mutex. When the
 * installed copy is older and another process holds the gate, StopPrevious writes update.request,
 * signals the named event and polls until the gate comes free. Apply then reinstalls from the
 * saved settings, and StartInstalled launches the installed exe with --wait-parent. ReadRequest
 * validates update.request and Reply answers through update.reply. Uninstaller.Start hands off to
 * a temp-copy worker through uninstall.request, and Run checks that file before Remove deletes a
 * fixed list of files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace MelsaTia
{
    public static class Updater
    {
        /// <summary>
        /// Both names carry the Local\ prefix and the user name, so each signed-in user in a
        /// session gets a separate gate mutex and update event.
        /// </summary>
        public static string AppMutexName { get { return "Local\\BelsaBex-" + System.Environment.UserName; } }
        public static string EventName { get { return "Local\\BelsaBex-Update-" + System.Environment.UserName; } }

        public static Version VersionOf(string file)
        {
            Version result;
            return System.IO.File.Exists(file) && Version.TryParse(System.Diagnostics.FileVersionInfo.GetVersionInfo(file).FileVersion, out result) ? result : new Version(0, 0, 0, 0);
        }

        /// <summary>
        /// Both paths are expanded and compared case-insensitively, so "C:\App\..\App\x.exe"
        /// matches "c:\app\X.EXE". Trailing separators are not trimmed here, unlike
        /// Uninstaller.Full.
        /// </summary>
        public static bool SamePath(string a, string b)
        {
            return string.Equals(System.IO.Path.GetFullPath(a), System.IO.Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        // AbandonedMutexException proves this process now owns an inactive gate; the cleanup path still releases it once.
        public static bool TryAcquire(Mutex gate, int milliseconds)
        {
            try { return gate.WaitOne(milliseconds); }
            catch (AbandonedMutexException) { return true; }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters with no dashes. This is the same form StopPrevious
        /// writes into the request and ReadRequest compares against, so both sides must keep using
        /// this method.
        /// </summary>
        public static string Hash(string file)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create()) using (var stream = System.IO.File.OpenRead(file))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Does nothing without the --wait-parent marker. It throws when the following id is
        /// missing, unparsable or equal to this process's own id. GetProcessById throwing
        /// ArgumentException means the parent has already exited, which counts as success;
        /// otherwise it waits up to 30 seconds.
        /// </summary>
        public static void WaitForParent(string[] args)
        {
            int marker = Array.IndexOf(args, "--wait-parent");
            if (marker < 0) return;
            int id;
            if (marker + 1 >= args.Length || !int.TryParse(args[marker + 1], out id) || id == Process.GetCurrentProcess().Id)
                throw new System.IO.IOException("Chưa mở được bản đã cài.");
            try { using (var process = Process.GetProcessById(id)) if (!process.WaitForExit(30000)) throw new System.IO.IOException("Bản trước chưa đóng. Hãy thử mở lại ứng dụng."); }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Any failure loading the primary file falls back to the .bak copy. If no .bak exists, the
        /// original exception is rethrown. If loading the .bak also fails, that second exception
        /// propagates instead.
        /// </summary>
        public static Settings LoadSettings(string path)
        {
            try { return Store.Load(path); }
            catch
            {
                if (System.IO.File.Exists(path + ".bak")) return Store.Load(path + ".bak");
                throw;
            }
        }

        public static UpdateRequest ReadRequest(string directory, Version runningVersion)
        {
            var request = Store.Json.Deserialize<UpdateRequest>(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "update.request")));
            if (request == null || string.IsNullOrEmpty(request.Token) || request.Token.Length != 32 || !System.Linq.Enumerable.All(request.Token, System.Uri.IsHexDigit) ||
                string.IsNullOrEmpty(request.Source) || !System.IO.File.Exists(request.Source))
                throw new System.IO.IOException("Yêu cầu cập nhật chưa hợp lệ.");
            var actual = VersionOf(request.Source);
            if (System.Reflection.AssemblyName.GetAssemblyName(request.Source).Name != "BelsaBex" ||
                    System.Diagnostics.FileVersionInfo.GetVersionInfo(request.Source).ProductName != "Bách Nhật PC" ||
                        actual <= runningVersion || actual.ToString() != request.Version || Hash(request.Source) != request.Hash)
                throw new System.IO.IOException("File cập nhật chưa đúng hoặc đã thay đổi.");
            return request;
        }

        /// <summary>
        /// The reply goes to a .new file first and is then swapped in with Replace or Move, so a
        /// reader of update.reply never sees a half-written file. It carries this process id so the
        /// requester can wait for this process to exit.
        /// </summary>
        public static void Reply(string directory, UpdateRequest request, string status, string message)
        {
            string path = System.IO.Path.Combine(directory, "update.reply"), tmp = path + ".new";
            System.IO.File.WriteAllText(tmp, Store.Json.Serialize(new UpdateReply {
                Token = request.Token, Status = status, Message = message, ProcessId = Process.GetCurrentProcess().Id }));
            if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null);
            else System.IO.File.Move(tmp, path);
        }

        /// <summary>
        /// Returns null when the file is missing, unreadable or holds a different token, so a reply
        /// left over from an earlier attempt is ignored. Exception types other than IOException and
        /// ArgumentException propagate.
        /// </summary>
        static UpdateReply ReadReply(string directory, string token)
        {
            try { var value = Store.Json.Deserialize<UpdateReply>(System.IO.File.ReadAllText(System.IO.Path.Combine(directory, "update.reply"))); return value != null && value.Token == token ? value : null; }
            catch (System.IO.IOException) { return null; }
            catch (ArgumentException) { return null; }
        }

        /// <summary>
        /// Requires the named event to exist already; otherwise it throws an IOException telling
        /// the user to stop the app manually. On a normal return the caller owns appGate and must
        /// release it.
        /// </summary>
        public static void StopPrevious(string directory, string source, Mutex appGate, string eventName, int timeoutMilliseconds)
        {
            EventWaitHandle request;
            try { request = EventWaitHandle.OpenExisting(eventName); }
            catch (WaitHandleCannotBeOpenedException)
            {
                throw new System.IO.IOException("Bản PC 1.1.x đang chạy chưa hỗ trợ chuyển sang bản mới tự động. Lần này, hãy mở Phụ huynh bằng PIN → Dừng ứng dụng hôm nay, rồi mở lại file mới. Từ bản 1.2 trở đi, các lần nâng cấp tiếp theo sẽ tự thay bản đang chạy.");
            }
            // A fresh token per attempt lets ReadReply tell this attempt's answer from a stale
            // update.reply.
            var update = new UpdateRequest { Token = Guid.NewGuid().ToString("N"), Source = System.IO.Path.GetFullPath(source),
                Version = VersionOf(source).ToString(), Hash = Hash(source) };
            try
            {
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "update.request"), Store.Json.Serialize(update));
                // The request file is written before the event is set, so the receiver finds the
                // file when it wakes.
                request.Set();
                var timer = Stopwatch.StartNew();
                while (timer.ElapsedMilliseconds < timeoutMilliseconds)
                {
                    // Each pass waits up to 100 ms for the gate. Getting the gate means the old
                    // app has released it.
                    if (TryAcquire(appGate, 100))
                    {
                        // If anything below throws, the gate just acquired is released before
                        // rethrowing, because the caller's finally only releases when its own flag
                        // is set.
                        try
                        {
                            var reply = ReadReply(directory, update.Token);
                            // Waits up to 10 seconds for the replying process to exit. A process
                            // that is already gone is treated as exited.
                            if (reply != null && reply.ProcessId > 0 && reply.ProcessId != Process.GetCurrentProcess().Id)
                            {
                                try
                                {
                                    using (var process = Process.GetProcessById(reply.ProcessId))
                                        if (!process.WaitForExit(10000)) throw new System.IO.IOException("Bản cũ chưa thoát hết. Hãy thử lại sau vài giây.");
                                }
                                catch (ArgumentException) { }
                            }
                            // Returns still holding the gate. RouteInstalledLaunch sets running =
                            // true, so its finally releases the gate.
                            return;
                        }
                        catch { appGate.ReleaseMutex(); throw; }
                    }
                    var failure = ReadReply(directory, update.Token);
                    // A reply with status "ready" while the gate is still held means keep polling.
                    // Any other status is a refusal, and its message becomes the thrown exception.
                    if (failure != null && failure.Status != "ready") throw new InvalidOperationException(failure.Message);
                }
                throw new System.IO.IOException("Bản đang chạy chưa đóng kịp. Cài đặt và tiến độ vẫn được giữ. Hãy đóng phần phụ huynh rồi mở lại file mới.");
            }
            finally { request.Dispose(); }
        }

        /// <summary>
        /// Settings come from LoadSettings, including its .bak fallback. An empty PinHash stops the
        /// install before Installer.Install runs.
        /// </summary>
        public static InstallResult Apply(InstallLocations locations, IStartupRegistration startup, IAppRegistration registration)
        {
            var state = LoadSettings(locations.Config);
            if (string.IsNullOrEmpty(state.PinHash)) throw new System.IO.IOException("Cấu hình cũ chưa có PIN. Hãy mở bản đã cài và hoàn tất cài đặt trước.");
            return Installer.Install(state, false, false, locations, startup, registration);
        }

        /// <summary>
        /// Returns false with no side effects when launched from the installed path, or when
        /// neither the config nor its .bak exists. The upgrade mutex is tried with a zero timeout,
        /// so a second concurrent updater fails at once.
        /// </summary>
        public static bool RouteInstalledLaunch(InstallLocations locations, IStartupRegistration startup, IAppRegistration registration)
        {
            string installed = System.IO.Path.Combine(locations.Directory, "BelsaBex.exe");
            if (SamePath(locations.Source, installed) || (!System.IO.File.Exists(locations.Config) && !System.IO.File.Exists(locations.Config + ".bak"))) return false;
            using (var upgrade = new Mutex(false, "Local\\BelsaBex-Upgrade-" + System.Environment.UserName))
            {
                if (!TryAcquire(upgrade, 0)) throw new System.IO.IOException("Một bản cập nhật Bách Nhật đang chạy. Vui lòng chờ rồi mở bản đã cài.");
                try
                {
                // Hold the app gate across the version check and the settings cutover.
                try
                {
                    using (var gate = new Mutex(false, AppMutexName))
                    {
                        // running is true when this process got the gate, meaning no other process
                        // held it. On an abandoned gate it is also true, via TryAcquire.
                        var running = TryAcquire(gate, 0);
                        try
                        {
                            if (VersionOf(locations.Source) <= VersionOf(installed))
                            {
                                if (!running) throw new System.IO.IOException("Máy đã có bản Bách Nhật này hoặc mới hơn và đang chạy. Mở biểu tượng ở khay hệ thống để vào phần phụ huynh.");
                            }
                            else
                            {
                                // For a newer source, a held gate means the old app must be
                                // stopped first. A free gate goes straight to Apply.
                                if (!running)
                                {
                                    StopPrevious(locations.Directory, locations.Source, gate, EventName, 15000);
                                    running = true;
                                }
                                Apply(locations, startup, registration);
                            }
                        }
                        finally { if (running) gate.ReleaseMutex(); }
                    }
                }
                catch
                {
                    // A live old app may have won the race and quietly exited; restore it rather than turning this helper into a no-op.
                    if (System.IO.File.Exists(installed) && VersionOf(installed) > new Version(0, 0, 0, 0))
                    {
                        // Restarts the old app only if the gate is free. The gate is released
                        // before Process.Start so the started app can take it. Errors during the
                        // restart are swallowed, and the original exception is still rethrown.
                        try
                        {
                            using (var gate = new Mutex(false, AppMutexName))
                                if (TryAcquire(gate, 0))
                                {
                                    gate.ReleaseMutex();
                                    Process.Start(new ProcessStartInfo(installed) { UseShellExecute = false, CreateNoWindow = true });
                                }
                        }
                        catch { }
                    }
                    throw;
                }

                // Clears both handoff files so a later run cannot read a stale request or reply.
                // Delete failures are ignored.
                foreach (string name in new[] { "update.request", "update.reply" })
                {
                    try { System.IO.File.Delete(System.IO.Path.Combine(locations.Directory, name)); }
                    catch { }
                }
                // Passes this process id through --wait-parent, so the installed copy's
                // WaitForParent blocks until this process has exited.
                StartInstalled(installed);
                return true;
                }
                finally { upgrade.ReleaseMutex(); }
            }
        }

        /// <summary>
        /// Throws if Process.Start returns null, by which point the new version is already saved.
        /// </summary>
        public static void StartInstalled(string target)
        {
            if (Process.Start(new ProcessStartInfo(target, "--wait-parent " + Process.GetCurrentProcess().Id) { UseShellExecute = false, CreateNoWindow = true }) == null)
                throw new System.IO.IOException("Đã lưu bản mới nhưng chưa mở được. Hãy mở lối tắt Bách Nhật.");
        }
    }

    public class RemovalPlan
    {
        /// <summary>
        /// Remove requires Directory to equal AllowedDirectory after normalisation. Shortcut paths
        /// may point anywhere, but a shortcut is deleted only when it targets the app exe.
        /// </summary>
        public string Directory, AllowedDirectory, DesktopLink, StartMenuLink;
    }

    public static class Uninstaller
    {
        public static string InstallDirectory { get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BelsaBex"); } }
        /// <summary>
        /// Trims trailing separators so "X\" and "X" compare equal.
        /// </summary>
        static string Full(string p) { return System.IO.Path.GetFullPath(p).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar); }

        /// <summary>
        /// Returns the messages for the steps that failed; an empty list means every step
        /// succeeded. Each step has its own try/catch, so one failure does not stop the rest.
        /// </summary>
        public static List<string> Remove(RemovalPlan plan, IStartupRegistration startup, IAppRegistration registration)
        {
            string directory = Full(plan.Directory), app = System.IO.Path.Combine(directory, "BelsaBex.exe");
            // Rejects a drive root. For example, Full("C:\") gives "C:", and GetPathRoot gives
            // "C:\", which trims to "C:", so the two match and the removal is refused.
            if (!string.Equals(directory, Full(plan.AllowedDirectory), StringComparison.OrdinalIgnoreCase) ||
                System.IO.Path.GetPathRoot(directory).TrimEnd(System.IO.Path.DirectorySeparatorChar) == directory)
                throw new System.IO.IOException("Thư mục gỡ chưa đúng. Chưa xóa file nào.");
            // A directory that is a reparse point is refused before anything is touched.
            if (System.IO.Directory.Exists(directory) && (System.IO.File.GetAttributes(directory) & System.IO.FileAttributes.ReparsePoint) != 0)
                throw new System.IO.IOException("Thư mục cài đặt là liên kết. Chưa xóa file nào.");

            var failures = new List<string>();
            try { startup.Set(false, app); } catch (Exception e) { failures.Add("Chưa tắt được tự khởi động: " + Installer.Explain(e)); }
            try { registration.Remove(); } catch (Exception e) { failures.Add("Chưa xóa được mục ứng dụng Windows: " + Installer.Explain(e)); }
            foreach (string shortcut in new[] { plan.DesktopLink, plan.StartMenuLink })
                try { if (System.IO.File.Exists(shortcut) && string.Equals(Full(ShellShortcut.ReadTarget(shortcut)), Full(app), StringComparison.OrdinalIgnoreCase)) System.IO.File.Delete(shortcut); }
                catch (Exception e) { failures.Add("Chưa xóa được lối tắt: " + Installer.Explain(e)); }

            // Only these fixed names are deleted, and uninstall.request is among them.
            foreach (string name in new[] { "BelsaBex.exe", "BelsaBex.exe.new", "BelsaBex.exe.previous", "settings.dat", "settings.dat.bak", "settings.dat.tmp", "install.log", "runtime.log", "parent-paused", "uninstall.request", "update.request", "update.reply", "update.reply.new" })
                try { string path = System.IO.Path.Combine(directory, name); if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
                catch (Exception e) { failures.Add("Chưa xóa được " + name + ": " + Installer.Explain(e)); }
            try
            {
                if (System.IO.Directory.Exists(directory))
                {
                    // The directory is removed non-recursively, and only when nothing else
                    // remains. Unknown files are kept and reported.
                    if (System.IO.Directory.GetFileSystemEntries(directory).Length == 0) System.IO.Directory.Delete(directory, false);
                    else failures.Add("Giữ lại file khác trong " + directory + ". Chỉ các file của ứng dụng được xóa.");
                }
            }
            catch (Exception e) { failures.Add(Installer.Explain(e)); }
            return failures;
        }

        /// <summary>
        /// Copies this executable to a temp file named with the token and runs that copy as the
        /// worker, so the installed BelsaBex.exe is not the running image when Remove deletes it.
        /// uninstall.request holds three lines: the token, this process id and the copy path. On
        /// any failure both files are deleted and the exception is rethrown.
        /// </summary>
        public static void Start()
        {
            string installRoot = InstallDirectory, token = Guid.NewGuid().ToString("N");
            string copy = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BelsaBex-Uninstall-" + token + ".exe");
            System.IO.Directory.CreateDirectory(installRoot);
            string request = System.IO.Path.Combine(installRoot, "uninstall.request");
            try
            {
                System.IO.File.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, copy);
                System.IO.File.WriteAllLines(request, new[] { token, Process.GetCurrentProcess().Id.ToString(), copy });
                var process = Process.Start(new ProcessStartInfo(copy, "--uninstall-worker " + token) { UseShellExecute = false, CreateNoWindow = true });
                if (process == null) throw new System.IO.IOException("Chưa mở được trình gỡ cài đặt.");
            }
            catch
            {
                if (System.IO.File.Exists(request)) System.IO.File.Delete(request);
                if (System.IO.File.Exists(copy)) System.IO.File.Delete(copy);
                throw;
            }
        }

        /// <summary>
        /// Accepts the token only if it is 32 hex characters and uninstall.request exists. The file
        /// must have exactly three lines, its first line must equal the token, and its path must
        /// match this executable. This executable must also sit at the expected temp copy path. It
        /// then waits up to 30 seconds for the starting process to exit before calling Remove with
        /// fixed desktop and Start Menu shortcut paths.
        /// </summary>
        public static List<string> Run(string token)
        {
            string installRoot = InstallDirectory, request = System.IO.Path.Combine(installRoot, "uninstall.request");
            if (token.Length != 32 || !System.Linq.Enumerable.All(token, System.Uri.IsHexDigit) || !System.IO.File.Exists(request))
                throw new System.IO.IOException("Yêu cầu gỡ chưa hợp lệ. Hãy dùng nút Gỡ ứng dụng trong phần phụ huynh.");
            var lines = System.IO.File.ReadAllLines(request);
            string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string copy = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BelsaBex-Uninstall-" + token + ".exe");
            int id;
            if (lines.Length != 3 || lines[0] != token || !int.TryParse(lines[1], out id) || !string.Equals(Full(lines[2]), Full(self), StringComparison.OrdinalIgnoreCase) || !string.Equals(Full(self), Full(copy), StringComparison.OrdinalIgnoreCase))
                throw new System.IO.IOException("Yêu cầu gỡ chưa đúng. Chưa xóa file nào.");
            try { using (var process = Process.GetProcessById(id)) if (!process.WaitForExit(30000)) throw new System.IO.IOException("Ứng dụng vẫn đang chạy. Hãy dừng bằng PIN rồi gỡ lại."); }
            catch (ArgumentException) { }
            return Remove(new RemovalPlan {
                Directory = installRoot, AllowedDirectory = InstallDirectory,
                DesktopLink = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), "Bách Nhật - Học Toán.lnk"),
                StartMenuLink = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), "Bách Nhật - Học Toán.lnk")
            }, new UserStartupRegistration(), new UserAppRegistration());
        }
    }
}
