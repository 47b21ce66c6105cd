namespace Gallaro.Core.Models;

public class UpdateCheckResult
{
    public bool IsUpdateAvailable { get; set; }
    public ReleaseInfo? Release { get; set; }
    public ReleaseAsset? MatchedAsset { get; set; }
    /// <summary>
    /// Both versions start as "0.0.0", so they are never null even when a check fails early.
    /// </summary>
    public string CurrentVersion { get; set; } = "0.0.0";
    public string LatestVersion { get; set; } = "0.0.0";

    /// <summary>
    /// An empty message counts as no error, the same as null.
    /// </summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Indica se a verificação de atualização falhou (rede indisponível, manifesto inválido etc).
    /// Quando isso ocorre, o updater tenta manter a instalação atual funcional.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);
}
