using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Gallaro.Core.Services;

/// <summary>
/// Informações de versão salvas localmente.
/// </summary>
public record LocalVersionInfo(string Version, DateTime UpdatedAt);

/// <summary>
/// Gerenciador de metadados de versão local e coletor da versão instalada.
/// </summary>
public static class VersionService
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Limpa e formata uma string de versão removendo prefixos inválidos e retornando apenas a sequência numérica de três níveis (ex: 1.0.0).
    /// </summary>
    public static string CleanVersionString(string? rawVersion)
    {
        if (string.IsNullOrWhiteSpace(rawVersion))
            return "0.0.0";

        string clean = rawVersion.Trim();
        if (clean.StartsWith('v') || clean.StartsWith('V'))
        {
            clean = clean.Substring(1);
        }

        // Usa Regex para extrair a parte semântica (ex: "1.0.0" de "1.0.0-preview.1", ou "2.0" para "2.0beta")
        var regex = new Regex(@"^\d+(\.\d+){1,3}");
        var match = regex.Match(clean);

        return match.Success ? match.Value : clean;
    }

    /// <summary>
    /// Converte uma tag de release do GitHub (ex: "client-1.2.3" ou "v1.2.3") em uma <see cref="Version"/> semântica.
    /// </summary>
    /// <param name="tag">A tag em formato string.</param>
    /// <param name="prefix">Prefixo customizado para ser removido antes da leitura.</param>
    /// <returns>A instância de Version ou null caso a string seja inválida.</returns>
    public static Version? ParseVersionFromTag(string? tag, string prefix = "client-")
    {
        if (string.IsNullOrWhiteSpace(tag)) return null;

        var clean = tag.Trim();
        if (clean.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            clean = clean.Substring(prefix.Length);
        }

        if (Version.TryParse(CleanVersionString(clean), out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Verifica se uma string de versão representa uma versão mais recente que a atual.
    /// </summary>
    public static bool IsNewerVersion(string? latestVersionStr, string? currentVersionStr)
    {
        var latest = CleanVersionString(latestVersionStr);
        var current = CleanVersionString(currentVersionStr);

        if (Version.TryParse(latest, out var latestVer) && Version.TryParse(current, out var currentVer))
        {
            return latestVer > currentVer;
        }

        // Caso não seja possível converter, comparamos como string para evitar downgrades.
        return string.Compare(latest, current, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase | CompareOptions.NumericOrdering) > 0;
    }

    /// <summary>
    /// Tenta descobrir a versão instalada de forma resiliente através do arquivo version.json ou do executável.
    /// </summary>
    public static string GetCurrentInstalledVersion(string? launcherDirectory, string executableBaseName)
    {
        // Without a directory nothing can be read, the same as a directory holding no version.
        if (launcherDirectory is null)
            return "0.0.0";

        var jsonPath = Path.Combine(launcherDirectory, "version.json");

        // 1. Verificar por cache leve no version.json
        if (File.Exists(jsonPath))
        {
            try
            {
                var json = File.ReadAllText(jsonPath);
                var info = JsonSerializer.Deserialize<LocalVersionInfo>(json);
                if (!string.IsNullOrWhiteSpace(info?.Version))
                {
                    return info.Version;
                }
            }
            catch
            {
                // Ignorar falhas de serialização de cache
            }
        }

        // 2. Leitura de ProductVersion dos metadados PE do executável local (.exe ou Unix)
        var executablePath = Path.Combine(launcherDirectory, PlatformService.GetExecutableFileName(executableBaseName));
        if (File.Exists(executablePath))
        {
            try
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(executablePath);
                var rawProductVersion = fileVersionInfo.ProductVersion;
                if (!string.IsNullOrWhiteSpace(rawProductVersion))
                {
                    return CleanVersionString(rawProductVersion);
                }
            }
            catch
            {
                // Ignora erros de leitura de versão
            }
        }

        return "0.0.0";
    }

    /// <summary>
    /// Salva a versão instalada localmente num arquivo leve version.json.
    /// </summary>
    public static void SaveInstalledVersion(string launcherDirectory, string version)
    {
        try
        {
            Directory.CreateDirectory(launcherDirectory);
            var path = Path.Combine(launcherDirectory, "version.json");
            var info = new LocalVersionInfo(CleanVersionString(version), DateTime.UtcNow);
            var json = JsonSerializer.Serialize(info, JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
            // Falhar silenciosamente é seguro aqui, já que o executável ProductVersion serve de fallback.
        }
    }
}
