/*
 * A parental-control tray app that counts active computer time and, once the configured number of
 * minutes has passed, covers the screens with a math lesson until enough questions are answered
 * correctly. MainEntry sorts the command-line modes first: uninstall worker, uninstall request,
 * self-test, screenshot render and demo each return early. A normal launch takes a per-user mutex,
 * loads saved settings and starts a one-second timer. Tick feeds real elapsed seconds into the
 * Engine and opens the lesson when it reports a break. All of this shares static state. The flags
 * adminOpen, ending, handingOff and uninstalling decide whether saving, the keyboard hook and the
 * lesson's forced focus stay active.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Threading; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Interop; using System.Windows.Media.Imaging; using System.Windows.Threading; using Microsoft.Win32; using System.Reflection;
namespace MelsaTia {
 public class Main {
  static readonly string directory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BelsaBex");
  static string configPath=Path.Combine(directory,"settings.dat");
  static Application app; static Settings config; static Engine engine; static List<Question> bank; static readonly List<Window> shields=new List<Window>();
  static System.Windows.Forms.NotifyIcon tray; static DispatcherTimer clock; static LessonWindow lesson; static SettingsWindow settings; static bool testing;
  /// <summary>
  /// retryAt and attempts are static, so a PIN lockout carries across separate PIN dialogs for the
  /// life of the process.
  /// </summary>
  static bool adminOpen; static bool ending; static bool locked; static bool uninstalling; static bool handingOff; static DateTime retryAt=DateTime.MinValue; static int attempts; static EventWaitHandle uninstallRequest; static EventWaitHandle updateRequest; static Mutex mutex; static Stopwatch elapsed=new Stopwatch(); static int ticks;
  [STAThread] public static int MainEntry(string[] args) {
   testing=args.Contains("--demo")||args.Contains("--self-test")||args.Contains("--render"); try {
   // Normal launches first ask Recovery whether starting is allowed and exit quietly if not. Test
   // modes and the two uninstall modes skip this check.
   if(!testing&&!args.Contains("--uninstall-worker")&&!args.Contains("--request-uninstall")&&!Recovery.MayStart(directory,args.Contains("--recover")))return 0;
   // The uninstall worker takes its argument from the last command-line entry. It returns 0 when
   // nothing failed and 2 when any removal step reported a failure.
   if(args.Contains("--uninstall-worker")){var failures=Uninstaller.Run(args.Last());MessageBox.Show(failures.Count==0?"Đã gỡ Bách Nhật khỏi máy. Tự khởi động, lối tắt, PIN và tiến độ đã được xóa.":"Đã chạy trình gỡ.\n\n"+string.Join("\n",failures),"Bách Nhật • Gỡ ứng dụng");return failures.Count==0?0:2;}
  if(!testing)Updater.WaitForParent(args);
  string uninstallEventName=@"Local\BelsaBex-Uninstall-"+Environment.UserName;
  // When no running instance has created the event, opening it throws, and the launch falls
  // through. Later it either reports that nothing is installed or runs RemoveApp itself.
  if(args.Contains("--request-uninstall")){try{using(var request=EventWaitHandle.OpenExisting(uninstallEventName))request.Set();return 0;}catch(WaitHandleCannotBeOpenedException){}}
  if(!testing&&!args.Contains("--request-uninstall")&&Updater.RouteInstalledLaunch(Locations(),new UserStartupRegistration(),new UserAppRegistration()))return 0;
  // The question bank is embedded in the assembly and is loaded before any mode that needs it,
  // including the self-test.
  using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("questions.json"))using(var reader=new StreamReader(stream))bank=Store.Json.Deserialize<List<Question>>(reader.ReadToEnd());
  // The self-test returns before any Application object exists, so it creates no windows.
  if(args.Contains("--self-test"))return SelfTest(args.Last());
  // Explicit shutdown keeps the app alive while no window is open, since it normally lives in the
  // tray; the demo has no tray, so it ends with its last window. Unhandled UI exceptions are shown
  // and marked handled instead of ending the process.
  app=new Application{ShutdownMode=ShutdownMode.OnExplicitShutdown}; app.DispatcherUnhandledException+=(s,e)=>{e.Handled=true;MessageBox.Show(e.Exception.Message,"Bách Nhật");};
  // Render runs after the Application is created because it builds and captures real WPF windows.
  if(args.Contains("--render")){Render(args.Last());return 0;}
  // Only --demo reaches this point, since self-test and render have already returned. Saving is
  // skipped throughout because SaveCurrent returns early while testing.
  if(testing){app.ShutdownMode=ShutdownMode.OnLastWindowClose;config=new Settings();engine=new Engine(config,bank);settings=new SettingsWindow(config,true,(s,d)=>{config=s;engine=new Engine(s,bank);config.State.Due=true;OpenLesson();},null);settings.Closed+=(s,e)=>settings=null;settings.Show();app.Run();return 0;}
  // A zero timeout makes a second copy give up at once. The "already running" message is
  // suppressed for recovery and startup launches, which are expected to collide silently.
  mutex=new Mutex(false,Updater.AppMutexName);if(!Updater.TryAcquire(mutex,0)){if(!args.Contains("--recover")&&!args.Contains("--startup"))MessageBox.Show("Bách Nhật đang chạy. Mở biểu tượng ở khay hệ thống để vào phần phụ huynh.","Bách Nhật");mutex.Dispose();mutex=null;return 0;}
  // Both events are auto-reset, so each WaitOne(0) poll in Tick consumes a signal exactly once.
  uninstallRequest=new EventWaitHandle(false,EventResetMode.AutoReset,uninstallEventName);updateRequest=new EventWaitHandle(false,EventResetMode.AutoReset,Updater.EventName);
  // If the main settings file is unreadable, the .bak copy is tried. If both fail, the app exits
  // with 2 rather than starting a fresh, PIN-less setup over the saved data.
  if(File.Exists(configPath)){try{config=Store.Load(configPath);}catch{try{config=Store.Load(configPath+".bak");}catch{MessageBox.Show("Không đọc được cấu hình đã lưu. Hãy nhờ phụ huynh kiểm tra file trong "+directory+". Ứng dụng chưa bắt đầu lượt mới.","Bách Nhật");return 2;}}}
  // A null config here means no saved install exists, so an uninstall request has nothing to
  // remove.
  SetupTray();if(args.Contains("--request-uninstall")&&config==null){tray.Dispose();MessageBox.Show("Chưa có bản cài đặt trong tài khoản Windows này.","Bách Nhật");return 0;}
  // With no saved settings, first-run setup opens. Otherwise a break that was pending at the last
  // save reopens immediately.
  if(config==null){config=new Settings();ShowSettings(true);}else{engine=new Engine(config,bank);if(config.State.Due)OpenLesson();}
  clock=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};clock.Tick+=Tick;
  // The stopwatch restarts on lock, unlock and power changes, so time spent locked or asleep never
  // arrives in Tick as one large delta. Any switch reason other than lock or remote disconnect
  // clears the locked flag.
  elapsed.Start();clock.Start();SystemEvents.SessionSwitch+=(s,e)=>{locked=e.Reason==SessionSwitchReason.SessionLock||e.Reason==SessionSwitchReason.RemoteDisconnect;elapsed.Restart();};
  // ending is set before cleanup so that the shield windows' Closing handlers stop cancelling. The
  // mutex is released here because this process acquired it.
  SystemEvents.PowerModeChanged+=(s,e)=>elapsed.Restart();app.SessionEnding+=(s,e)=>SaveCurrent();app.Exit+=(s,e)=>{ending=true;if(tray!=null)tray.Dispose();Unhook();if(mutex!=null){mutex.ReleaseMutex();mutex.Dispose();}if(uninstallRequest!=null)uninstallRequest.Dispose();if(updateRequest!=null)updateRequest.Dispose();};
  // This covers an uninstall request made when no instance was running. RemoveApp runs once the
  // dispatcher loop has started.
  if(args.Contains("--request-uninstall"))app.Dispatcher.BeginInvoke((Action)RemoveApp);
  app.Run();return 0;
  }catch(Exception error){if(testing&&args.Length>1)File.WriteAllText(args.Last()+".error.txt",error.ToString());else{Recovery.Log(directory,error.ToString());if(!args.Contains("--recover"))MessageBox.Show(error.Message,"Bách Nhật");}return 1;}
  }
  /// <summary>
  /// "Làm bài ngay" only works after setup has created an engine. Exiting requires the PIN and
  /// pauses Recovery before shutting down.
  /// </summary>
  static void SetupTray(){tray=new System.Windows.Forms.NotifyIcon{Icon=Theme.TrayIcon(),Text="Bách Nhật • Học Toán mỗi 15 phút",Visible=true};var menu=new System.Windows.Forms.ContextMenuStrip();menu.Items.Add("Phụ huynh / Cài đặt",null,(s,e)=>Admin());menu.Items.Add("Làm bài ngay",null,(s,e)=>{if(engine!=null){config.State.Due=true;SaveCurrent();OpenLesson();}});menu.Items.Add("Thoát ứng dụng…",null,(s,e)=>{if(Authorize()){Recovery.Pause(directory);SaveCurrent();app.Shutdown();}});tray.ContextMenuStrip=menu;tray.DoubleClick+=(s,e)=>Admin();}
  /// <summary>
  /// A second call just focuses the open window. wasDue is read from the old config before it is
  /// replaced. A pending lesson is then closed and reopened so it uses the new Engine. Closing the
  /// window while no PIN is set, such as an abandoned first run, shuts the app down.
  /// </summary>
  static void ShowSettings(bool first){if(settings!=null){settings.Activate();return;}adminOpen=true;settings=new SettingsWindow(config,first,(next,shortcut)=>{bool wasDue=config.State.Due;if(testing){config=next;engine=new Engine(config,bank);if(wasDue){CloseLesson();OpenLesson();}return;}var install=Locations();var result=Installer.Install(next,shortcut,first,install,new UserStartupRegistration(),new UserAppRegistration());config=next;engine=new Engine(config,bank);if(result.Warnings.Count>0)MessageBox.Show("Đã lưu ứng dụng và cấu hình.\n\n"+string.Join("\n\n",result.Warnings),"Bách Nhật • Thông tin cài đặt");if(wasDue){CloseLesson();OpenLesson();}if(first)tray.ShowBalloonTip(4000,"Bách Nhật đã sẵn sàng","Bé sẽ làm bài sau "+config.Minutes+" phút dùng máy. Mở biểu tượng này để vào phần phụ huynh.",System.Windows.Forms.ToolTipIcon.Info);},first?null:(Action)RemoveApp);settings.Topmost=lesson!=null;settings.Closed+=(s,e)=>{settings=null;adminOpen=false;if(string.IsNullOrEmpty(config.PinHash))app.Shutdown();};settings.Show();settings.Activate();}
 /// <summary>
 /// An update handoff is checked before an uninstall request, and either one ends the tick. Time
 /// counts as active only when the session is unlocked and the last input was under 60 seconds ago.
 /// Progress is saved every fifth tick, about every five seconds.
 /// </summary>
 static void Tick(object sender,EventArgs e){if(updateRequest!=null&&updateRequest.WaitOne(0)){ReceiveUpdate();return;}if(uninstallRequest!=null&&uninstallRequest.WaitOne(0)){RemoveApp();return;}double deltaSeconds=elapsed.Elapsed.TotalSeconds;elapsed.Restart();if(engine==null||string.IsNullOrEmpty(config.PinHash))return;if(engine.Tick(deltaSeconds,!locked&&IdleSeconds()<60)){SaveCurrent();OpenLesson();}ticks++;if(ticks%5==0)SaveCurrent();
  // Remaining is clamped at zero before formatting, so 125 seconds shows as 02:05. The lesson is
  // forced back on top whenever it loses focus, unless the parent area is open.
  if(tray!=null)tray.Text=config.State.Due?"Bách Nhật • Đến giờ học Toán":"Bách Nhật • Còn "+TimeSpan.FromSeconds(Math.Max(0,config.State.Remaining)).ToString(@"mm\:ss")+" đến giờ học";if(lesson!=null&&!adminOpen&&!lesson.IsActive){lesson.Topmost=true;lesson.Activate();}}
 /// <summary>
 /// Saving is suppressed during update handoff, uninstall and tests, and before a PIN exists. This
 /// keeps a closing instance from rewriting files that another process now owns or is deleting.
 /// </summary>
 public static void SaveCurrent(){if(handingOff||uninstalling||testing||config==null||string.IsNullOrEmpty(config.PinHash))return;try{Store.Save(configPath,config);}catch(Exception error){if(tray!=null)tray.ShowBalloonTip(3000,"Không lưu được tiến độ",error.Message,System.Windows.Forms.ToolTipIcon.Warning);}}
 static InstallLocations Locations(){return new InstallLocations{Source=Assembly.GetExecutingAssembly().Location,Directory=directory,Config=configPath,StartMenuLink=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Bách Nhật - Học Toán.lnk"),DesktopLink=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Bách Nhật - Học Toán.lnk")};}
 /// <summary>
 /// The parent area being open makes the handoff reply "busy" rather than lose unsaved edits. On
 /// success, settings are saved directly, and handingOff then blocks every later save so the exit
 /// path cannot overwrite what the new version reads.
 /// </summary>
 static void ReceiveUpdate(){UpdateRequest request=null;try{request=Updater.ReadRequest(directory,Updater.VersionOf(Assembly.GetExecutingAssembly().Location));if(adminOpen||settings!=null){Updater.Reply(directory,request,"busy","Phần phụ huynh đang mở. Hãy lưu hoặc đóng cài đặt rồi mở lại file mới.");return;}Store.Save(configPath,config);Updater.Reply(directory,request,"ready","");handingOff=true;ending=true;if(clock!=null)clock.Stop();CloseLesson();app.Shutdown();}catch(Exception error){if(request!=null){try{Updater.Reply(directory,request,"error","Chưa chuyển được sang bản mới: "+Installer.Explain(error));}catch{}}}}
  /// <summary>
  /// The due flag is saved before the window appears, so a restart during a lesson reopens it.
  /// </summary>
  static void OpenLesson(){if(lesson!=null){lesson.Activate();return;}config.State.Due=true;SaveCurrent();lesson=new LessonWindow(engine,()=>{SaveCurrent();CloseLesson();},Admin,testing);
   // Each secondary screen gets a borderless topmost shield window that refuses to close while a
   // lesson exists. A low-level keyboard hook is installed for the duration of the lesson.
   if(!testing){foreach(var screen in System.Windows.Forms.Screen.AllScreens.Where(x=>!x.Primary)){var w=new Window{WindowStyle=WindowStyle.None,ResizeMode=ResizeMode.NoResize,ShowInTaskbar=false,Topmost=true,Background=Ui.Color("#F0F8F6"),Content=new TextBlock{Text="Đến giờ học cùng Bách Nhật\nLàm bài trên màn hình chính nhé!",FontSize=30,Foreground=Ui.Color("#194D6B"),TextAlignment=TextAlignment.Center,VerticalAlignment=VerticalAlignment.Center}};w.SourceInitialized+=(s,e)=>{var h=new WindowInteropHelper(w).Handle;SetWindowPos(h,new IntPtr(-1),screen.Bounds.X,screen.Bounds.Y,screen.Bounds.Width,screen.Bounds.Height,0x40);};w.Closing+=(s,e)=>{if(!ending&&lesson!=null)e.Cancel=true;};shields.Add(w);w.Show();}hook=SetWindowsHookEx(13,hookProc,GetModuleHandle(null),0);}
   // The lesson is stretched over the primary screen's full bounds and kept topmost.
   if(!testing)lesson.SourceInitialized+=(s,e)=>{var r=System.Windows.Forms.Screen.PrimaryScreen.Bounds;SetWindowPos(new WindowInteropHelper(lesson).Handle,new IntPtr(-1),r.X,r.Y,r.Width,r.Height,0x40);};
   // A resumed lesson, with progress or a current question already saved, goes straight to the
   // question.
   lesson.Show();lesson.Activate();if(config.State.Correct>0||config.State.Current!=null)lesson.ShowQuestion();}
 /// <summary>
 /// lesson is cleared before the shields close because their Closing handlers cancel while it is
 /// non-null. Released is set before Close so the lesson window accepts closing.
 /// </summary>
 static void CloseLesson(){Unhook();var w=lesson;lesson=null;if(w!=null){w.Released=true;w.Close();}foreach(var window in shields)window.Close();shields.Clear();}
 /// <summary>
 /// Five consecutive wrong PINs start a 30-second lockout and reset the counter. adminOpen is held
 /// during the dialog so the keyboard hook and Tick's refocusing leave it usable.
 /// </summary>
 static bool Authorize(){if(testing)return true;if(config==null||string.IsNullOrEmpty(config.PinHash))return false;adminOpen=true;bool ok=false;var w=Ui.Window("Bách Nhật • PIN phụ huynh",440,300);w.Topmost=true;var p=new StackPanel{Margin=new Thickness(25)};p.Children.Add(Ui.Text("Nhập PIN phụ huynh",23,"#17305C"));var pin=new PasswordBox{FontSize=26,Padding=new Thickness(12),MaxLength=12};p.Children.Add(pin);var msg=Ui.Text("",14,"#C43C64");p.Children.Add(msg);Action check=()=>{if(DateTime.UtcNow<retryAt){msg.Text="Vui lòng chờ 30 giây rồi thử lại.";return;}if(Store.CheckPin(config,pin.Password)){attempts=0;ok=true;w.Close();}else{attempts++;pin.Clear();msg.Text="PIN chưa đúng.";if(attempts>=5){attempts=0;retryAt=DateTime.UtcNow.AddSeconds(30);msg.Text="Vui lòng chờ 30 giây rồi thử lại.";}}};p.Children.Add(Ui.Button("Mở phần phụ huynh",check));pin.KeyDown+=(s,e)=>{if(e.Key==Key.Return)check();};w.Content=p;w.Loaded+=(s,e)=>pin.Focus();w.ShowDialog();adminOpen=false;return ok;}
  /// <summary>
  /// The remaining time is rounded up, so 61 seconds displays as 2 minutes. "Extra minutes" resets
  /// the engine's interval and closes the lesson. If Settings was opened from here, adminOpen stays
  /// true until that window closes.
  /// </summary>
  static void Admin(){if(adminOpen&&settings!=null){settings.Activate();return;}if(!Authorize())return;adminOpen=true;var w=Ui.Window("Bách Nhật • Góc phụ huynh",580,720);w.Topmost=true;var p=new StackPanel{Margin=new Thickness(24)};p.Children.Add(Ui.Text("Góc phụ huynh",28,"#17305C"));p.Children.Add(Ui.Text(config.State.Due?"Đang học: "+config.State.Correct+" / "+config.Questions+" câu đúng.":"Lượt dùng máy đang chạy. Còn "+Math.Ceiling(config.State.Remaining/60)+" phút đến giờ học.",17,"#17305C"));p.Children.Add(Ui.Button("Cài đặt bài tập và thời gian",()=>{w.Close();ShowSettings(false);}));p.Children.Add(Ui.Button("Kiểm tra / sửa tự chạy cùng Windows",()=>{try{var startup=new UserStartupRegistration();startup.Set(true,Path.Combine(directory,"BelsaBex.exe"));MessageBox.Show(startup.Warning.Length==0?"Đã đăng ký tự chạy khi đăng nhập, lối tắt dự phòng và tác vụ tự khôi phục mỗi phút.":startup.Warning,"Bách Nhật • Tự chạy");}catch(Exception error){MessageBox.Show(Installer.Explain(error),"Bách Nhật • Chưa sửa được tự chạy");}},"#E7F3FF","#194D6B"));p.Children.Add(Ui.Button("Cho dùng thêm "+config.Minutes+" phút",()=>{engine.Reset();SaveCurrent();CloseLesson();w.Close();},"#E0F0EA","#194D6B"));p.Children.Add(Ui.Button("Trở lại",()=>w.Close(),"#E5EDF3","#194D6B"));p.Children.Add(Ui.Button("Dừng ứng dụng hôm nay",()=>{Recovery.Pause(directory);SaveCurrent();w.Close();CloseLesson();app.Shutdown();},"#FAE8EE","#994760"));p.Children.Add(Ui.Button("Gỡ ứng dụng khỏi máy…",()=>{w.Close();RemoveApp();},"#FFE7E7","#A33737"));w.Content=new ScrollViewer{Content=p,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};w.ShowDialog();if(settings==null)adminOpen=false;}
  /// <summary>
  /// uninstalling is set right after the uninstaller starts, so no later save recreates the
  /// settings being deleted.
  /// </summary>
  static void RemoveApp(){if(testing||!Authorize())return;if(MessageBox.Show("Gỡ Bách Nhật khỏi tài khoản Windows này?\n\nỨng dụng sẽ dừng, tắt tự khởi động và xóa lối tắt, PIN, cài đặt, tiến độ đã lưu. File bạn tải về vẫn nằm ở thư mục tải xuống.","Bách Nhật • Gỡ ứng dụng",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;try{Recovery.Pause(directory);Uninstaller.Start();uninstalling=true;ending=true;if(clock!=null)clock.Stop();CloseLesson();app.Shutdown();}catch(Exception error){MessageBox.Show("Chưa gỡ được: "+Installer.Explain(error),"Bách Nhật");}}

  [DllImport("user32.dll")]static extern bool GetLastInputInfo(ref LastInput input);
  [DllImport("user32.dll")]static extern IntPtr SetWindowsHookEx(int id,HookProc callback,IntPtr module,uint thread);[DllImport("user32.dll")]static extern bool UnhookWindowsHookEx(IntPtr value);[DllImport("user32.dll")]static extern IntPtr CallNextHookEx(IntPtr h,int code,IntPtr message,IntPtr data);
  [DllImport("kernel32.dll",CharSet=CharSet.Auto)]static extern IntPtr GetModuleHandle(string name);[DllImport("user32.dll")]static extern short GetAsyncKeyState(int key);
  [DllImport("user32.dll")]static extern bool SetWindowPos(IntPtr h,IntPtr after,int x,int y,int width,int height,uint flags);
  /// <summary>
  /// The delegate is kept in a static field so it stays alive for as long as native code holds the
  /// hook.
  /// </summary>
  delegate IntPtr HookProc(int code,IntPtr message,IntPtr data);static IntPtr hook=IntPtr.Zero;static HookProc hookProc=Keyboard;
  struct LastInput{public uint Size;public uint Time;}
  /// <summary>
  /// The unchecked unsigned subtraction stays correct when TickCount wraps. For example, tick 5
  /// minus last input 4294967290 gives 11 ms. If the call fails, the user is treated as active.
  /// </summary>
  static double IdleSeconds(){var input=new LastInput{Size=(uint)Marshal.SizeOf(typeof(LastInput))};if(!GetLastInputInfo(ref input))return 0;return unchecked((uint)Environment.TickCount-input.Time)/1000.0;}
  /// <summary>
  /// During a lesson outside the parent area, this swallows the Windows keys, Alt+Tab, Alt+Esc,
  /// Alt+F4, Alt+Space and Ctrl+Esc. All other keys go to the next hook.
  /// </summary>
  static IntPtr Keyboard(int code,IntPtr message,IntPtr data){if(code>=0&&lesson!=null&&!adminOpen){int k=Marshal.ReadInt32(data);bool alt=(Marshal.ReadInt32(data,8)&0x20)!=0;bool ctrl=(GetAsyncKeyState(0x11)&0x8000)!=0;if(k==91||k==92||(alt&&(k==9||k==27||k==0x73||k==0x20))||(ctrl&&k==27))return new IntPtr(1);}return CallNextHookEx(hook,code,message,data);}
  /// <summary>
  /// Unhook is safe to call repeatedly because the handle is cleared after unhooking.
  /// </summary>
  static void Unhook(){if(hook!=IntPtr.Zero){UnhookWindowsHookEx(hook);hook=IntPtr.Zero;}}
  /// <summary>
  /// Three screenshots are written: setup, the lesson's opening view, and a "combine" question
  /// whose whole is 10. First throws if the bank has no such question.
  /// </summary>
  static void Render(string folder){Directory.CreateDirectory(folder);config=new Settings{ChildName="Bách Nhật"};engine=new Engine(config,bank);var settingsView=new SettingsWindow(config,true,(s,d)=>{},null);settingsView.Width=880;settingsView.Height=880;settingsView.Show();Capture(settingsView,Path.Combine(folder,"pc-cai-dat.png"));settingsView.Close();var lessonView=new LessonWindow(engine,()=>{},()=>{},true);lessonView.Width=1080;lessonView.Height=820;lessonView.Show();Capture(lessonView,Path.Combine(folder,"pc-moi-hoc.png"));config.State.Due=true;config.State.Current=bank.First(q=>q.Mode=="combine"&&q.Whole==10);lessonView.ShowQuestion();Capture(lessonView,Path.Combine(folder,"pc-bai-gop.png"));lessonView.Released=true;lessonView.Close();app.Shutdown();}
  /// <summary>
  /// The layout is updated first so the actual size is valid. The bitmap is rendered at 96 DPI, one
  /// pixel per device-independent unit.
  /// </summary>
  static void Capture(Window w,string path){w.UpdateLayout();var bitmap=new RenderTargetBitmap((int)w.ActualWidth,(int)w.ActualHeight,96,96,System.Windows.Media.PixelFormats.Pbgra32);bitmap.Render(w);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));using(var stream=File.Create(path))encoder.Save(stream);}
  /// <summary>
  /// The trace works as follows. A 15-minute interval is 900 s. An idle 2 s tick leaves 900. 449
  /// active 2 s ticks reach 898 s with no break, and the 450th reaches 900 and triggers one. A
  /// wrong answer must keep the same question, and ten right answers must draw only from the two
  /// selected modes.
  /// </summary>
  static int SelfTest(string report){var checks=new List<string>();Action<bool,string> check=(ok,label)=>{if(!ok)throw new Exception(label);checks.Add(label);};var test=new Settings{Minutes=15,Questions=10,Modes=new[]{"split2","combine"}};var e=new Engine(test,bank);e.Tick(2,false);check(test.State.Remaining==900,"Idle time is not counted");for(int i=0;i<449;i++)e.Tick(2,true);check(!test.State.Due,"No break before 15 minutes");check(e.Tick(2,true)&&test.State.Due,"Break at 15 minutes");var q=e.Next();check(!e.Answer("999")&&test.State.Correct==0&&ReferenceEquals(q,e.Next()),"Wrong answer retains current question and does not advance");check(!e.Complete(),"Cannot unlock before completing all questions");var modes=new HashSet<string>();for(int i=0;i<10;i++){q=e.Next();modes.Add(q.Mode);check(e.Answer(q.Result),"Correct answer "+(i+1));if(i<9)check(!e.Complete(),"Still locked after "+(i+1)+" correct");}check(modes.SetEquals(test.Modes),"Custom mixing covers only selected modes");
  // The saved-settings round trip checks that the break, four correct answers and the current
  // question survive, and that the PIN text is absent from the file. Every bank item is then
  // validated for a known mode, an in-range result and parts that sum to the whole.
  check(e.Complete()&&!test.State.Due&&test.State.Remaining==900,"Ten correct unlocks and starts a fresh 15-minute interval");Store.SetPin(test,"7351");check(Store.CheckPin(test,"7351")&&!Store.CheckPin(test,"7352"),"Parent PIN verifies correctly");test.State.Due=true;e.Next();test.State.Correct=4;var saved=Path.Combine(Path.GetDirectoryName(report),"test-settings.dat");Store.Save(saved,test);var back=Store.Load(saved);check(back.State.Due&&back.State.Correct==4&&back.State.Current.Result==test.State.Current.Result,"Restart preserves due break, progress and question");check(!File.ReadAllText(saved).Contains("7351"),"PIN is not stored as plaintext");foreach(var item in bank){check(Engine.Labels.ContainsKey(item.Mode),"Bank mode "+item.Mode);if(item.Mode!="compare"){int value;check(int.TryParse(item.Result,out value)&&value>=0&&value<=item.Max,"Bank range");}if(item.Parts.Length>0)check(item.Parts.Sum()==item.Whole,"Part-whole consistency");}File.WriteAllText(report,Store.Json.Serialize(new{ok=true,checks=checks.Count,bankSize=bank.Count,sample=checks.Take(26).ToArray()}));return 0;}
 }
}
