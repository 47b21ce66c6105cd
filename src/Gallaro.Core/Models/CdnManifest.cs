/*
 * Binds the update manifest JSON to objects: release metadata plus a per-file table carrying each
 * file's size, sha256 hash and gzip flag.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Gallaro.Core.Models;

// Formato do manifesto de atualização publicado no CDN.
public class CdnManifest
{
    [JsonPropertyName("version")]
    public long Version { get; set; }

    [JsonPropertyName("generated")]
    public string? Generated { get; set; }

    [JsonPropertyName("appVersion")]
    public string? AppVersion { get; set; }

    /// <summary>
    /// Starts empty, so a manifest without a files key still yields an empty table.
    /// </summary>
    [JsonPropertyName("files")]
    public Dictionary<string, CdnManifestFile> Files { get; set; } = new();
}

public class CdnManifestFile
{
    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("gz")]
    public bool Gz { get; set; }
}
