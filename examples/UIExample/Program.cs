// One window of Gallaro.UI: GallaroTheme, a TopBar and a to-top button driven by ScrollFx, and cards that Reveal
// slides in while scrolling.
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Gallaro.UI.Themes;

namespace Gallaro.UIExample;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}

internal sealed class App : Application
{
    public override void Initialize()
    {
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new GallaroTheme());
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new ExampleWindow();
        base.OnFrameworkInitializationCompleted();
    }
}
