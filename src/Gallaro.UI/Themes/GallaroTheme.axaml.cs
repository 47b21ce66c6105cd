/*
 * Builds the application's whole visual theme in code instead of in markup: it loads a resource
 * dictionary of named brushes and fonts, installs a Fluent base theme with a dark colour palette,
 * and then adds styles for text, borders, buttons and input controls. Most setters reference
 * resource keys dynamically through a local helper, so colours come from the loaded dictionary
 * when they are applied rather than being fixed here. Within the Styles collection a later
 * matching style overrides an earlier one for the same property, so the order of the Add calls
 * decides which class combination wins. Button state styles use a helper selector that reaches
 * into each button's template, and two more helpers supply brush fade transitions and fresh
 * transparent brushes.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace Gallaro.UI.Themes;

public partial class GallaroTheme : Styles
{
    /// <summary>
    /// Fills the given theme instance in one pass: resources first, then the Fluent base, then
    /// every custom style in a fixed order. The service provider is used both for loading markup
    /// and for resolving each dynamic resource reference, so it has to be the one for the theme
    /// being built.
    /// </summary>
    private static void Populate(IServiceProvider serviceProvider, GallaroTheme theme)
    {
        // Local helper that captures serviceProvider and wraps a DynamicResourceExtension, so the
        // setter's value follows the resource key and updates whenever the resource behind that
        // key changes, for example on a resource swap. Every Dynamic call therefore depends on the
        // keys defined in the merged dictionary below.
        Setter Dynamic(AvaloniaProperty property, string resourceKey) =>
            new Setter(property, new DynamicResourceExtension(resourceKey).ProvideValue(serviceProvider));

        // A fresh dictionary is assigned as the theme's own resources, and the loaded file goes in
        // as a merged dictionary, so entries added directly to theme.Resources later would sit
        // alongside it without replacing it.
        var resources = new ResourceDictionary();
        // Loads the compiled resource markup from the avares URI with a root service provider
        // derived from the incoming one; the explicit cast throws InvalidCastException if the
        // loaded root is not an IResourceProvider.
        resources.MergedDictionaries.Add((IResourceProvider)AvaloniaXamlLoader.Load(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(serviceProvider), new Uri("avares://Gallaro.UI/Themes/GallaroResources.axaml")));
        // Assigned before any style is added, so the keys that the Dynamic setters look up are
        // already reachable through the theme.
        theme.Resources = resources;

        // The Fluent theme supplies the control templates that the later styles modify, including
        // the PART_ContentPresenter parts that the Presenter selector targets.
        var fluent = new FluentTheme(serviceProvider);
        // Only the Dark variant receives a custom palette; any other theme variant keeps Fluent's
        // built-in colours. Each value uses Color.FromUInt32's AARRGGBB layout, so the leading FF
        // in every entry means fully opaque.
        fluent.Palettes.Add(ThemeVariant.Dark, new ColorPaletteResources
        {
            Accent = Color.FromUInt32(0xFFFBBF24),
            RegionColor = Color.FromUInt32(0xFF000000),
            AltHigh = Color.FromUInt32(0xFF000000),
            BaseHigh = Color.FromUInt32(0xFFFFFFFF),
            BaseMediumHigh = Color.FromUInt32(0xFFE4E4E7),
            BaseMedium = Color.FromUInt32(0xFFA1A1AA),
            BaseMediumLow = Color.FromUInt32(0xFF71717A),
            BaseLow = Color.FromUInt32(0xFF27272A),
            ChromeHigh = Color.FromUInt32(0xFF3F3F46),
            ChromeMedium = Color.FromUInt32(0xFF18181B),
            ChromeMediumLow = Color.FromUInt32(0xFF09090B),
            ChromeLow = Color.FromUInt32(0xFF000000),
            ChromeAltLow = Color.FromUInt32(0xFFE4E4E7),
            ListLow = Color.FromUInt32(0xFF09090B),
            ListMedium = Color.FromUInt32(0xFF18181B),
            ErrorText = Color.FromUInt32(0xFFFB7185),
        });
        // Added as the first child, so each custom style that follows overrides Fluent's styles
        // wherever both set the same property at the same priority.
        theme.Add(fluent);

        // Typography
        theme.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters = { Dynamic(TextBlock.FontFamilyProperty, "RvMonoFont") }
        });
        // Identical to brand-tag below apart from the foreground brush, so the two can sit side by
        // side and differ only in colour.
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("brand"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 1.2),
                Dynamic(TextBlock.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("brand-tag"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 1.2),
                Dynamic(TextBlock.ForegroundProperty, "RvTextSubtleBrush"),
            }
        });
        // The negative letter spacing tightens the large 36-point heading, whereas the smaller
        // headings use positive spacing.
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("h1"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 36.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, -1.0),
                Dynamic(TextBlock.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        // Added after h1 so that it wins: a TextBlock with classes h1 and dim keeps the h1 size,
        // weight and spacing but takes the body brush instead of the primary one.
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("h1").Class("dim"))
        {
            Setters = { Dynamic(TextBlock.ForegroundProperty, "RvTextBodyBrush") }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("h2"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 18.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 0.5),
                Dynamic(TextBlock.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("h3"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 1.2),
                Dynamic(TextBlock.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("title"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 0.8),
                Dynamic(TextBlock.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        // Body and muted text set an explicit LineHeight and enable wrapping; for body that is 21
        // for a 13-point font, i.e. roughly 1.6 times the size.
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("body"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13.0),
                new Setter(TextBlock.LineHeightProperty, 21.0),
                Dynamic(TextBlock.ForegroundProperty, "RvTextSecondaryBrush"),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
                Dynamic(TextBlock.ForegroundProperty, "RvTextMutedBrush"),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("muted"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12.0),
                new Setter(TextBlock.LineHeightProperty, 19.0),
                Dynamic(TextBlock.ForegroundProperty, "RvTextBodyBrush"),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("caption"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
                Dynamic(TextBlock.ForegroundProperty, "RvTextMutedBrush"),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("overline"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 1.2),
                Dynamic(TextBlock.ForegroundProperty, "RvTextMutedBrush"),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("chip-text"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 1.2),
                Dynamic(TextBlock.ForegroundProperty, "RvTextSecondaryBrush"),
            }
        });
        // No foreground is set here, so a badge takes its colour from whatever else applies, such
        // as an inherited foreground or one of the colour classes that follow.
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("badge-text"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 10.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                new Setter(TextBlock.LetterSpacingProperty, 0.6),
            }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("date"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11.0),
                Dynamic(TextBlock.ForegroundProperty, "RvTextMutedBrush"),
            }
        });
        // The colour-only classes from here on come after all the size classes, so a TextBlock
        // with classes label and danger gets the label size and weight from earlier but the danger
        // brush, because the later style wins for Foreground.
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("accent"))
        {
            Setters = { Dynamic(TextBlock.ForegroundProperty, "RvHighlightBrush") }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("info"))
        {
            Setters = { Dynamic(TextBlock.ForegroundProperty, "RvInfoBrush") }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("faint"))
        {
            Setters = { Dynamic(TextBlock.ForegroundProperty, "RvTextSubtleBrush") }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("success"))
        {
            Setters = { Dynamic(TextBlock.ForegroundProperty, "RvSuccessBrush") }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("warning"))
        {
            Setters = { Dynamic(TextBlock.ForegroundProperty, "RvWarningBrush") }
        });
        theme.Add(new Style(x => x.OfType<TextBlock>().Class("danger"))
        {
            Setters = { Dynamic(TextBlock.ForegroundProperty, "RvDangerTextBrush") }
        });

        // Surfaces
        theme.Add(new Style(x => x.OfType<Border>().Class("topbar"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvSurfaceBrush"),
                Dynamic(Border.BorderBrushProperty, "RvSurfaceBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(Decorator.PaddingProperty, new Thickness(24, 12, 24, 12)),
            }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("bottombar"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvSurfaceBrush"),
                Dynamic(Border.BorderBrushProperty, "RvSurfaceBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(0, 1, 0, 0)),
                new Setter(Decorator.PaddingProperty, new Thickness(28, 16, 28, 16)),
            }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("logo"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 30.0),
                new Setter(Layoutable.HeightProperty, 30.0),
                Dynamic(Border.BackgroundProperty, "RvCardBrush"),
                Dynamic(Border.BorderBrushProperty, "RvControlBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // Child() matches only a TextBlock that is the direct content of a logo Border, centring
        // it inside the fixed 30 by 30 box; a TextBlock nested deeper is not affected.
        theme.Add(new Style(x => x.OfType<Border>().Class("logo").Child().OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13.0),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Black),
                Dynamic(TextBlock.ForegroundProperty, "RvTextPrimaryBrush"),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // Selectors.Or lets three class names share one style. With Height 1 and a filled
        // background, the Border draws as a one-unit rule whose width comes from its layout
        // alignment, since none is set here.
        theme.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("divider"),
            x.OfType<Border>().Class("ornament"),
            x.OfType<Border>().Class("ornament-left")))
        {
            // No border thickness is set, so the line is made purely of the Border's background.
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 1.0),
                Dynamic(Border.BackgroundProperty, "RvSurfaceBorderBrush"),
            }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("card"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvCardBrush"),
                Dynamic(Border.BorderBrushProperty, "RvCardBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Decorator.PaddingProperty, new Thickness(24)),
            }
        });
        // Modifier styles for card follow the base card style, so they replace its background and
        // padding. Order among them matters too: card raised compact ends up with 20,16 padding,
        // because compact is added after raised.
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("raised"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvHeroBrush"),
                new Setter(Decorator.PaddingProperty, new Thickness(40, 32, 40, 32)),
            }
        });
        // Only the border brush changes, so a featured card keeps the card background and padding
        // unless another modifier also applies.
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("featured"))
        {
            Setters = { Dynamic(Border.BorderBrushProperty, "RvCardFeaturedBorderBrush") }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("inset"))
        {
            Setters = { Dynamic(Border.BackgroundProperty, "RvBackgroundBrush") }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("compact"))
        {
            Setters = { new Setter(Decorator.PaddingProperty, new Thickness(20, 16, 20, 16)) }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("roomy"))
        {
            Setters = { new Setter(Decorator.PaddingProperty, new Thickness(32)) }
        });
        // Attaching a brush transition to BorderBrush makes the hover change below fade over 200
        // ms instead of switching at once; cards without the interactive class have no transition
        // and no hover change.
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("interactive"))
        {
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    BrushFade(Border.BorderBrushProperty),
                }),
            }
        });
        // This rule and the next both match a featured interactive card under the pointer; the
        // featured rule is added later, so it wins and shows the primary text brush as the border.
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("interactive").Class(":pointerover"))
        {
            Setters = { Dynamic(Border.BorderBrushProperty, "RvCardFeaturedBorderBrush") }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("card").Class("featured").Class("interactive").Class(":pointerover"))
        {
            Setters = { Dynamic(Border.BorderBrushProperty, "RvTextPrimaryBrush") }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("panel"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvPanelBrush"),
                Dynamic(Border.BorderBrushProperty, "RvPanelBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Decorator.PaddingProperty, new Thickness(20)),
            }
        });
        // Left and centre alignment make chips and tags size to their content rather than
        // stretching across their container.
        theme.Add(new Style(x => Selectors.Or(
            x.OfType<Border>().Class("chip"),
            x.OfType<Border>().Class("tag")))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvChipBrush"),
                Dynamic(Border.BorderBrushProperty, "RvControlBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Decorator.PaddingProperty, new Thickness(10, 4, 10, 4)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left),
            }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("pill"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvPillBrush"),
                Dynamic(Border.BorderBrushProperty, "RvPillBorderBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 7, 12, 7)),
            }
        });
        theme.Add(new Style(x => x.OfType<Border>().Class("alert-error"))
        {
            Setters =
            {
                Dynamic(Border.BackgroundProperty, "RvDangerSurfaceBrush"),
                Dynamic(Border.BorderBrushProperty, "RvDangerBrush"),
                new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                new Setter(Decorator.PaddingProperty, new Thickness(12, 8, 12, 8)),
            }
        });
        // Descendant() matches a TextBlock at any depth inside the alert, and since this style is
        // added after the typography classes, it overrides their foreground and size for text
        // inside an error alert, for example a body TextBlock is shown at 11 points in the danger
        // text brush.
        theme.Add(new Style(x => x.OfType<Border>().Class("alert-error").Descendant().OfType<TextBlock>())
        {
            Setters =
            {
                Dynamic(TextBlock.ForegroundProperty, "RvDangerTextBrush"),
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
            }
        });

        // Buttons
        theme.Add(new Style(x => x.OfType<Button>())
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                Dynamic(TemplatedControl.FontFamilyProperty, "RvMonoFont"),
                new Setter(TemplatedControl.FontSizeProperty, 11.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.ExtraBold),
                new Setter(TemplatedControl.LetterSpacingProperty, 1.1),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(20, 10, 20, 10)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        // The transitions are placed on the template's content presenter because the hover and
        // press styles below change the brushes there rather than on the Button itself, so that is
        // where the 200 ms fade has to run.
        theme.Add(new Style(x => Presenter(x.OfType<Button>()))
        {
            // Background and border brush fade; the foreground has no transition, so text colour
            // switches immediately.
            Setters =
            {
                new Setter(Animatable.TransitionsProperty, new Transitions
                {
                    BrushFade(ContentPresenter.BackgroundProperty),
                    BrushFade(ContentPresenter.BorderBrushProperty),
                }),
            }
        });
        // Primary and play share an inverted resting look: the primary text brush becomes the fill
        // and the on-accent brush becomes the text.
        theme.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("primary"),
            x.OfType<Button>().Class("play")))
        {
            Setters =
            {
                Dynamic(TemplatedControl.BackgroundProperty, "RvTextPrimaryBrush"),
                Dynamic(TemplatedControl.ForegroundProperty, "RvTextOnAccentBrush"),
                Dynamic(TemplatedControl.BorderBrushProperty, "RvTextPrimaryBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // Fluent's button template changes hover and press fills on PART_ContentPresenter, so the
        // overrides here target that same part; hovering inverts the button back to the background
        // brush with primary text and border.
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("primary").Class(":pointerover")),
            Presenter(x.OfType<Button>().Class("play").Class(":pointerover"))))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvBackgroundBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextPrimaryBrush"),
                Dynamic(ContentPresenter.BorderBrushProperty, "RvTextPrimaryBrush"),
            }
        });
        // Added after the hover rule, so while the pointer is both over and pressing, this
        // background and foreground win; the border brush is not set here and therefore stays as
        // the hover rule left it.
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("primary").Class(":pressed")),
            Presenter(x.OfType<Button>().Class("play").Class(":pressed"))))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvCardBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        // Applies to every Button regardless of class, including link and bare ones, and scales
        // the whole button to 97 percent while pressed.
        theme.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("scale(0.97)")) }
        });
        // Subtle starts from the same colours as secondary; the next style then changes its
        // border, padding and font size.
        theme.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("secondary"),
            x.OfType<Button>().Class("subtle")))
        {
            Setters =
            {
                Dynamic(TemplatedControl.BackgroundProperty, "RvSecondaryBrush"),
                Dynamic(TemplatedControl.ForegroundProperty, "RvTextPrimaryBrush"),
                Dynamic(TemplatedControl.BorderBrushProperty, "RvCardBorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // Added after the shared secondary and subtle style, so its control border brush replaces
        // the card border brush, and its 10-point size and smaller padding replace the base
        // button's 11 points and 20,10 padding.
        theme.Add(new Style(x => x.OfType<Button>().Class("subtle"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.BorderBrushProperty, "RvControlBorderBrush"),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 7, 14, 7)),
                new Setter(TemplatedControl.FontSizeProperty, 10.0),
            }
        });
        // Hover and press for secondary and subtle are targeted on the presenter for the same
        // reason as primary, so the two classes stay in step.
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("secondary").Class(":pointerover")),
            Presenter(x.OfType<Button>().Class("subtle").Class(":pointerover"))))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvSecondaryHoverBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextPrimaryBrush"),
                Dynamic(ContentPresenter.BorderBrushProperty, "RvTextPrimaryBrush"),
            }
        });
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("secondary").Class(":pressed")),
            Presenter(x.OfType<Button>().Class("subtle").Class(":pressed"))))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvControlPressedBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        // Amber rests as highlighted text on a card fill and, on hover, switches to a solid accent
        // fill with on-accent text.
        theme.Add(new Style(x => x.OfType<Button>().Class("amber"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.BackgroundProperty, "RvCardBrush"),
                Dynamic(TemplatedControl.ForegroundProperty, "RvHighlightBrush"),
                Dynamic(TemplatedControl.BorderBrushProperty, "RvAccentBorderBrush"),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Black),
            }
        });
        // The accent brush goes on both background and border so the border disappears into the
        // fill while hovered.
        theme.Add(new Style(x => Presenter(x.OfType<Button>().Class("amber").Class(":pointerover")))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvAccentBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextOnAccentBrush"),
                Dynamic(ContentPresenter.BorderBrushProperty, "RvAccentBrush"),
            }
        });
        // Pressed follows hover in order, so the pressed accent brush wins while the button is
        // held down; the border keeps the hover accent.
        theme.Add(new Style(x => Presenter(x.OfType<Button>().Class("amber").Class(":pressed")))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvAccentPressedBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextOnAccentBrush"),
            }
        });
        // Nav and ghost buttons get a one-unit bottom border whose brush is transparent, which
        // reserves the space for the active underline set further down without shifting the layout
        // when it appears. The bottom padding of 7 plus that border gives 8, matching the top
        // padding.
        theme.Add(new Style(x => Selectors.Or(
            x.OfType<Button>().Class("nav"),
            x.OfType<Button>().Class("ghost")))
        {
            // Transparent() returns a new brush on every call, so each setter receives its own
            // instance.
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                Dynamic(TemplatedControl.ForegroundProperty, "RvTextMutedBrush"),
                new Setter(TemplatedControl.BorderBrushProperty, Transparent()),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0, 0, 0, 1)),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Black),
                new Setter(TemplatedControl.LetterSpacingProperty, 1.2),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 7)),
            }
        });
        // Hover keeps the presenter transparent and only brightens the text to the primary brush.
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("nav").Class(":pointerover")),
            Presenter(x.OfType<Button>().Class("ghost").Class(":pointerover"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Transparent()),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("nav").Class(":pressed")),
            Presenter(x.OfType<Button>().Class("ghost").Class(":pressed"))))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Transparent()) }
        });
        // The active state colours both text and the reserved bottom border with the primary
        // brush, which turns the transparent border into a visible underline.
        theme.Add(new Style(x => x.OfType<Button>().Class("nav").Class("active"))
        {
            Setters =
            {
                Dynamic(TemplatedControl.ForegroundProperty, "RvTextPrimaryBrush"),
                Dynamic(TemplatedControl.BorderBrushProperty, "RvTextPrimaryBrush"),
            }
        });
        // An active nav button under the pointer also gets the primary brush on the presenter's
        // border, so the underline stays visible while hovered.
        theme.Add(new Style(x => Presenter(x.OfType<Button>().Class("nav").Class("active").Class(":pointerover")))
        {
            Setters = { Dynamic(ContentPresenter.BorderBrushProperty, "RvTextPrimaryBrush") }
        });
        // Zero padding and border let a link button sit in line with surrounding text like plain
        // text.
        theme.Add(new Style(x => x.OfType<Button>().Class("link"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                Dynamic(TemplatedControl.ForegroundProperty, "RvTextMutedBrush"),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Black),
                new Setter(TemplatedControl.LetterSpacingProperty, 0.6),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("link").Class(":pointerover")),
            Presenter(x.OfType<Button>().Class("link").Class(":pressed"))))
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, Transparent()),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextPrimaryBrush"),
            }
        });
        // Bare buttons strip padding, border and fill so the content provides the entire visual,
        // while clicks and the pressed scale still apply.
        theme.Add(new Style(x => x.OfType<Button>().Class("bare"))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Transparent()),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
            }
        });
        // Both hover and press keep the presenter transparent, so only the content's own styling
        // shows any state.
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("bare").Class(":pointerover")),
            Presenter(x.OfType<Button>().Class("bare").Class(":pressed"))))
        {
            Setters = { new Setter(ContentPresenter.BackgroundProperty, Transparent()) }
        });
        // This targets a pill Border inside the bare button's content rather than the template
        // presenter: hovering the button switches the pill's border to the featured brush.
        theme.Add(new Style(x => x.OfType<Button>().Class("bare").Class(":pointerover").Descendant().OfType<Border>().Class("pill"))
        {
            Setters = { Dynamic(Border.BorderBrushProperty, "RvCardFeaturedBorderBrush") }
        });
        // Added after the shared primary and play style and the base Button style, so its 14-point
        // size, 2.4 spacing, larger padding and minimum width of 210 replace theirs while the
        // colours stay inherited from primary.
        theme.Add(new Style(x => x.OfType<Button>().Class("play"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.Black),
                new Setter(TemplatedControl.LetterSpacingProperty, 2.4),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(40, 14, 40, 14)),
                new Setter(Layoutable.MinWidthProperty, 210.0),
            }
        });
        // A disabled play button takes the amber resting colours rather than the greyed look
        // below, since play is not one of the classes listed in that rule.
        theme.Add(new Style(x => Presenter(x.OfType<Button>().Class("play").Class(":disabled")))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvCardBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvHighlightBrush"),
                Dynamic(ContentPresenter.BorderBrushProperty, "RvAccentBorderBrush"),
                new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(1)),
            }
        });
        // Disabled primary, secondary, subtle and amber buttons all share one muted look; nav,
        // ghost, link and bare have no disabled rule here.
        theme.Add(new Style(x => Selectors.Or(
            Presenter(x.OfType<Button>().Class("primary").Class(":disabled")),
            Presenter(x.OfType<Button>().Class("secondary").Class(":disabled")),
            Presenter(x.OfType<Button>().Class("subtle").Class(":disabled")),
            Presenter(x.OfType<Button>().Class("amber").Class(":disabled"))))
        {
            Setters =
            {
                Dynamic(ContentPresenter.BackgroundProperty, "RvBackgroundBrush"),
                Dynamic(ContentPresenter.ForegroundProperty, "RvTextSubtleBrush"),
                Dynamic(ContentPresenter.BorderBrushProperty, "RvCardBorderBrush"),
            }
        });

        // Inputs and progress
        theme.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                Dynamic(TemplatedControl.FontFamilyProperty, "RvMonoFont"),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
            }
        });
        // Check boxes use the same monospace font, square corners and hand cursor as buttons, with
        // secondary text colouring.
        theme.Add(new Style(x => x.OfType<CheckBox>())
        {
            Setters =
            {
                Dynamic(TemplatedControl.ForegroundProperty, "RvTextSecondaryBrush"),
                Dynamic(TemplatedControl.FontFamilyProperty, "RvMonoFont"),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
            }
        });
        // The range is fixed at 0 to 100, so a Value of 50 fills half the track; a value beyond
        // the range is clamped by RangeBase.
        theme.Add(new Style(x => x.OfType<ProgressBar>())
        {
            Setters =
            {
                Dynamic(TemplatedControl.ForegroundProperty, "RvAccentBrush"),
                Dynamic(TemplatedControl.BackgroundProperty, "RvTrackBrush"),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(0)),
                new Setter(RangeBase.MinimumProperty, 0.0),
                new Setter(RangeBase.MaximumProperty, 100.0),
            }
        });
        // Setting both Height and MinHeight pins the bar at exactly 4; thick does the same at 8.
        theme.Add(new Style(x => x.OfType<ProgressBar>().Class("thin"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 4.0),
                new Setter(Layoutable.MinHeightProperty, 4.0),
            }
        });
        theme.Add(new Style(x => x.OfType<ProgressBar>().Class("thick"))
        {
            Setters =
            {
                new Setter(Layoutable.HeightProperty, 8.0),
                new Setter(Layoutable.MinHeightProperty, 8.0),
            }
        });
    }

    /// <summary>
    /// Extends a button selector with a template step, matching the ContentPresenter named
    /// PART_ContentPresenter inside that button's template; any class or pseudo-class filters on
    /// the button part, such as :pointerover, are still tested on the Button itself.
    /// </summary>
    private static Selector Presenter(Selector button) =>
        button.Template().OfType<ContentPresenter>().Name("PART_ContentPresenter");

    /// <summary>
    /// Each call creates a new 200 ms BrushTransition for the given property, so every Transitions
    /// collection receives its own instance.
    /// </summary>
    private static BrushTransition BrushFade(AvaloniaProperty property) =>
        new BrushTransition { Property = property, Duration = TimeSpan.FromMilliseconds(200) };

    /// <summary>
    /// A new immutable brush is built on each call. It is used to clear the fills that Fluent
    /// would otherwise paint on hover and press.
    /// </summary>
    private static ImmutableSolidColorBrush Transparent() =>
        new ImmutableSolidColorBrush(Colors.Transparent);
}
