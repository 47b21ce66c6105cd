using System;
using Avalonia;
using Avalonia.Controls;

namespace Gallaro.UI.Controls;

/// <summary>
/// A page's top bar, driven by ScrollFx: IsScrolled shows as the pseudo-class :scrolled, and ScrollProgress (0..1) as a
/// thin line along the bottom edge at that fraction of the width. It is styled as a Border, so the theme's
/// <c>Border.topbar</c> look applies with <c>Classes="topbar"</c>.
/// </summary>
public class TopBar : Border
{
    public static readonly StyledProperty<bool> IsScrolledProperty =
        AvaloniaProperty.Register<TopBar, bool>(nameof(IsScrolled));

    public static readonly StyledProperty<double> ScrollProgressProperty =
        AvaloniaProperty.Register<TopBar, double>(nameof(ScrollProgress));

    // The progress line is 2px high and painted with the theme's accent brush.
    private const double LineHeight = 2;
    private readonly Border _line = new() { ZIndex = 1 };

    public TopBar()
    {
        // An extra visual child, drawn above the bar's content.
        _line.Bind(BackgroundProperty, this.GetResourceObservable("RvAccentBrush"));
        VisualChildren.Add(_line);
    }

    static TopBar()
    {
        AffectsArrange<TopBar>(ScrollProgressProperty);
        IsScrolledProperty.Changed.AddClassHandler<TopBar>((bar, e) =>
            bar.PseudoClasses.Set(":scrolled", e.NewValue is true));
    }

    protected override Type StyleKeyOverride => typeof(Border);

    public bool IsScrolled
    {
        get => GetValue(IsScrolledProperty);
        set => SetValue(IsScrolledProperty, value);
    }

    public double ScrollProgress
    {
        get => GetValue(ScrollProgressProperty);
        set => SetValue(ScrollProgressProperty, value);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = base.ArrangeOverride(finalSize);
        var width = size.Width * Math.Clamp(ScrollProgress, 0, 1);
        _line.Arrange(new Rect(0, size.Height - LineHeight, width, LineHeight));
        return size;
    }
}
