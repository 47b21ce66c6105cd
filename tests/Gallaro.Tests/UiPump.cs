using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Threading;

namespace Gallaro.Tests;

// Shows content in a headless window and drives its frames, as a real window's render loop would.
internal static class UiPump
{
    public static Window Show(Control content)
    {
        var window = new Window { Width = 400, Height = 600, Content = content };
        window.Show();
        Frames(2);
        return window;
    }

    public static void Frames(int count)
    {
        for (var i = 0; i < count; i++) Tick();
    }

    public static void Until(Func<bool> done, int timeoutMs = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!done() && watch.ElapsedMilliseconds < timeoutMs) Tick();
    }

    private static void Tick()
    {
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        // The dispatcher's own loop, for 16ms, so that its timers run too.
        using var frame = new CancellationTokenSource(16);
        Dispatcher.UIThread.MainLoop(frame.Token);
    }
}
