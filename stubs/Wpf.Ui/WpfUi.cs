// Stand-in for the WPF-UI package (xmlns http://schemas.lepo.co/wpfui/2022/xaml), which is not
// served here. It holds only what App.xaml and MainWindow.xaml use: FluentWindow, Button,
// ThemesDictionary (Theme) and ControlsDictionary. The theme sets the window's background and text
// brushes; every control keeps WPF's own style.
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: XmlnsPrefix("http://schemas.lepo.co/wpfui/2022/xaml", "ui")]

namespace Wpf.Ui.Appearance
{
    public enum ApplicationTheme
    {
        Unknown,
        Dark,
        Light,
        HighContrast
    }
}

namespace Wpf.Ui.Markup
{
    using Wpf.Ui.Appearance;

    /// <summary>
    /// Holds the window background and text brushes of the chosen theme under the keys
    /// FluentWindow reads.
    /// </summary>
    public class ThemesDictionary : ResourceDictionary
    {
        private ApplicationTheme _theme;

        public ThemesDictionary()
        {
            Theme = ApplicationTheme.Dark;
        }

        public ApplicationTheme Theme
        {
            get => _theme;
            set
            {
                _theme = value;
                var light = value == ApplicationTheme.Light;
                this["ApplicationBackgroundBrush"] = new SolidColorBrush(light ? Color.FromRgb(0xF3, 0xF3, 0xF3) : Color.FromRgb(0x20, 0x20, 0x20));
                this["TextFillColorPrimaryBrush"] = new SolidColorBrush(light ? Color.FromRgb(0x1A, 0x1A, 0x1A) : Colors.White);
            }
        }
    }

    /// <summary>
    /// The package's dictionary of control styles; the stand-in keeps WPF's own styles, so it is
    /// empty.
    /// </summary>
    public class ControlsDictionary : ResourceDictionary
    {
    }
}

namespace Wpf.Ui.Controls
{
    /// <summary>
    /// A window painted with the theme's background and text brushes.
    /// </summary>
    public class FluentWindow : Window
    {
        public FluentWindow()
        {
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        }
    }

    /// <summary>
    /// WPF's button under the package's name.
    /// </summary>
    public class Button : System.Windows.Controls.Button
    {
    }
}
