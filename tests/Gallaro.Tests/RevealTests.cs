/*
 * Tests the Reveal behaviour on a stack of cards in a headless scroll viewer. Cards below an entry
 * line are held transparent and play in once scrolled above it. With reduced motion, every card is
 * shown at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Gallaro.UI.Controls;

namespace Gallaro.Tests;

public class RevealTests
{
    // Ten 200px cards in a 600px viewport: the entry line lies at 552, so the fourth card (top 600) starts below it.
    private static (ScrollViewer Viewer, StackPanel Content) ShowCards()
    {
        var content = new StackPanel();
        for (var i = 0; i < 10; i++) content.Children.Add(new Border { Height = 200 });
        Reveal.SetIsEnabled(content, true);
        var viewer = new ScrollViewer { Content = content };
        UiPump.Show(viewer);
        return (viewer, content);
    }

    [AvaloniaFact]
    public void ACardBelowTheLineIsHeldHiddenThenPlaysInOnceScrolledAboveIt()
    {
        var (viewer, content) = ShowCards();
        var fourth = content.Children[3];

        // The third card's top, 400, lies above the entry line at 552, so it is shown without
        // scrolling.
        Assert.Equal(1, content.Children[2].Opacity);
        Assert.Equal(0, fourth.Opacity);

        // At offset 300 the fourth card's top moves to 300 in the viewport, above 552.
        viewer.Offset = new Vector(0, 300);
        // The card plays in over several frames, so the test polls until it is fully opaque and
        // its transform is cleared.
        UiPump.Until(() => fourth.Opacity == 1 && fourth.RenderTransform is null);

        Assert.Equal(1, fourth.Opacity);
        Assert.Null(fourth.RenderTransform);
        // The tenth card's top, 1800, sits at 1500 in the viewport and stays below the line.
        Assert.Equal(0, content.Children[9].Opacity);
    }

    [AvaloniaFact]
    public void WithReducedMotionEveryCardShowsAtOnce()
    {
        var (viewer, content) = ShowCards();
        Assert.Equal(0, content.Children[9].Opacity);
        // Motion.Reduced is static, so the finally block restores it for the other tests.
        Motion.Reduced = true;
        try
        {
            // At offset 10 the tenth card is still far below the line, so only the reduced flag
            // can make it opaque.
            viewer.Offset = new Vector(0, 10);
            UiPump.Frames(1);

            Assert.All(content.Children, card => Assert.Equal(1, card.Opacity));
        }
        finally
        {
            Motion.Reduced = false;
        }
    }
}
