/*
 * Builds styled WPF elements in code for a fixed palette: text, rounded raised buttons, shadowed
 * cards and centred windows. Each call creates new objects, and colours are given as hex strings
 * parsed through Color.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace MelsaTia {
    public static class Ui {
        /// <summary>
        /// An invalid hex string makes BrushConverter throw.
        /// </summary>
        public static SolidColorBrush Color(string hex) { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex); }
        /// <summary>
        /// Sizes of 20 or more are bold and smaller sizes are semibold.
        /// </summary>
        public static TextBlock Text(string value, double size = 16, string color = "#17305C") {
            return new TextBlock { Text = value, FontSize = size, FontWeight = size >= 20 ? FontWeights.Bold : FontWeights.SemiBold, Foreground = Color(color), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 5) };
        }
        /// <summary>
        /// The border colour is the background darkened by scaling each channel by 0.79 and
        /// truncating. For example, #FFAC25 becomes R 201, G 135, B 29. The template draws that
        /// colour as a rear layer shifted 6 px down, giving a raised edge under the front box.
        /// Opacity drops to 0.9 on hover and 0.45 when disabled.
        /// </summary>
        public static Button Button(string text, Action action, string bg = "#FFAC25", string fg = "#FFFFFF", double size = 17) {
            var button = new Button { Content = text, FontSize = size, FontWeight = FontWeights.SemiBold, Background = Color(bg), Foreground = Color(fg), Padding = new Thickness(20,13,20,13), Margin = new Thickness(5), BorderThickness = new Thickness(0), Cursor = Cursors.Hand, MinHeight = 48 };
            System.Windows.Media.Color accent = Color(bg).Color; button.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb((byte)(accent.R * .79), (byte)(accent.G * .79), (byte)(accent.B * .79)));
            // The template is parsed from XAML on every call, so each button gets its own template
            // instance.
            button.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'><Grid><Border CornerRadius='21' Background='{TemplateBinding BorderBrush}' Margin='0,6,0,0'/><Border x:Name='box' CornerRadius='21' Margin='0,0,0,6' Background='{TemplateBinding Background}' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border></Grid><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='box' Property='Opacity' Value='0.9'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='box' Property='Opacity' Value='0.45'/></Trigger><Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='box' Property='BorderBrush' Value='#173D60'/><Setter TargetName='box' Property='BorderThickness' Value='3'/></Trigger></ControlTemplate.Triggers></ControlTemplate>");
            button.Click += delegate { action(); }; return button;
        }
        /// <summary>
        /// Only the exact string "#FFFFFF" gets the top-to-bottom white-to-cream gradient; any
        /// other value, even "#ffffff", gets a solid brush. The shadow has zero blur, 6 px depth
        /// and direction 270, giving a hard edge straight below.
        /// </summary>
        public static Border Card(UIElement content, string bg = "#FFFFFF", double padding = 24) {
            return new Border { Child = content, Background = bg == "#FFFFFF" ? (Brush)new LinearGradientBrush(Color("#FFFFFF").Color, Color("#FFFCF4").Color, 90) : Color(bg), BorderBrush = Brushes.White, BorderThickness = new Thickness(4), CornerRadius = new CornerRadius(28), Padding = new Thickness(padding), Margin = new Thickness(0,10,0,14), Effect = new DropShadowEffect { Color = Color("#B0CEE3").Color, BlurRadius = 0, ShadowDepth = 6, Direction = 270, Opacity = 1 } };
        }
        /// <summary>
        /// Height is capped at the work area height minus 30. For example, 900 requested on an 840
        /// px work area gives 810.
        /// </summary>
        public static Window Window(string title, double width, double height) {
            return new Window { Title = title, Icon = Theme.AppIcon(), Width = width, Height = Math.Min(height, SystemParameters.WorkArea.Height - 30), MinWidth = 440, WindowStartupLocation = WindowStartupLocation.CenterScreen, FontFamily = new FontFamily("Segoe UI"), Background = Theme.Sky() };
        }
    }
}
