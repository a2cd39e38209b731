/*
 * Builds a parent settings window whose form is prefilled from a Settings object, can be refilled
 * from an imported JSON file, and is turned into a new Settings on save. The constructor lays out
 * every field and wires the import, save and bottom buttons. Import only rewrites the form. Save
 * reads the form, carries salt, PIN hash and State over from the original settings, and passes the
 * result with the desktop-shortcut choice to the onSave callback before closing. Failures in
 * either path are written to the error text block instead of propagating.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MelsaTia {
 public class SettingsWindow:Window{
  /// <summary>
  /// modes maps each Engine.Labels key to its checkbox; Import and Save both go through this map,
  /// so its keys are the only mode values the form can produce. original is kept so Save can copy
  /// salt, PIN hash and State from it and detect range or mode changes.
  /// </summary>
  readonly Dictionary<string,CheckBox> modes=new Dictionary<string,CheckBox>();TextBox name,minutes,count;PasswordBox pin,repeat;ComboBox range;CheckBox desktop;TextBlock error;readonly Settings original;readonly Action<Settings,bool> saved;
  /// <summary>
  /// first switches the wording, shows the desktop-shortcut checkbox only when true, and makes the
  /// bottom button just close the window instead of calling uninstall, which may be null and is
  /// then skipped.
  /// </summary>
  public SettingsWindow(Settings settings,bool first,Action<Settings,bool> onSave,Action uninstall=null){
   // Height is capped at 880 but shrinks to the work area minus 25; for example a 768-pixel work
   // area gives 743. The ScrollViewer below keeps the lower cards reachable.
   original=settings;saved=onSave;Title="Bách Nhật • Cài đặt cho phụ huynh";Icon=Theme.AppIcon();Width=880;Height=Math.Min(880,SystemParameters.WorkArea.Height-25);MinWidth=560;FontFamily=new FontFamily("Segoe UI");Background=Theme.Sky();WindowStartupLocation=WindowStartupLocation.CenterScreen;
   var stack=new StackPanel{Margin=new Thickness(25,10,25,25)};Content=Theme.Scene(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
   stack.Children.Add(Theme.Header("★ Góc phụ huynh",null));
   var intro=new StackPanel();intro.Children.Add(Ui.Text("Cài nhịp học vui cho bé!",29,"#17305C"));intro.Children.Add(Ui.Text("Cứ dùng máy đủ thời gian đã chọn, bé làm đúng số câu yêu cầu rồi được dùng tiếp. Cùng học Toán vui mỗi ngày nhé!",15,"#647598"));stack.Children.Add(Ui.Card(intro,"#FFF9E9",18));
   var time=new StackPanel();time.Children.Add(Ui.Text("⏱  1. Chọn thời gian và phạm vi",21,"#17305C"));var grid=new UniformGrid{Columns=3};name=Entry(grid,"Tên bé",settings.ChildName);minutes=Entry(grid,"Dùng máy (phút, 1–120)",settings.Minutes.ToString());count=Entry(grid,"Số câu đúng (1–50)",settings.Questions.ToString());time.Children.Add(grid);
   // "20" maps to index 1 and "mixed" to 2; any other value, including an unknown one, falls back
   // to 0. Import and Save use the same mapping.
   var ranges=new StackPanel{Margin=new Thickness(7)};ranges.Children.Add(Ui.Text("Phạm vi số",16,"#17305C"));range=new ComboBox{FontSize=17,Padding=new Thickness(10),ItemsSource=new[]{"Đến 10","Đến 20","Trộn 10 và 20"},SelectedIndex=settings.Range=="20"?1:(settings.Range=="mixed"?2:0)};ranges.Children.Add(range);time.Children.Add(ranges);stack.Children.Add(Ui.Card(time,"#FFFFFF",24));
   var selection=new StackPanel();selection.Children.Add(Ui.Text("🎲  2. Trộn theo ý mình",21,"#17305C"));selection.Children.Add(Ui.Text("Đánh dấu các dạng bé sẽ làm. Chọn một dạng để chỉ luyện dạng đó.",14,"#647598"));
   var typeGrid=new UniformGrid{Columns=3};foreach(var item in Engine.Labels){var check=new CheckBox{Content=item.Value,IsChecked=settings.Modes.Contains(item.Key),FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=Ui.Color("#315985"),Margin=new Thickness(5),Padding=new Thickness(6,10,4,10),VerticalContentAlignment=VerticalAlignment.Center};modes.Add(item.Key,check);typeGrid.Children.Add(new Border{Child=check,Background=Ui.Color("#F1F8FF"),BorderBrush=Ui.Color("#D5E7F7"),BorderThickness=new Thickness(2),CornerRadius=new CornerRadius(15),Margin=new Thickness(4)});}selection.Children.Add(typeGrid);
   var modeButtons=new WrapPanel();modeButtons.Children.Add(Ui.Button("Trộn tất cả",()=>{foreach(var box in modes.Values)box.IsChecked=true;},"#E8F3F9","#194D6B",14));modeButtons.Children.Add(Ui.Button("Bỏ chọn",()=>{foreach(var box in modes.Values)box.IsChecked=false;},"#F3EEEE","#6B5260",14));selection.Children.Add(modeButtons);stack.Children.Add(Ui.Card(selection,"#FFFFFF",24));
   var pinPanel=new StackPanel();pinPanel.Children.Add(Ui.Text(first?"Đặt PIN phụ huynh":"Mã PIN phụ huynh",20,"#17305C"));pinPanel.Children.Add(Ui.Text(first?"Dùng 4–12 chữ số. Giữ PIN để mở cài đặt, cho bé dùng thêm hoặc dừng ứng dụng.":"Để trống hai ô nếu giữ PIN hiện tại. Đổi PIN cần nhập giống nhau ở cả hai ô.",14,"#607C88"));
   // desktop is created even when it is not shown so Save can always read it; when first is false
   // it is never added and keeps its default of true, which Save passes on.
   var row=new UniformGrid{Columns=2};pin=PinEntry(row,"PIN");repeat=PinEntry(row,"Nhập lại PIN");pinPanel.Children.Add(row);pinPanel.Children.Add(Ui.Text("✓ Tự chạy khi đăng nhập Windows trong tài khoản đã cài ứng dụng.",15,"#4B8040"));desktop=new CheckBox{Content="Tạo lối tắt trên Desktop",IsChecked=true,FontSize=15,Margin=new Thickness(8)};if(first)pinPanel.Children.Add(desktop);stack.Children.Add(Ui.Card(pinPanel,"#FFFFFF",24));
   stack.Children.Add(Ui.Text("Ứng dụng chạy ngoại tuyến. Thời gian tạm dừng khi máy không có thao tác hơn 1 phút. Mỗi câu sai được làm lại; chỉ câu đúng mới tính tiến độ.",14,"#607C88"));
   var buttons=new WrapPanel();buttons.Children.Add(Ui.Button("Nhập cấu hình từ web…",Import,"#DFEDF4","#194D6B",15));buttons.Children.Add(Ui.Button(first?"Cài vào máy và bắt đầu":"Lưu cài đặt",Save,"#FFAC25","#FFFFFF",17));stack.Children.Add(buttons);
   stack.Children.Add(Ui.Button(first?"Hủy cài đặt":"Gỡ ứng dụng khỏi máy…",()=>{if(first){Close();return;}if(uninstall!=null)uninstall();},"#FAE8EE","#994760",15));
   // error is assigned after the buttons are built; their handlers only read it when clicked,
   // after the constructor has finished.
   error=Ui.Text("",15,"#C33E5D");stack.Children.Add(error);
  }
  TextBox Entry(Panel parent,string label,string value){var stack=new StackPanel{Margin=new Thickness(7)};stack.Children.Add(Ui.Text(label,14,"#17305C"));var field=new TextBox{Text=value,FontSize=18,Padding=new Thickness(10),MaxLength=40};stack.Children.Add(field);parent.Children.Add(stack);return field;}
  /// <summary>
  /// MaxLength of 12 limits the entry length; no digit or minimum-length rule is applied in this
  /// method.
  /// </summary>
  PasswordBox PinEntry(Panel parent,string label){var stack=new StackPanel{Margin=new Thickness(7)};stack.Children.Add(Ui.Text(label,14,"#17305C"));var field=new PasswordBox{FontSize=18,Padding=new Thickness(10),MaxLength=12};stack.Children.Add(field);parent.Children.Add(stack);return field;}
  /// <summary>
  /// Files over 64 KiB are rejected before reading. A missing key, a wrong app marker, or a modes
  /// value that is not enumerable throws into the catch, so the form is only touched after
  /// Store.Validate returns. PIN, salt and State are never read, and nothing is stored until Save
  /// is pressed.
  /// </summary>
  void Import(){var dialog=new OpenFileDialog{Filter="Cấu hình Bách Nhật (*.json)|*.json"};if(dialog.ShowDialog()!=true)return;try{if(new FileInfo(dialog.FileName).Length>64*1024)throw new Exception("File cấu hình quá lớn.");var data=Store.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(dialog.FileName));if(!data.ContainsKey("app")||Convert.ToString(data["app"])!="melsatia-pc")throw new Exception("Hãy chọn file cấu hình tải từ trang Bách Nhật.");var imported=new Settings{ChildName=Convert.ToString(data["childName"]),Minutes=Convert.ToInt32(data["minutes"]),Questions=Convert.ToInt32(data["questions"]),Range=Convert.ToString(data["range"]),Modes=((System.Collections.IEnumerable)data["modes"]).Cast<object>().Select(Convert.ToString).ToArray()};Store.Validate(imported);name.Text=imported.ChildName;minutes.Text=imported.Minutes.ToString();count.Text=imported.Questions.ToString();range.SelectedIndex=imported.Range=="20"?1:(imported.Range=="mixed"?2:0);foreach(var item in modes)item.Value.IsChecked=imported.Modes.Contains(item.Key);error.Text="Đã nhập lựa chọn. Kiểm tra rồi bấm lưu để áp dụng; PIN hiện tại được giữ nguyên.";}catch(Exception ex){error.Text="Không nhập được: "+ex.Message;}}
  /// <summary>
  /// Both numbers must parse as integers first; for example "15.5" throws, and the message goes
  /// through Installer.Explain into the error text.
  /// </summary>
  void Save(){try{int m,c;if(!int.TryParse(minutes.Text,out m)||!int.TryParse(count.Text,out c))throw new Exception("Thời gian và số câu phải là số nguyên.");
   // A blank name becomes a default, AutoStart and Enabled are forced to true, and salt, PIN hash
   // and State come from original.
   var next=new Settings{ChildName=String.IsNullOrWhiteSpace(name.Text)?"Bé":name.Text.Trim(),Minutes=m,Questions=c,Range=range.SelectedIndex==1?"20":(range.SelectedIndex==2?"mixed":"10"),Modes=modes.Where(x=>x.Value.IsChecked==true).Select(x=>x.Key).ToArray(),AutoStart=true,Enabled=true,Salt=original.Salt,PinHash=original.PinHash,State=original.State};Store.Validate(next);
   // With both boxes empty and a hash already present, the current PIN is kept; otherwise the two
   // boxes must match before Store.SetPin runs.
   if(pin.Password.Length>0||repeat.Password.Length>0||String.IsNullOrEmpty(next.PinHash)){if(pin.Password!=repeat.Password)throw new Exception("Hai ô PIN chưa giống nhau.");Store.SetPin(next,pin.Password);}
   // SequenceEqual is order-sensitive, so the same modes in a different order also count as a
   // change and clear the current question and the deck.
   if(next.Range!=original.Range||!next.Modes.SequenceEqual(original.Modes)){next.State.Current=null;next.State.Deck.Clear();}
   // When not due, the remaining time is clamped to the new limit in seconds: with 300 s left and
   // minutes set to 2, Remaining becomes 120, while raising the limit adds no time.
   if(!next.State.Due)next.State.Remaining=Math.Min(next.State.Remaining,m*60.0);
   // The callback runs before Close, so if it throws, the window stays open and shows the
   // explained error.
   saved(next,desktop.IsChecked==true);Close();}catch(Exception ex){error.Text=Installer.Explain(ex);}}
 }
}
