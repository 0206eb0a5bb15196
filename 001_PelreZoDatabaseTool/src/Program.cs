/*
 * Starts the desktop app: localization is initialized first, then an Avalonia app with Font
 * Awesome icons is built and run.
 */
using Avalonia;
using System;
using System.Globalization;
using PelreZo.DatabaseTool.Services;

namespace PelreZo.DatabaseTool;

public class Program
{
    
    [STAThread]
    public static void Main(string[] args)
    {
        // Runs before the app is built, passing the UI culture's two-letter language code, such as
        // "en" or "de".
        LocalizationService.Initialize(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        Projektanker.Icons.Avalonia.IconProvider.Current
            .Register<Projektanker.Icons.Avalonia.FontAwesome.FontAwesomeIconProvider>();
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
    }
}
