namespace Gallaro.UI.Controls;

/// <summary>
/// The app-wide motion setting. With reduced motion, Reveal shows its controls at once and
/// ScrollFx jumps to the top instead of scrolling smoothly.
/// </summary>
public static class Motion
{
    /// <summary>
    /// False unless the application sets it.
    /// </summary>
    public static bool Reduced { get; set; }
}
