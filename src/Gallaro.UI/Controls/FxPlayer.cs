using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Transformation;

namespace Gallaro.UI.Controls;

/// <summary>
/// Plays a control's entry motion on its opacity and render transform. Hold puts it at once in a held look, Play animates
/// it from there to rest, Reset stops a play and restores the rest look. The held and animated values are set at animation
/// priority, so once released the control's own opacity and transform, local or styled, apply again.
/// </summary>
public static class FxPlayer
{
    /// <summary>An ease-out.</summary>
    public static readonly Easing Ease = new CubicEaseOut();

    /// <summary>An ease-out that passes the end slightly before settling on it.</summary>
    public static readonly Easing RevealBounce = new SplineEasing(0.22, 1.25, 0.36, 1);

    private static readonly ConditionalWeakTable<Control, State> States = [];

    public static void Hold(Control control, double opacity, ITransform transform)
    {
        var state = States.GetOrCreateValue(control);
        // A held control no longer plays, so a running play's next frame stops.
        state.Token = null;
        state.Set(control, opacity, transform);
    }

    /// <summary>
    /// Animates the control after the delay from its current look to full opacity and the given transform (none when
    /// null), then calls onCompleted. With reduced motion or outside a window it ends at once.
    /// </summary>
    public static void Play(Control control, TimeSpan delay, TimeSpan fadeDuration, Easing fadeEasing,
        TimeSpan moveDuration, Easing moveEasing, ITransform? transform, Action? onCompleted)
    {
        var state = States.GetOrCreateValue(control);
        var token = state.Token = new object();
        var fromOpacity = control.Opacity;
        var from = control.RenderTransform as TransformOperations ?? TransformOperations.Identity;
        var to = transform as TransformOperations ?? TransformOperations.Identity;
        var topLevel = TopLevel.GetTopLevel(control);
        if (Motion.Reduced || topLevel is null)
        {
            Finish();
            return;
        }
        // Time is counted from the first frame, like ScrollFx.ScrollToTopSmooth.
        TimeSpan? t0 = null;
        topLevel.RequestAnimationFrame(Frame);
        return;

        void Frame(TimeSpan now)
        {
            // A newer Hold, Play or Reset replaced the token: this play stops here.
            if (!ReferenceEquals(state.Token, token)) return;
            t0 ??= now;
            var elapsed = now - t0.Value - delay;
            var fade = Progress(elapsed, fadeDuration);
            var move = Progress(elapsed, moveDuration);
            state.Set(control, fromOpacity + (1 - fromOpacity) * fadeEasing.Ease(fade),
                TransformOperations.Interpolate(from, to, moveEasing.Ease(move)));
            if (fade < 1 || move < 1) topLevel.RequestAnimationFrame(Frame);
            else Finish();
        }

        void Finish()
        {
            state.Token = null;
            state.Release();
            if (transform is not null)
                state.Transform = control.SetValue(Visual.RenderTransformProperty, transform, BindingPriority.Animation);
            onCompleted?.Invoke();
        }
    }

    /// <summary>
    /// Stops a running play and restores the rest look.
    /// </summary>
    public static void Reset(Control control)
    {
        if (!States.TryGetValue(control, out var state)) return;
        state.Token = null;
        state.Release();
    }

    // Before the delay has passed the progress is 0; a zero duration is complete at once.
    private static double Progress(TimeSpan elapsed, TimeSpan duration) =>
        duration <= TimeSpan.Zero ? 1 : Math.Clamp(elapsed / duration, 0, 1);

    private sealed class State
    {
        public object? Token;
        public IDisposable? Opacity;
        public IDisposable? Transform;

        public void Set(Control control, double opacity, ITransform transform)
        {
            // Each SetValue at animation priority adds a value, so the previous one is released first.
            Release();
            Opacity = control.SetValue(Visual.OpacityProperty, opacity, BindingPriority.Animation);
            Transform = control.SetValue(Visual.RenderTransformProperty, transform, BindingPriority.Animation);
        }

        public void Release()
        {
            Opacity?.Dispose();
            Transform?.Dispose();
            Opacity = Transform = null;
        }
    }
}
