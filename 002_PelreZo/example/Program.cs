/*
 * Registers the FontAwesome icon provider and then starts a desktop app with a dark Fluent theme,
 * whose main window is the example MainWindow.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Projektanker.Icons.Avalonia;
using Projektanker.Icons.Avalonia.FontAwesome;

namespace PelreZo.Example;

/// <summary>
/// A short example of the library parts the database tool does not use: ShellContent, ButtonsBar
/// and InputSlider.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Registration comes first because Icon looks up its glyph whenever its Value changes, and
        // with no provider registered the icon shows no text.
        IconProvider.Current.Register<FontAwesomeIconProvider>();
        AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
    }
}

public class App : Application
{
    public override void Initialize()
    {
        // The theme is added in code, so this App needs no XAML loading.
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
