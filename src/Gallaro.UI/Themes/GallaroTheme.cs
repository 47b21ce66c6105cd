using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;

namespace Gallaro.UI.Themes;

/// <summary>
/// Gallaro プリミティブ UI ツールキットのメインスタイル。Application.Styles に追加して使用する.
/// <code>
/// &lt;Application.Styles&gt;
///   &lt;FluentTheme /&gt;
///   &lt;StyleInclude Source="avares://Gallaro.UI/Themes/GallaroTheme.axaml"/&gt;
/// &lt;/Application.Styles&gt;
/// </code>
/// </summary>
public partial class GallaroTheme : Styles
{
    /// <summary>
    /// Loads the compiled XAML paired with this partial class, then adds every style of Populate;
    /// construction fails without the matching markup resource.
    /// </summary>
    public GallaroTheme()
    {
        // Populates this Styles collection in place, so instances are usable directly in
        // Application.Styles.
        AvaloniaXamlLoader.Load(this);
        Populate(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null!), this);
    }
}
