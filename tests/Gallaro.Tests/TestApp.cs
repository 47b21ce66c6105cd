using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Gallaro.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace Gallaro.Tests;

// The headless application the UI tests run in: Fluent's control templates; the theme tests add GallaroTheme.
public class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
