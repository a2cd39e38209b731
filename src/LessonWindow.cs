/*
 * Runs a full-screen maths lesson that walks through three stages: an intro screen, then questions
 * drawn one at a time from the engine, then a success screen. Every screen is rebuilt inside one
 * 1000×700 panel that a Viewbox scales, so all sizes below are in that fixed space. Answers come
 * from the on-screen keypad, the number keys, or the sign buttons in compare mode. A correct
 * answer locks input, saves, and shows the next question after 700 ms. A wrong answer clears the
 * entry and keeps the same question. Progress is engine.Config.State.Correct measured against
 * engine.Config.Questions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MelsaTia {
 public class LessonWindow : Window {
  /// <summary>
  /// done runs after the success button and engine.Complete() agree; parent is handed to the
  /// header's button; demo lets the window close; root is the one panel that every screen clears
  /// and refills.
  /// </summary>
  readonly Engine engine; readonly Action done, parent; readonly bool demo; readonly StackPanel root=new StackPanel();
  TextBlock progress, feedback; WrapPanel dots; Grid problem; UniformGrid keypad; TextBlock answerBox;
  /// <summary>
  /// answer holds the typed text, at most two characters. busy blocks input from a correct answer
  /// until the next question is built. Outside code must set Released to true before a non-preview
  /// window can close.
  /// </summary>
  string answer=""; bool busy; public bool Released;

  public LessonWindow(Engine e,Action complete,Action admin,bool preview=false) { engine=e; done=complete; parent=admin; demo=preview; Title="Bách Nhật • Giờ học Toán"; Icon=Theme.AppIcon();
   WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;Background=Theme.Sky();FontFamily=new System.Windows.Media.FontFamily("Segoe UI");
   // A preview opens as a fixed, centred window; a real lesson is maximized and kept above other
   // windows.
   if(preview){Width=1080;Height=780;WindowStartupLocation=WindowStartupLocation.CenterScreen;} else {Topmost=true;WindowState=WindowState.Maximized;}
   var g=new Grid(); g.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto}); g.RowDefinitions.Add(new RowDefinition());
   g.Children.Add(Theme.Header("Toán vui mỗi ngày",parent));
   var scale=new Viewbox{Stretch=Stretch.Uniform,Child=root,Margin=new Thickness(8)};
   // The shadow has zero blur and points straight down, so it draws a solid edge below the card.
   // root gets a fixed size so the Viewbox scales the whole layout uniformly.
   var card=Ui.Card(scale,"#FFFFFF",14); card.Margin=new Thickness(25,12,25,25); card.Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Ui.Color("#D0AC7E").Color,BlurRadius=0,ShadowDepth=7,Direction=270,Opacity=1};Grid.SetRow(card,1);g.Children.Add(card);root.Width=1000;root.Height=700;
   Content=Theme.Scene(g);
   // Closing is cancelled unless Released or demo is set. Keys are caught in the preview phase
   // before child controls see them.
   Closing += (s,a)=>{if(!Released && !demo)a.Cancel=true;};PreviewKeyDown+=OnKey;Intro();}

  void CenterText(string text,double size,string color="#194D6B") { var t=Ui.Text(text,size,color);t.TextAlignment=TextAlignment.Center;t.HorizontalAlignment=HorizontalAlignment.Stretch;root.Children.Add(t);}
  /// <summary>
  /// Every screen calls this first, so controls from the previous screen, including the old answer
  /// box, are detached.
  /// </summary>
  void Base(){root.Children.Clear();root.VerticalAlignment=VerticalAlignment.Center;}

  public void Intro(){Base();root.Children.Add(new Border{Height=110});CenterText("☁  ★",85,"#FFBF26");CenterText("Mình nghỉ một chút nhé!",40);
   CenterText(engine.Config.ChildName+" ơi, cùng làm "+engine.Config.Questions+" câu Toán rồi dùng máy tiếp nhé!",22,"#607D88");
   var start=Ui.Button("★  Bắt đầu học vui",ShowQuestion,"#FFAC25","#FFFFFF",17);start.HorizontalAlignment=HorizontalAlignment.Center;start.Margin=new Thickness(0,25,0,0);root.Children.Add(start);}

  /// <summary>
  /// Builds one number tile. A blank tile gets the pink, less rounded style, and its TextBlock
  /// becomes answerBox, so typed digits show there.
  /// </summary>
  Border Box(string text,bool blank,string bg="#E7F4FF",int size=76){var t=Ui.Text(text,38,"#17305C");t.FontWeight=FontWeights.Bold;t.TextAlignment=TextAlignment.Center;t.VerticalAlignment=VerticalAlignment.Center;t.Margin=new Thickness(0);
   if(blank)answerBox=t;
   return new Border{Width=size,Height=size,CornerRadius=new CornerRadius(blank?8:22),Background=Ui.Color(blank?"#FFE3EF":bg),BorderBrush=Ui.Color(blank?"#E867A0":"#8EC1D9"),BorderThickness=new Thickness(3),Child=t,Margin=new Thickness(14,5,14,5)};}

  /// <summary>
  /// This check also ends the lesson when the delayed call after the last correct answer arrives.
  /// </summary>
  public void ShowQuestion(){ if(engine.Config.State.Correct>=engine.Config.Questions){Success();return;}
   // answerBox is cleared before building, so Press never writes into a tile from the previous
   // question.
   var q=engine.Next(); answer=""; busy=false;answerBox=null;Base();
   // The question number is Correct+1, so with 3 correct out of 10 it reads "CÂU 4 / 10".
   progress=Ui.Text("★  CÂU "+(engine.Config.State.Correct+1)+" / "+engine.Config.Questions+"     ·     "+Engine.Labels[q.Mode]+"     ·     Đến "+q.Max,17,"#546F99");progress.TextAlignment=TextAlignment.Center;root.Children.Add(progress);
   dots=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Center,MaxWidth=980};for(int i=0;i<engine.Config.Questions;i++)dots.Children.Add(new Ellipse{Width=12,Height=12,Margin=new Thickness(5),Fill=Ui.Color(i<engine.Config.State.Correct?"#FFBD27":"#D8E8F6")});root.Children.Add(dots);
   var mid=new Grid{Height=300};mid.ColumnDefinitions.Add(new ColumnDefinition());mid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(250)});
   var side=new StackPanel();var instruction=Ui.Text(q.Instruction,23,"#546F99");instruction.TextAlignment=TextAlignment.Center;side.Children.Add(instruction);problem=new Grid{Height=225,Margin=new Thickness(10)};side.Children.Add(problem);mid.Children.Add(side);
   var grade=Theme.Grade(engine.Config.State.Correct,engine.Config.Questions);Grid.SetColumn(grade,1);mid.Children.Add(grade);root.Children.Add(mid);
   // Part-whole layouts draw the whole on top and the parts below, joined by lines. In combine
   // mode the whole is blank; in split modes the part at q.Missing is blank.
   if(q.Mode=="combine" || q.Mode.StartsWith("split")) {
    var group=new StackPanel{HorizontalAlignment=HorizontalAlignment.Center};var whole=Box(q.Mode=="combine"?"":q.Whole.ToString(),q.Mode=="combine","#FFF1CA",76);whole.HorizontalAlignment=HorizontalAlignment.Center;group.Children.Add(whole);
    // Each part gets 125 units of width. For 2 parts, total is 250: the stem sits at 125, the bar
    // runs from 62.5 to 187.5, and one drop falls at each part centre, 62.5 and 187.5.
    var lines=new Canvas{Height=25,Width=q.Parts.Length*125};double total=q.Parts.Length*125;lines.Children.Add(new Line{X1=total/2,X2=total/2,Y1=0,Y2=12,Stroke=Ui.Color("#9EBFCD"),StrokeThickness=3});lines.Children.Add(new Line{X1=62.5,X2=total-62.5,Y1=12,Y2=12,Stroke=Ui.Color("#9EBFCD"),StrokeThickness=3});for(int i=0;i<q.Parts.Length;i++)lines.Children.Add(new Line{X1=62.5+i*125,X2=62.5+i*125,Y1=12,Y2=25,Stroke=Ui.Color("#9EBFCD"),StrokeThickness=3});group.Children.Add(lines);
    // A 76-wide box plus 24.5 margin on each side fills exactly 125, so each box centre lines up
    // with its drop line.
    var parts=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};for(int i=0;i<q.Parts.Length;i++){bool blank=q.Mode!="combine" && i==q.Missing;var b=Box(blank?"":q.Parts[i].ToString(),blank,"#E7F4FF",76);b.Margin=new Thickness(24.5,5,24.5,5);parts.Children.Add(b);}group.Children.Add(parts);problem.Children.Add(group);
   } else {
    var row=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
    // In compare mode, groups of dots or text sit on either side of the blank box. The sign the
    // child picks appears in that box.
    if(q.Mode=="compare") { if(q.Objects){row.Children.Add(DotGroup(q.LeftCount));row.Children.Add(Box("",true,"#E7F4FF",76));row.Children.Add(DotGroup(q.RightCount));} else {row.Children.Add(Ui.Text(q.Left,43,"#17305C"));row.Children.Add(Box("",true,"#E7F4FF",76));row.Children.Add(Ui.Text(q.Right,43,"#17305C"));} }
    else {row.Children.Add(Ui.Text(q.Equation.Replace("?",""),52,"#17305C"));row.Children.Add(Box("",true,"#E7F4FF",76));}problem.Children.Add(row);
   }
   // The left-aligned 750-wide block matches the keypad's left-aligned position.
   feedback=Ui.Text("Điền đáp án rồi bấm ✓",18,"#647598");feedback.Width=750;feedback.HorizontalAlignment=HorizontalAlignment.Left;feedback.TextAlignment=TextAlignment.Center;root.Children.Add(feedback);
   // Compare mode uses one row of three sign buttons; other modes use a 4×3 grid of digits, ← and
   // ✓.
   keypad=new UniformGrid{Columns=3,Rows=q.Mode=="compare"?1:4,Width=q.Mode=="compare"?660:600,Height=q.Mode=="compare"?100:280,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(q.Mode=="compare"?45:75,5,0,0)};root.Children.Add(keypad);
   // Choosing a sign submits straight away.
   if(q.Mode=="compare") foreach(var sign in new[]{"<","=",">"}) { keypad.Children.Add(Ui.Button(sign,()=>{answer=sign;Submit();},"#E3F4EF","#194D6B",40)); }
   else { var keys=new[]{"1","2","3","4","5","6","7","8","9","←","0","✓"}; for(int i=0;i<keys.Length;i++) {var key=keys[i];var btn=Ui.Button(key,()=>Press(key),key=="✓"?"#36BE85":key=="←"?"#E3E9F1":i%3==0?"#FFF0CE":i%3==1?"#DFF6EE":"#FFE7F0",key=="✓"?"#FFFFFF":"#194D6B",34);btn.Padding=new Thickness(8,3,8,3);keypad.Children.Add(btn);} }
  }

  /// <summary>
  /// A count of zero shows the text "0" so that side is not left empty.
  /// </summary>
  UIElement DotGroup(int count){var p=new WrapPanel{Width=220,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};if(count==0)p.Children.Add(Ui.Text("0",40,"#17305C"));for(int i=0;i<count;i++)p.Children.Add(new Ellipse{Width=25,Height=25,Margin=new Thickness(4),Fill=Ui.Color("#6EAAC5")});return p;}
  /// <summary>
  /// Presses are ignored while busy. A lone "0" is replaced, not extended, so "0" then "7" gives
  /// "7". Input stops at two characters, so "12" then "3" stays "12".
  /// </summary>
  void Press(string key){if(busy)return;if(key=="✓"){Submit();return;}if(key=="←"){if(answer.Length>0)answer=answer.Substring(0,answer.Length-1);}else if(answer.Length<2)answer=(answer=="0")?key:answer+key;if(answerBox!=null)answerBox.Text=answer;}
  /// <summary>
  /// An empty entry is ignored, so pressing ✓ with nothing typed does nothing.
  /// </summary>
  void Submit(){if(busy || answer.Length==0)return;if(answerBox!=null)answerBox.Text=answer;
   // When the engine rejects the answer, the entry and box are cleared so the child retypes the
   // same question.
   if(!engine.Answer(answer)){feedback.Text="Mình thử lại nhé! Câu này chưa tính điểm.";feedback.Foreground=Ui.Color("#CC587C");answer="";if(answerBox!=null)answerBox.Text="";return;}
   // busy is set before the delay, so the keypad and keyboard cannot submit twice for one
   // question.
   busy=true;feedback.Text="✓ Chính xác! Con giỏi lắm!";feedback.Foreground=Ui.Color("#218666");Main.SaveCurrent();
   // The timer stops itself on its first tick, so it fires once. The IsVisible check keeps a
   // hidden window from rebuilding. ShowQuestion resets busy.
   var t=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(700)};t.Tick+=(s,e)=>{t.Stop();if(IsVisible)ShowQuestion();};t.Start();}

  /// <summary>
  /// The button calls done only when engine.Complete() returns true; otherwise pressing it has no
  /// effect.
  /// </summary>
  void Success(){Base();root.Children.Add(new Border{Height=120});CenterText("☆",100,"#E7B449");CenterText("Con giỏi lắm!",43);CenterText("Đã hoàn thành "+engine.Config.Questions+" câu. Mình dùng máy tiếp nhé!",23,"#607D88");var use=Ui.Button("▶  Dùng máy tiếp",()=>{if(engine.Complete())done();},"#FFAC25","#FFFFFF",17);use.HorizontalAlignment=HorizontalAlignment.Center;use.Margin=new Thickness(0,24,0,0);root.Children.Add(use);}

  /// <summary>
  /// Keyboard input is ignored while busy, when no question is current, and in compare mode, where
  /// only the sign buttons apply. Digit keys are consecutive in the Key enum, so D7 minus D0 gives
  /// 7.
  /// </summary>
  void OnKey(object sender,KeyEventArgs e){if(busy || engine.Config.State.Current==null || engine.Config.State.Current.Mode=="compare")return;if(e.Key>=Key.D0 && e.Key<=Key.D9){Press(((int)e.Key-(int)Key.D0).ToString());e.Handled=true;}else if(e.Key>=Key.NumPad0 && e.Key<=Key.NumPad9){Press(((int)e.Key-(int)Key.NumPad0).ToString());e.Handled=true;}else if(e.Key==Key.Back){Press("←");e.Handled=true;}else if(e.Key==Key.Enter){Press("✓");e.Handled=true;}}
 }
}
