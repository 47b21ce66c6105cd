using Avalonia;
using Avalonia.Headless;
using Gallaro.Tests;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace Gallaro.Tests;

// The headless application the UI tests run in; each test gives its window the theme it needs.
public class TestApp : Application
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
