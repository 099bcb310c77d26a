using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JalsaRen.Launcher.Services;

namespace JalsaRen.Launcher;

/// <summary>
/// The small native window shown while a downloaded launcher update is put in place at startup;
/// no WebView, since ui/ is among the files being replaced.
/// </summary>
public sealed class UpdateSplash : Window
{
    public UpdateSplash(string language)
    {
        Title = NativeText.Title(language);
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var (r, g, b) = LauncherTheme.WindowBackground(null);
        Background = new SolidColorBrush(Color.FromRgb(r, g, b));
        Content = new StackPanel
        {
            Margin = new Thickness(32, 24, 32, 24),
            Children =
            {
                new TextBlock { Text = NativeText.Updating(language), Foreground = Brushes.White, FontSize = 15 },
                new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 16, 0, 0) },
            },
        };
    }
}
