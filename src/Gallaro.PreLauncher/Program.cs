using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Gallaro.Core.Services;

namespace Gallaro.PreLauncher;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // One instance per user, held for the program's life: PreLauncherUpdateService waits on this name.
        using var instance = SingleInstance.TryAcquire(AppInstances.PreLauncher);
        if (instance is null)
        {
            SingleInstance.SignalActivate(AppInstances.PreLauncher);
            return;
        }
        instance.ListenForActivation(() => Dispatcher.UIThread.Post(BringToFront));

        // Started by the launcher after it updated this program: its files are swapped only once it has ended.
        if (args.Contains(PreLauncherUpdateService.HandOffArgument))
            SingleInstance.WaitUntilNotRunning(AppInstances.Launcher, TimeSpan.FromSeconds(30));

        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect();

    private static void BringToFront()
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return;
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
    }
}
