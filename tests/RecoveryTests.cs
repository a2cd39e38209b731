/*
 * Tests Recovery's launch gate, its size-capped runtime log and the Task Scheduler XML it builds
 * for the repeated recovery launch, each in a fresh temporary folder.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace MelsaTia.Tests
{
    public class RecoveryTests : TempFolderTest
    {
        [Fact]
        public void RecoverLaunchNeedsSettingsAndNoPause()
        {
            // A recovery launch needs a settings file or its .bak in the folder; an empty file is
            // enough.
            Assert.False(Recovery.MayStart(Folder, true));
            File.WriteAllText(Path.Combine(Folder, "settings.dat.bak"), "");
            Assert.True(Recovery.MayStart(Folder, true));
            Recovery.Pause(Folder);
            Assert.False(Recovery.MayStart(Folder, true));
            // After a call with false, the pause no longer blocks the next call with true.
            Assert.True(Recovery.MayStart(Folder, false));
            Assert.True(Recovery.MayStart(Folder, true));
            File.Delete(Path.Combine(Folder, "settings.dat.bak"));
            File.WriteAllText(Path.Combine(Folder, "settings.dat"), "");
            Assert.True(Recovery.MayStart(Folder, true));
        }

        [Fact]
        public void LogEmptiesPast64KiB()
        {
            string log = Path.Combine(Folder, "runtime.log");
            Recovery.Log(Folder, "first");
            // The padding is 65536 minus the current length, so the log is exactly 64 KiB.
            File.AppendAllText(log, new string('x', 64 * 1024 - (int)new FileInfo(log).Length));
            Recovery.Log(Folder, "second");
            // A log at exactly the limit is still appended to. Only one already past it is emptied
            // before the next line.
            Assert.Contains("first", File.ReadAllText(log));
            Recovery.Log(Folder, "third");
            string text = File.ReadAllText(log);
            Assert.DoesNotContain("second", text);
            // Each line ends with " | ", the message and a newline.
            Assert.EndsWith(" | third" + Environment.NewLine, text);
        }

        [Fact]
        public void TaskRunsRecoverEveryMinuteAsTheUser()
        {
            string exe = Path.Combine(Folder, "app", "BelsaBex.exe");
            var xml = new XmlDocument();
            xml.LoadXml(Recovery.TaskXml(exe, "S-1-5-21-1", new DateTime(2026, 12, 14, 8, 30, 0, DateTimeKind.Utc)));
            var names = new XmlNamespaceManager(xml.NameTable);
            names.AddNamespace("t", "http://schemas.microsoft.com/windows/2004/02/mit/task");
            Func<string, string> at = path => xml.SelectSingleNode(path, names).InnerText;
            Assert.Equal(exe, at("/t:Task/t:Actions/t:Exec/t:Command"));
            Assert.Equal("--recover", at("/t:Task/t:Actions/t:Exec/t:Arguments"));
            // PT1M is an ISO 8601 duration of one minute.
            Assert.Equal("PT1M", at("//t:CalendarTrigger/t:Repetition/t:Interval"));
            Assert.Equal("2026-12-14T08:30:00Z", at("//t:CalendarTrigger/t:StartBoundary"));
            Assert.Equal("S-1-5-21-1", at("/t:Task/t:Principals/t:Principal/t:UserId"));
            // IgnoreNew keeps Task Scheduler from starting a second copy while one is still
            // running.
            Assert.Equal("IgnoreNew", at("/t:Task/t:Settings/t:MultipleInstancesPolicy"));
        }
    }
}
