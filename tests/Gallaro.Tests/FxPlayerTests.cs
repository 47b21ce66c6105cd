/*
 * Headless tests of FxPlayer. Each shows a Border, holds it at opacity 0 shifted 28px down, plays
 * it, and checks the look once the play ends or is reset.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Transformation;
using Gallaro.UI.Controls;

namespace Gallaro.Tests;

public class FxPlayerTests
{
    private static readonly TransformOperations Held = TransformOperations.Parse("translateY(28px)");

    [AvaloniaFact]
    public void PlayEndsAtFullOpacityAndCallsBack()
    {
        var control = new Border();
        UiPump.Show(control);
        FxPlayer.Hold(control, 0, Held);
        var completed = false;

        FxPlayer.Play(control, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(200), FxPlayer.Ease,
            TimeSpan.FromMilliseconds(300), FxPlayer.RevealBounce, null, () => completed = true);
        // Play only requests a frame, so just after the call the held opacity 0 is still in place.
        Assert.Equal(0, control.Opacity);
        UiPump.Until(() => completed);

        Assert.True(completed);
        Assert.Equal(1, control.Opacity);
        Assert.Null(control.RenderTransform);
    }

    [AvaloniaFact]
    public void ResetDuringAPlayRestoresTheRestLook()
    {
        var control = new Border { Opacity = 0.8 };
        UiPump.Show(control);
        FxPlayer.Hold(control, 0, Held);
        var completed = false;
        FxPlayer.Play(control, TimeSpan.Zero, TimeSpan.FromSeconds(10), FxPlayer.Ease,
            TimeSpan.FromSeconds(10), FxPlayer.Ease, null, () => completed = true);
        UiPump.Frames(3);
        // Three frames into a ten-second play, the opacity lies strictly between 0 and 0.8.
        Assert.InRange(control.Opacity, 0.0001, 0.7999);

        FxPlayer.Reset(control);
        UiPump.Frames(3);

        // Reset drops the animation values, so the local 0.8 and no transform show again, and
        // onCompleted never runs.
        Assert.Equal(0.8, control.Opacity);
        Assert.Null(control.RenderTransform);
        Assert.False(completed);
    }
}
