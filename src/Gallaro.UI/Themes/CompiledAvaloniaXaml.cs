// The resource dictionary that GallaroTheme.Populate merges, under the name that Populate calls:
// CompiledAvaloniaXaml.c.o(IServiceProvider). It holds the Rv* keys of the theme: the mono font and the brushes
// of the dark palette (zinc greys, amber FBBF24 accent, rose FB7185 error).
using System;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CompiledAvaloniaXaml;

internal static class c
{
    public static object o(IServiceProvider serviceProvider)
    {
        var resources = new ResourceDictionary
        {
            ["RvMonoFont"] = new FontFamily("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono"),
        };
        void Brush(string key, uint argb) => resources[key] = new ImmutableSolidColorBrush(argb);

        Brush("RvBackgroundBrush", 0xFF000000);
        Brush("RvSurfaceBrush", 0xFF09090B);
        Brush("RvSurfaceBorderBrush", 0xFF27272A);
        Brush("RvCardBrush", 0xFF09090B);
        Brush("RvCardBorderBrush", 0xFF27272A);
        Brush("RvCardFeaturedBorderBrush", 0xFF52525B);
        Brush("RvHeroBrush", 0xFF18181B);
        Brush("RvPanelBrush", 0xFF18181B);
        Brush("RvPanelBorderBrush", 0xFF3F3F46);
        Brush("RvChipBrush", 0xFF18181B);
        Brush("RvPillBrush", 0xFF18181B);
        Brush("RvPillBorderBrush", 0xFF3F3F46);
        Brush("RvControlBorderBrush", 0xFF3F3F46);
        Brush("RvControlPressedBrush", 0xFF3F3F46);
        Brush("RvSecondaryBrush", 0xFF18181B);
        Brush("RvSecondaryHoverBrush", 0xFF27272A);
        Brush("RvTrackBrush", 0xFF27272A);

        Brush("RvTextPrimaryBrush", 0xFFFAFAFA);
        Brush("RvTextSecondaryBrush", 0xFFD4D4D8);
        Brush("RvTextBodyBrush", 0xFFA1A1AA);
        Brush("RvTextMutedBrush", 0xFF71717A);
        Brush("RvTextSubtleBrush", 0xFF52525B);
        Brush("RvTextOnAccentBrush", 0xFF09090B);

        Brush("RvAccentBrush", 0xFFFBBF24);
        Brush("RvAccentBorderBrush", 0xFFB45309);
        Brush("RvAccentPressedBrush", 0xFFF59E0B);
        Brush("RvHighlightBrush", 0xFFFBBF24);
        Brush("RvInfoBrush", 0xFF38BDF8);
        Brush("RvSuccessBrush", 0xFF34D399);
        Brush("RvWarningBrush", 0xFFFBBF24);
        Brush("RvDangerBrush", 0xFFFB7185);
        Brush("RvDangerTextBrush", 0xFFFDA4AF);
        Brush("RvDangerSurfaceBrush", 0xFF4C0519);
        return resources;
    }
}
