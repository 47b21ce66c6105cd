/*
 * Checks that GallaroTheme gives the same result whether it is added as an element or loaded
 * through a StyleInclude of its axaml resource. Either way, Fluent should be included exactly once
 * and a "card" border should get its brushes.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Gallaro.UI.Themes;

namespace Gallaro.Tests;

public class ThemeTests
{
    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void BothWaysGiveTheWholeThemeOnce(bool asElement)
    {
        var window = new Window();
        Styles theme = asElement
            ? new GallaroTheme()
            : (Styles)new StyleInclude(new Uri("avares://Gallaro.Tests/"))
                { Source = new Uri("avares://Gallaro.UI/Themes/GallaroTheme.axaml") }.Loaded;
        window.Styles.Add(theme);
        var card = new Border { Classes = { "card" } };
        window.Content = card;
        // Showing the window applies the styles, so the card's brushes resolve before the test
        // reads them.
        window.Show();

        // The theme should contain exactly one FluentTheme, not two.
        Assert.Single(theme.OfType<FluentTheme>());
        Assert.Equal(Color.FromUInt32(0xFF27272A), ((ISolidColorBrush)card.BorderBrush!).Color);
        Assert.NotNull(card.Background);
    }
}
