/*
 * Tests the ScrollFx attached behaviour, which ties a host panel's scroll viewer to a top bar and
 * a back-to-top button. The tests check the bar's scrolled state and progress, the button's
 * visibility threshold and click, and which viewer is followed when several share the host.
 * Scrolling goes through ScrollTo, which pumps frames so the behaviour can react before each
 * assertion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Gallaro.UI.Controls;

namespace Gallaro.Tests;

public class ScrollFxTests
{
    // A 600px viewport over 5000px of content: the scrollable range is 4400.
    private static (ScrollViewer Viewer, TopBar Bar, Button Button, Panel Host, Window Window) ShowPage()
    {
        // Inside UiPump's 600px-tall window, the viewer's viewport is 600px.
        var viewer = new ScrollViewer { Content = new Border { Height = 5000 } };
        var host = new Panel { Children = { viewer } };
        var bar = new TopBar();
        var button = new Button();
        ScrollFx.SetTopBar(host, bar);
        ScrollFx.SetToTopButton(host, button);
        return (viewer, bar, button, host, UiPump.Show(host));
    }

    private static void ScrollTo(ScrollViewer viewer, double offset)
    {
        viewer.Offset = new Vector(0, offset);
        // Two frames let the new offset pass through layout to the bar and button before the test
        // checks them.
        UiPump.Frames(2);
    }

    [AvaloniaFact]
    public void TheScrolledStateTurnsOnAbove24AndOffOnlyBelow8()
    {
        var (viewer, bar, _, _, _) = ShowPage();

        // At 20 the offset is below 24, so the bar stays unscrolled.
        ScrollTo(viewer, 20);
        Assert.False(bar.IsScrolled);
        ScrollTo(viewer, 25);
        Assert.True(bar.IsScrolled);
        Assert.Contains(":scrolled", bar.Classes);
        // At 10 the offset lies between 8 and 24, so the state keeps its last value and stays on.
        ScrollTo(viewer, 10);
        Assert.True(bar.IsScrolled);
        ScrollTo(viewer, 7);
        Assert.False(bar.IsScrolled);
    }

    [AvaloniaFact]
    public void ProgressIsTheOffsetOverTheScrollableRange()
    {
        var (viewer, bar, _, _, _) = ShowPage();

        // The progress here is 1100 over a range of 4400, which gives 0.25.
        ScrollTo(viewer, 1100);

        Assert.Equal(0.25, bar.ScrollProgress, 3);
    }

    [Theory]
    [InlineData(600, 4400, 480)]
    [InlineData(1000, 4400, 800)]
    [InlineData(600, 800, 400)]
    public void TheToTopThresholdIsEightTenthsOfTheViewportWithinItsBounds(double viewport, double range, double expected)
    {
        Assert.Equal(expected, ScrollFx.ToTopThreshold(viewport, range));
    }

    [AvaloniaFact]
    public void TheButtonShowsPastTheThresholdAndItsClickScrollsBackToTheTop()
    {
        var (viewer, _, button, _, _) = ShowPage();

        // For a 600px viewport with a range of 4400 the threshold is 480, so 479 still hides the
        // button.
        ScrollTo(viewer, 479);
        Assert.DoesNotContain("visible", button.Classes);
        ScrollTo(viewer, 2000);
        Assert.Contains("visible", button.Classes);

        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The return to the top may run over several frames, so the test polls for up to five
        // seconds.
        UiPump.Until(() => viewer.Offset.Y == 0);

        Assert.Equal(0, viewer.Offset.Y);
        UiPump.Frames(2);
        // Back at offset 0, below the threshold, the button loses its visible class.
        Assert.DoesNotContain("visible", button.Classes);
    }

    [AvaloniaFact]
    public void AHiddenViewerGivesWayToTheVisibleOne()
    {
        var (first, bar, _, host, window) = ShowPage();
        var second = new ScrollViewer { Content = new Border { Height = 5000 } };
        host.Children.Add(second);
        // The viewers are read when the host is attached.
        window.Content = null;
        window.Content = host;
        UiPump.Frames(2);
        ScrollTo(first, 1100);
        Assert.True(bar.IsScrolled);

        // With the first viewer hidden, the bar shows the second viewer, which is unscrolled, at
        // progress 0.
        first.IsVisible = false;
        UiPump.Frames(2);
        Assert.False(bar.IsScrolled);
        Assert.Equal(0, bar.ScrollProgress);

        // With the first viewer shown again, the bar reads its kept offset of 1100 as 0.25 once
        // more.
        first.IsVisible = true;
        UiPump.Frames(2);
        Assert.Equal(0.25, bar.ScrollProgress, 3);
    }
}
