/*
 * Static builders for the shared look of the app's windows: images loaded from embedded resources,
 * the sky gradient, a decorated background scene, the header bar and the score card. Scene puts a
 * sun and cloud layer under the given content. That layer is excluded from hit testing, so the
 * decoration never takes clicks from the controls above it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MelsaTia {
 public static class Theme {
  /// <summary>
  /// With OnLoad caching the image is fully read during EndInit, so the stream can be disposed
  /// afterwards. Freeze makes the image read-only and shareable across threads.
  /// </summary>
  public static ImageSource AppIcon(){var image=new System.Windows.Media.Imaging.BitmapImage();using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("app-icon.png")){image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;image.StreamSource=s;image.EndInit();image.Freeze();}return image;}
  /// <summary>
  /// The raw icon is disposed by its using block, so a clone is returned in its place.
  /// </summary>
  public static System.Drawing.Icon TrayIcon(){using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("app-icon.ico"))using(System.Drawing.Icon raw=new System.Drawing.Icon(stream,32,32))return (System.Drawing.Icon)raw.Clone();}
  /// <summary>
  /// A top-to-bottom gradient that fades from blue at the top to green at the bottom.
  /// </summary>
  public static Brush Sky(){return new LinearGradientBrush(new GradientStopCollection {new GradientStop(Ui.Color("#67CBFF").Color,0),new GradientStop(Ui.Color("#C9EFFF").Color,.42),new GradientStop(Ui.Color("#DFF7CF").Color,.75),new GradientStop(Ui.Color("#8EE265").Color,1)},new Point(0,0),new Point(0,1));}
  /// <summary>
  /// The effects grid is added before the content, so it draws underneath. The cloud is three
  /// overlapping ellipses placed 40 apart, with the middle one raised.
  /// </summary>
  public static Grid Scene(UIElement content) {var root=new Grid{Background=Sky()};var effects=new Grid{IsHitTestVisible=false};var sun=Ui.Text("☀",92,"#FFD746");sun.HorizontalAlignment=HorizontalAlignment.Right;sun.VerticalAlignment=VerticalAlignment.Top;sun.Margin=new Thickness(0,45,35,0);effects.Children.Add(sun);var cloud=new Canvas{Width=170,Height=85,HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(10,110,0,0),Opacity=.7};for(int i=0;i<3;i++){var c=new System.Windows.Shapes.Ellipse{Width=85,Height=66,Fill=Brushes.White};Canvas.SetLeft(c,i*40);Canvas.SetTop(c,i==1?0:20);cloud.Children.Add(c);}effects.Children.Add(cloud);root.Children.Add(effects);root.Children.Add(content);return root;}

  /// <summary>
  /// Height follows width, so the default 380 gives a height of about 77.5.
  /// </summary>
  public static System.Windows.Controls.Image Logo(double width=380) {var bitmap=new System.Windows.Media.Imaging.BitmapImage();using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("brand-logo.png")) {bitmap.BeginInit();bitmap.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;bitmap.StreamSource=stream;bitmap.EndInit();bitmap.Freeze();} return new System.Windows.Controls.Image{Source=bitmap,Width=width,Height=width/4.906,Stretch=Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(2)};}
  /// <summary>
  /// Without a parent action, the button shows the label and does nothing. With one, it shows the
  /// parent button and runs that action.
  /// </summary>
  public static Border Header(string label,Action parent=null) {var grid=new Grid();grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});grid.Children.Add(Logo());var b=Ui.Button(parent==null?label:"⚙  Phụ huynh",parent??new Action(()=>{}),parent==null?"#FFB72A":"#FFFFFF",parent==null?"#FFFFFF":"#315B87",15);b.VerticalAlignment=VerticalAlignment.Center;Grid.SetColumn(b,1);grid.Children.Add(b);
   return new Border{Child=grid,Padding=new Thickness(12,8,12,8),Margin=new Thickness(15,5,15,5),CornerRadius=new CornerRadius(0,0,24,24),Background=new LinearGradientBrush(Ui.Color("#5BC6FF").Color,Ui.Color("#8AD9FF").Color,90),BorderBrush=Ui.Color("#DDF6FF"),BorderThickness=new Thickness(0,0,0,4)};}
  /// <summary>
  /// The score is correct*10/goal in integer division, capped at 10. For example, 7 correct out of
  /// 15 gives 70/15 = 4, so the card shows 4/10 and four gold stars.
  /// </summary>
  public static Border Grade(int correct,int goal) {
   var inner=new StackPanel();var title=Ui.Text("Cô chấm điểm",16,"#AE5267");title.TextAlignment=TextAlignment.Center;inner.Children.Add(title);
   var score=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center};var scoreValue=Ui.Text((Math.Min(10,correct*10/goal)).ToString(),58,"#F4264F");scoreValue.FontWeight=FontWeights.Bold;scoreValue.Margin=new Thickness(0);score.Children.Add(scoreValue);var scoreSuffix=Ui.Text("/10",23,"#886B80");scoreSuffix.VerticalAlignment=VerticalAlignment.Bottom;scoreSuffix.Margin=new Thickness(0,0,0,7);score.Children.Add(scoreSuffix);
   // A small −2° tilt around the centre.
   inner.Children.Add(new Border{Child=score,Background=Brushes.White,BorderBrush=Ui.Color("#F1D9D1"),BorderThickness=new Thickness(3),CornerRadius=new CornerRadius(20),Padding=new Thickness(12,5,12,5),Margin=new Thickness(6,10,6,10),RenderTransform=new RotateTransform(-2),RenderTransformOrigin=new Point(.5,.5)});
   var stars=new UniformGrid{Columns=5,Rows=2,Margin=new Thickness(10,3,10,3)};
   // Only ten stars are drawn, so extra correct answers cannot light more than ten.
   for(int i=0;i<10;i++) {var star=Ui.Text("★",20,i<correct*10/goal?"#FFBF26":"#D4D4D4");star.TextAlignment=TextAlignment.Center;star.Margin=new Thickness(0);stars.Children.Add(star);}
   inner.Children.Add(stars);var hint=Ui.Text(goal+" câu đúng = điểm 10 ★",12,"#A46574");hint.TextAlignment=TextAlignment.Center;hint.Margin=new Thickness(0,4,0,0);inner.Children.Add(hint);
   return new Border{Child=inner,Width=230,VerticalAlignment=VerticalAlignment.Top,Background=new LinearGradientBrush(Ui.Color("#FFFBFB").Color,Ui.Color("#FFF0F5").Color,90),BorderBrush=Ui.Color("#FFD1DC"),BorderThickness=new Thickness(4),CornerRadius=new CornerRadius(27),Padding=new Thickness(15),Margin=new Thickness(5,15,5,5),Effect=new System.Windows.Media.Effects.DropShadowEffect{Color=Ui.Color("#E997B0").Color,ShadowDepth=6,BlurRadius=0,Direction=270,Opacity=1}};
  }
 }
}
