using System;
using System.Collections.Generic;

namespace Gallaro.Core.Models;

public class ReleaseInfo
{
    /// <summary>
    /// Version is kept exactly as received, with no parsing. Empty is the default when nothing was
    /// set.
    /// </summary>
    public string Version { get; set; } = string.Empty;

    public List<ReleaseAsset> Assets { get; set; } = new();

    // Metadados opcionais (não afetam a lógica de match de ativos)
    public string? Name { get; set; }
    public string? PublishedAt { get; set; }
}

public class ReleaseAsset
{
    public string Name { get; set; } = string.Empty;

    public string DownloadUrl { get; set; } = string.Empty;

    public long Size { get; set; }

    // sha256 do arquivo, quando o manifesto traz esse campo.
    // Permite detectar atualizações por re-publicação no mesmo número de versão.
    public string? Sha256 { get; set; }
}
