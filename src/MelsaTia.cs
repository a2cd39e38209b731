/*
 * Runs a timed arithmetic quiz for a Windows user account and installs it to start with that
 * account. Settings holds the options and a RoundState; Store writes them encrypted for the
 * current user and hashes a numeric PIN. Engine counts down active seconds and marks a round due
 * at zero. It then hands out questions from a bank and counts answers until the required number
 * are right. Installer copies the executable, saves the settings and registers startup through a
 * Run key, a Startup-folder shortcut and a scheduled task, and rolls back on failure. Recovery
 * keeps a pause marker, a runtime log and the scheduled task.
 */
using System; using System.IO; using System.Text; using System.Diagnostics; using System.Collections.Generic; using System.Linq; using System.Reflection; using System.Runtime.InteropServices; using System.Web.Script.Serialization; using Microsoft.Win32; using System.Security.Principal; using System.Security.Cryptography; using System.Xml;
namespace MelsaTia {
/// <summary>
/// Answer compares the typed text with Result as an exact string, and Engine.Next picks questions
/// whose Max equals the active range, 10 or 20.
/// </summary>
public class Question { public string Mode, Result, Equation, Instruction, Left, Right; public int Max, Whole, Missing, LeftCount, RightCount; public int[] Parts; public bool Objects; }
/// <summary>
/// Remaining is in seconds, so 900 is 15 minutes. Deck holds the modes not yet used in the current
/// shuffle, and Recent holds the JSON of up to 16 recent questions.
/// </summary>
public class RoundState { public List<string> Deck=new List<string>(), Recent=new List<string>(); public bool Due; public int Correct, Mistakes, RangeTurn; public double Remaining=900; public Question Current; }
public class Settings {
 /// <summary>
 /// Validate rejects these values unless Range is "10", "20" or "mixed" and every entry of Modes is
 /// a key of Engine.Labels.
 /// </summary>
 public string ChildName="Bé", Range="10", Salt="", PinHash=""; public int Minutes=15, Questions=10; public string[] Modes={"add2","sub2","split2","combine"}; public bool AutoStart=true, Enabled=true; public RoundState State=new RoundState();
}
public static class Store {
 public static readonly JavaScriptSerializer Json=new JavaScriptSerializer(){MaxJsonLength=10000000};
 /// <summary>
 /// Encrypts the JSON with DPAPI for the current user and writes it to a .tmp file first.
 /// File.Replace then swaps it in and keeps the previous file as .bak, which Installer reads as a
 /// fallback. On the first save there is nothing to replace, so the temporary file is moved into
 /// place.
 /// </summary>
 public static void Save(string path,Settings s){Directory.CreateDirectory(Path.GetDirectoryName(path));byte[] data=ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(s)),null,DataProtectionScope.CurrentUser);File.WriteAllBytes(path+".tmp",data);if(File.Exists(path))File.Replace(path+".tmp",path,path+".bak");else File.Move(path+".tmp",path);}
 /// <summary>
 /// Reverses Save. It throws if another account wrote the bytes, if the bytes are damaged, or if
 /// Validate rejects the result.
 /// </summary>
 public static Settings Load(string path){var s=Json.Deserialize<Settings>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.CurrentUser)));Validate(s);return s;}
 /// <summary>
 /// Minutes must be 1 to 120 and Questions 1 to 50. A missing State is rebuilt with a full
 /// countdown, e.g. Minutes 15 gives Remaining 900.
 /// </summary>
 public static void Validate(Settings s){if(s==null||s.Minutes<1||s.Minutes>120||s.Questions<1||s.Questions>50||new[]{"10","20","mixed"}.Contains(s.Range)==false||s.Modes==null||s.Modes.Length==0||s.Modes.Any(m=>!Engine.Labels.ContainsKey(m)))throw new Exception("Cấu hình chưa hợp lệ.");if(s.State==null)s.State=new RoundState(){Remaining=s.Minutes*60};}
 /// <summary>
 /// Accepts only 4 to 12 ASCII digits. A fresh 16-byte salt and PBKDF2 with 100000 iterations give
 /// 32 bytes, stored in Base64 with the salt.
 /// </summary>
 public static void SetPin(Settings s,string pin){if(pin.Length<4||pin.Length>12||pin.Any(c=>c<'0'||c>'9'))throw new Exception("PIN cần từ 4 đến 12 chữ số.");byte[] salt=new byte[16];using(var random=RandomNumberGenerator.Create())random.GetBytes(salt);s.Salt=Convert.ToBase64String(salt);using(var hash=new Rfc2898DeriveBytes(pin,salt,100000))s.PinHash=Convert.ToBase64String(hash.GetBytes(32));}
 /// <summary>
 /// Returns false when no PIN was ever set. The stored salt re-derives the hash, and XOR
 /// differences, including the length difference, are ORed over every byte. The loop never stops
 /// early, so its running time does not depend on where the first byte differs.
 /// </summary>
 public static bool CheckPin(Settings s,string pin){if(string.IsNullOrEmpty(s.PinHash))return false;using(var p=new Rfc2898DeriveBytes(pin,Convert.FromBase64String(s.Salt),100000)){byte[] actual=p.GetBytes(32),expected=Convert.FromBase64String(s.PinHash);int diff=actual.Length^expected.Length;for(int i=0;i<Math.Min(actual.Length,expected.Length);i++)diff|=actual[i]^expected[i];return diff==0;}}
}
public class Engine {
 /// <summary>
 /// These keys are the only valid mode ids, and the values are the labels shown for them.
 /// </summary>
 public static readonly Dictionary<string,string> Labels=new Dictionary<string,string>{{"add2","Cộng 2 số"},{"sub2","Trừ 2 số"},{"add3","Cộng 3 số"},{"sub3","Trừ 3 số"},{"mix3","Cộng và trừ 3 số"},{"split2","Tách thành 2 phần"},{"split3","Tách thành 3 phần"},{"combine","Gộp các nhóm"},{"compare","Lớn • Bé • Bằng"}};
 public readonly Settings Config; readonly List<Question> bank; readonly Random rng=new Random();
 /// <summary>
 /// The constructor validates the settings, so a bad configuration throws here before any ticking.
 /// </summary>
 public Engine(Settings config,List<Question> questions){Config=config;bank=questions;Store.Validate(config);}
 /// <summary>
 /// Counts time only while the quiz is enabled, not yet due, and active. Each step is clamped to
 /// 0–2 seconds, so a long gap such as sleep removes at most 2. For example, Remaining 1.5 with
 /// seconds 5 drops to 0. The round becomes due, counters clear, and the call returns true only on
 /// that transition.
 /// </summary>
 public bool Tick(double seconds,bool active){if(!Config.Enabled||Config.State.Due||!active)return false;Config.State.Remaining=Math.Max(0,Config.State.Remaining-Math.Max(0,Math.Min(2,seconds)));if(Config.State.Remaining>0)return false;Config.State.Due=true;Config.State.Correct=0;Config.State.Mistakes=0;Config.State.Current=null;return true;}
 /// <summary>
 /// A pending Current is returned unchanged, so repeated calls show the same question. The deck is
 /// reshuffled when it is empty or holds a mode no longer configured. "mixed" alternates ranges by
 /// RangeTurn: turn 0 gives 10 and turn 1 gives 20. Questions are matched against Recent by their
 /// JSON. If every choice is recent, the first shuffled one is used anyway, so the bank needs at
 /// least one question for each mode and range.
 /// </summary>
 public Question Next(){RoundState st=Config.State;if(st.Current!=null)return st.Current;if(st.Deck==null||st.Deck.Count==0||st.Deck.Any(m=>!Config.Modes.Contains(m)))st.Deck=Config.Modes.Distinct().OrderBy(m=>rng.Next()).ToList();string mode=st.Deck[0];st.Deck.RemoveAt(0);int max=Config.Range=="mixed"?((st.RangeTurn++)%2==0?10:20):int.Parse(Config.Range);if(st.Recent==null)st.Recent=new List<string>();var choices=bank.Where(q=>q.Mode==mode&&q.Max==max).OrderBy(q=>rng.Next()).ToList();st.Current=choices.FirstOrDefault(q=>!st.Recent.Contains(Store.Json.Serialize(q)))??choices[0];st.Recent.Add(Store.Json.Serialize(st.Current));if(st.Recent.Count>16)st.Recent.RemoveAt(0);return st.Current;}
 /// <summary>
 /// Refuses answers when no round is due, no question is shown, or enough are already right. A
 /// wrong answer adds a mistake and keeps the question, while a right one clears Current so Next
 /// draws another.
 /// </summary>
 public bool Answer(string answer){RoundState st=Config.State;if(!st.Due||st.Current==null||st.Correct>=Config.Questions)return false;if(answer!=st.Current.Result){st.Mistakes++;return false;}st.Correct++;st.Current=null;return true;}
 /// <summary>
 /// Succeeds only once Correct reaches Questions. Reset then starts the next countdown.
 /// </summary>
 public bool Complete(){if(!Config.State.Due||Config.State.Correct<Config.Questions)return false;Reset();return true;}
 /// <summary>
 /// Replaces the whole state, which also clears Deck, Recent and RangeTurn.
 /// </summary>
 public void Reset(){Config.State=new RoundState(){Remaining=Config.Minutes*60};}
}
public class UserAppRegistration : IAppRegistration {
 /// <summary>
 /// The entry sits under HKCU, so it is listed only for this account.
 /// </summary>
 const string Key=@"Software\Microsoft\Windows\CurrentVersion\Uninstall\BelsaBex";
 /// <summary>
 /// The uninstall entry launches the executable with --request-uninstall, and NoModify and NoRepair
 /// are written as DWORD 1.
 /// </summary>
 public void Register(string executable){using(RegistryKey key=Registry.CurrentUser.CreateSubKey(Key)){key.SetValue("DisplayName","Bách Nhật • Học Toán");key.SetValue("DisplayVersion",FileVersionInfo.GetVersionInfo(executable).FileVersion);key.SetValue("Publisher","Sao Mai Soft");key.SetValue("InstallLocation",Path.GetDirectoryName(executable));key.SetValue("DisplayIcon",executable);key.SetValue("UninstallString","\""+executable+"\" --request-uninstall");key.SetValue("NoModify",1,RegistryValueKind.DWord);key.SetValue("NoRepair",1,RegistryValueKind.DWord);}}
 /// <summary>
 /// The false argument makes removal of an absent key a no-op.
 /// </summary>
 public void Remove(){Registry.CurrentUser.DeleteSubKeyTree(Key,false);}
}
public class UserStartupRegistration : IStartupRegistration {
 /// <summary>
 /// Holds the non-fatal problems from the last Set call, or an empty string.
 /// </summary>
 public string Warning="";
 /// <summary>
 /// Only the Run-key step may throw. Failures of the shortcut and the scheduled task are gathered
 /// into Warning and logged next to the executable. When disabling, the Startup shortcut is deleted
 /// only if it points at this executable, compared case-insensitively.
 /// </summary>
 public void Set(bool enabled,string executable){using(RegistryKey key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){if(key==null)throw new IOException("Không mở được phần tự chạy của Windows.");if(enabled)key.SetValue("BelsaBex","\""+executable+"\" --startup");else key.DeleteValue("BelsaBex",false);}Warning="";string link=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup),"BelsaBex.lnk");try{if(enabled)ShellShortcut.Create(link,executable,Path.GetDirectoryName(executable),"--startup");else if(File.Exists(link)&&string.Equals(ShellShortcut.ReadTarget(link),executable,StringComparison.OrdinalIgnoreCase))File.Delete(link);}catch(Exception e){Warning="Chưa tạo/xóa được lối tắt khởi động dự phòng: "+Installer.Explain(e);}try{Recovery.RegisterTask(enabled,executable);}catch(Exception e){Warning+=(Warning.Length>0?"\n":"")+"Chưa đăng ký/xóa được tự khôi phục mỗi phút: "+Installer.Explain(e);}if(Warning.Length>0)Recovery.Log(Path.GetDirectoryName(executable),Warning);}
}
public class InstallLocations { public string Source, Directory, Config, StartMenuLink, DesktopLink; }
public class InstallResult { public string Executable; public List<string> Warnings=new List<string>(); }
public static class Installer {
 public static InstallResult Install(Settings config,bool desktop,bool first,InstallLocations locations,IStartupRegistration startup,IAppRegistration registration=null){
  // AutoStart is forced on for every install. The new copy lands in .new, and the old executable
  // is kept as .previous until success.
  Store.Validate(config);config.AutoStart=true;string exe=Path.Combine(locations.Directory,"BelsaBex.exe"),incoming=exe+".new",previous=exe+".previous";
  // Keeps the raw bytes of the old config and its .bak so a failed install can put them back
  // exactly.
  InstallResult result=new InstallResult{Executable=exe};byte[] oldConfig=File.Exists(locations.Config)?File.ReadAllBytes(locations.Config):null,oldBackup=File.Exists(locations.Config+".bak")?File.ReadAllBytes(locations.Config+".bak"):null;bool replaced=false,hadApp=File.Exists(exe),savedConfig=false,oldAutoStart=false;
  // AutoStart is read from the old config, then from .bak, and stays false if neither loads.
  // Rollback uses it to decide whether startup should stay on.
  if(oldConfig!=null){try{oldAutoStart=Store.Load(locations.Config).AutoStart;}catch{try{oldAutoStart=Store.Load(locations.Config+".bak").AutoStart;}catch{}}}
  // The copy is skipped when the running file already is the installed one. The order copy, save,
  // register lets rollback know how far the install got.
  try{Directory.CreateDirectory(locations.Directory);if(!string.Equals(Path.GetFullPath(exe),Path.GetFullPath(locations.Source),StringComparison.OrdinalIgnoreCase)){File.Copy(locations.Source,incoming,true);if(hadApp)File.Replace(incoming,exe,previous);else File.Move(incoming,exe);replaced=true;}Store.Save(locations.Config,config);savedConfig=true;startup.Set(true,exe);var userStartup=startup as UserStartupRegistration;if(userStartup!=null&&userStartup.Warning.Length>0)result.Warnings.Add(userStartup.Warning);}
  catch(Exception e){
   try{
    if(replaced){
     // Puts back the previous executable, or deletes the newly placed one when none existed
     // before.
     if(hadApp&&File.Exists(previous))File.Replace(previous,exe,null);
     else if(!hadApp&&File.Exists(exe))File.Delete(exe);
    }
    // Restores each file to its old bytes, or deletes it if it did not exist.
    Restore(locations.Config,oldConfig);Restore(locations.Config+".bak",oldBackup);
    if(File.Exists(incoming))File.Delete(incoming);if(File.Exists(locations.Config+".tmp"))File.Delete(locations.Config+".tmp");
   }catch(Exception rollback){Log(locations.Directory,"Khôi phục bản trước",rollback);}
   // Startup is reset only after a save, enabling it only when an earlier install existed with
   // AutoStart on.
   if(savedConfig){try{startup.Set(hadApp&&oldAutoStart,exe);}catch{}}
   // The error is logged and rethrown as an IOException with a readable message and the original
   // as inner exception.
   Log(locations.Directory,"Lưu ứng dụng, cấu hình và tự chạy",e);throw new IOException("Chưa cài được ứng dụng hoặc đăng ký tự chạy. "+Explain(e)+" Hãy đóng bản cũ rồi thử lại nếu file đang được sử dụng.",e);
  }
  // The old copy is cleaned up only after success, and a failure here is only logged.
  try{if(replaced&&File.Exists(previous))File.Delete(previous);}catch(Exception e){Log(locations.Directory,"Dọn bản trước",e);}
  // Registration is optional, and if it fails the install still succeeds with a warning.
  if(registration!=null){try{registration.Register(exe);}catch(Exception e){Log(locations.Directory,"Danh sách ứng dụng Windows",e);result.Warnings.Add("Chưa thêm được vào danh sách ứng dụng Windows. Bạn vẫn có thể gỡ từ phần Phụ huynh trong Bách Nhật.");}}
  // The Start menu shortcut is always attempted, and the Desktop one only on a first install when
  // requested.
  TryShortcut(locations.StartMenuLink,exe,locations.Directory,"menu Start",result);if(first&&desktop)TryShortcut(locations.DesktopLink,exe,locations.Directory,"Desktop",result);return result;
 }
 /// <summary>
 /// A null byte array means the file did not exist beforehand.
 /// </summary>
 static void Restore(string path,byte[] bytes){if(bytes==null){if(File.Exists(path))File.Delete(path);}else File.WriteAllBytes(path,bytes);} 
 static void TryShortcut(string path,string target,string directory,string label,InstallResult result){try{ShellShortcut.Create(path,target,directory);}catch(Exception e){Log(directory,"Lối tắt "+label,e);result.Warnings.Add("Chưa tạo được lối tắt trên "+label+". Ứng dụng đã được lưu tại "+target+".");}}
 /// <summary>
 /// Unwraps reflection and type-initializer wrappers to reach the real cause, and gives a fixed
 /// message for access denial.
 /// </summary>
 public static string Explain(Exception e){while((e is TargetInvocationException||e is TypeInitializationException)&&e.InnerException!=null)e=e.InnerException;if(e is UnauthorizedAccessException)return "Windows chưa cho phép ghi vào thư mục cài đặt.";return e.Message;}
 /// <summary>
 /// Appends a UTC ISO-8601 timestamp, the step and the exception. Its own errors are swallowed so
 /// logging never hides the original failure.
 /// </summary>
 static void Log(string directory,string step,Exception e){try{File.AppendAllText(Path.Combine(directory,"install.log"),DateTime.UtcNow.ToString("o")+" | "+step+Environment.NewLine+e+Environment.NewLine,Encoding.UTF8);}catch{}}
}
public static partial class ShellShortcut {
 /// <summary>
 /// With InterfaceIsIUnknown, the declaration order of these methods must follow the COM
 /// interface's slot order.
 /// </summary>
 [ComImport,Guid("000214F9-0000-0000-C000-000000000046"),InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]interface IShellLinkW{void GetPath([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder path,int count,IntPtr data,uint flags);void GetIDList(out IntPtr pidl);void SetIDList(IntPtr pidl);void GetDescription([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder description,int count);void SetDescription([MarshalAs(UnmanagedType.LPWStr)]string description);void GetWorkingDirectory([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder directory,int count);void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)]string directory);void GetArguments([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder args,int count);void SetArguments([MarshalAs(UnmanagedType.LPWStr)]string args);void GetHotkey(out short hotkey);void SetHotkey(short hotkey);void GetShowCmd(out int show);void SetShowCmd(int show);void GetIconLocation([Out,MarshalAs(UnmanagedType.LPWStr)]StringBuilder icon,int count,out int index);void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)]string icon,int index);void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)]string path,uint reserved);void Resolve(IntPtr hwnd,uint flags);void SetPath([MarshalAs(UnmanagedType.LPWStr)]string path);}
 /// <summary>
 /// All paths are made absolute. Show command 1 opens a normal window, IPersistFile writes the
 /// .lnk, and the COM object is released even when a step throws.
 /// </summary>
 public static void Create(string path,string executable,string workingDirectory,string arguments=null){if(string.IsNullOrWhiteSpace(path)||string.IsNullOrWhiteSpace(executable))throw new IOException("Chưa có đường dẫn tạo lối tắt.");path=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(path));object obj=new ShellLinkObject();try{IShellLinkW link=(IShellLinkW)obj;link.SetPath(Path.GetFullPath(executable));link.SetWorkingDirectory(Path.GetFullPath(workingDirectory));if(arguments!=null)link.SetArguments(arguments);link.SetDescription("Bách Nhật • Học Toán mỗi 15 phút");link.SetIconLocation(Path.GetFullPath(executable),0);link.SetShowCmd(1);((System.Runtime.InteropServices.ComTypes.IPersistFile)obj).Save(path,true);}finally{Marshal.FinalReleaseComObject(obj);}}
 /// <summary>
 /// Loads the shortcut and reads its target path into a 32768-character buffer.
 /// </summary>
 public static string ReadTarget(string path){object obj=new ShellLinkObject();try{((System.Runtime.InteropServices.ComTypes.IPersistFile)obj).Load(Path.GetFullPath(path),0);StringBuilder b=new StringBuilder(32768);((IShellLinkW)obj).GetPath(b,b.Capacity,IntPtr.Zero,0);return b.ToString();}finally{Marshal.FinalReleaseComObject(obj);}}
}
public static class Recovery {
 /// <summary>
 /// The marker file's presence is what counts; its content is just the UTC time.
 /// </summary>
 public static void Pause(string directory){File.WriteAllText(Path.Combine(directory,"parent-paused"),DateTime.UtcNow.ToString("o"));}
 /// <summary>
 /// A normal launch clears the pause marker and is always allowed. A recovery launch starts only
 /// when not paused and when settings.dat or its .bak exists.
 /// </summary>
 public static bool MayStart(string directory,bool recovery){string pause=Path.Combine(directory,"parent-paused");if(!recovery){if(File.Exists(pause))File.Delete(pause);return true;}return !File.Exists(pause)&&(File.Exists(Path.Combine(directory,"settings.dat"))||File.Exists(Path.Combine(directory,"settings.dat.bak")));}
 /// <summary>
 /// The log is emptied once it passes 64 KiB, and all errors are ignored.
 /// </summary>
 public static void Log(string directory,string text){try{Directory.CreateDirectory(directory);string file=Path.Combine(directory,"runtime.log");if(File.Exists(file)&&new FileInfo(file).Length>64*1024)File.WriteAllText(file,"");File.AppendAllText(file,DateTime.UtcNow.ToString("o")+" | "+text+Environment.NewLine);}catch{}}
 /// <summary>
 /// Adding the current user's SID gives each account its own task name.
 /// </summary>
 public static string TaskName=>"BelsaBex-"+WindowsIdentity.GetCurrent().User.Value;
 /// <summary>
 /// Builds Task Scheduler XML for a daily trigger that repeats every minute for one day, starting
 /// at firstRun in UTC. The task runs as the given SID with an interactive token and least
 /// privilege. A new start is ignored while one is running, PT0S removes the time limit, and the
 /// action runs the executable with --recover.
 /// </summary>
 public static string TaskXml(string executable,string sid,DateTime firstRun){StringBuilder sb=new StringBuilder();var xml=XmlWriter.Create(sb,new XmlWriterSettings{OmitXmlDeclaration=true});try{xml.WriteStartElement("Task","http://schemas.microsoft.com/windows/2004/02/mit/task");xml.WriteAttributeString("version","1.2");xml.WriteStartElement("RegistrationInfo");xml.WriteElementString("Description","Bách Nhật: tự khôi phục nhắc học trong tài khoản đã cài. Phụ huynh có thể dừng hoặc gỡ bằng PIN.");xml.WriteEndElement();xml.WriteStartElement("Triggers");xml.WriteStartElement("CalendarTrigger");xml.WriteStartElement("Repetition");xml.WriteElementString("Interval","PT1M");xml.WriteElementString("Duration","P1D");xml.WriteElementString("StopAtDurationEnd","false");xml.WriteEndElement();xml.WriteElementString("StartBoundary",firstRun.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ",System.Globalization.CultureInfo.InvariantCulture));xml.WriteElementString("Enabled","true");xml.WriteStartElement("ScheduleByDay");xml.WriteElementString("DaysInterval","1");xml.WriteEndElement();xml.WriteEndElement();xml.WriteEndElement();xml.WriteStartElement("Principals");xml.WriteStartElement("Principal");xml.WriteAttributeString("id","ParentAccount");xml.WriteElementString("UserId",sid);xml.WriteElementString("LogonType","InteractiveToken");xml.WriteElementString("RunLevel","LeastPrivilege");xml.WriteEndElement();xml.WriteEndElement();xml.WriteStartElement("Settings");foreach(string[] s in new[]{new[]{"MultipleInstancesPolicy","IgnoreNew"},new[]{"DisallowStartIfOnBatteries","false"},new[]{"StopIfGoingOnBatteries","false"},new[]{"StartWhenAvailable","true"},new[]{"RunOnlyIfNetworkAvailable","false"},new[]{"AllowStartOnDemand","true"},new[]{"Enabled","true"},new[]{"ExecutionTimeLimit","PT0S"}})xml.WriteElementString(s[0],s[1]);xml.WriteEndElement();xml.WriteStartElement("Actions");xml.WriteAttributeString("Context","ParentAccount");xml.WriteStartElement("Exec");xml.WriteElementString("Command",Path.GetFullPath(executable));xml.WriteElementString("Arguments","--recover");xml.WriteElementString("WorkingDirectory",Path.GetDirectoryName(Path.GetFullPath(executable)));xml.WriteEndElement();xml.WriteEndElement();xml.WriteEndElement();}finally{xml.Close();}return sb.ToString();}
 /// <summary>
 /// Deletion ignores schtasks' exit code. Creation writes the XML to a uniquely named temp file as
 /// UTF-8 without BOM, with the first run one minute ahead. /F overwrites an existing task, and the
 /// temp file is always removed.
 /// </summary>
 public static void RegisterTask(bool enabled,string executable){if(!enabled){TaskCommand("/Delete /TN \""+TaskName+"\" /F",false);return;}string file=Path.Combine(Path.GetTempPath(),"MelsaTiaTask-"+Guid.NewGuid().ToString("N")+".xml");try{File.WriteAllText(file,TaskXml(executable,WindowsIdentity.GetCurrent().User.Value,DateTime.UtcNow.AddMinutes(1)),new UTF8Encoding(false));TaskCommand("/Create /TN \""+TaskName+"\" /XML \""+file+"\" /F",true);}finally{if(File.Exists(file))File.Delete(file);}}
 /// <summary>
 /// Waits up to 15 seconds, then kills schtasks and throws. A non-zero exit code throws only when
 /// the caller marks the command as required, and stderr is included in the message.
 /// </summary>
 static void TaskCommand(string arguments,bool required){Process p=Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),"schtasks.exe"),arguments){UseShellExecute=false,CreateNoWindow=true,RedirectStandardError=true,RedirectStandardOutput=true});try{if(!p.WaitForExit(15000)){try{p.Kill();}catch{}throw new IOException("Windows chưa phản hồi phần tự khôi phục.");}if(required&&p.ExitCode!=0)throw new IOException("Windows chưa cho tạo tác vụ tự khôi phục. "+p.StandardError.ReadToEnd().Trim());}finally{p.Dispose();}}
}
public class UpdateRequest { public string Token, Source, Hash, Version; }
public class UpdateReply { public string Token, Status, Message; public int ProcessId; }
}
