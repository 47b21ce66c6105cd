using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gallaro.Core.Models;

/// <summary>
/// Configuração central do updater do Gallaro Launcher.
/// Carregada de 'update.config.json' no diretório base.
/// </summary>
public class UpdateConfig
{
    /// <summary>
    /// Case-insensitive names let hand-edited files load whatever their key casing. Indented output
    /// keeps the written default readable.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Pasta onde o launcher e suas dependências serão instaladas (relativo ao diretório base da aplicação).
    /// </summary>
    public string LauncherFolderName { get; set; } = "launcher";

    /// <summary>
    /// O nome base do executável do launcher sem o sufixo de plataforma (ex: "Gallaro.Launcher").
    /// </summary>
    public string ExecutableBaseName { get; set; } = "Gallaro.Launcher";

    /// <summary>
    /// Carrega as configurações do arquivo 'update.config.json'.
    /// Se o arquivo não existir, cria um com os valores default e retorna.
    /// </summary>
    public static UpdateConfig LoadOrCreate(string? configPath = null)
    {
        // With no path given, the file sits beside the application binaries, not in the current
        // working directory.
        configPath ??= Path.Combine(AppContext.BaseDirectory, "update.config.json");

        try
        {
            if (File.Exists(configPath))
            {
                var json = File.ReadAllText(configPath);
                // Properties missing from the file keep their initializer defaults.
                var config = JsonSerializer.Deserialize<UpdateConfig>(json, JsonOptions);
                // A file containing just the JSON literal null yields null here and falls through
                // to the defaults.
                if (config != null)
                {
                    return config;
                }
            }
        }
        catch
        {
            // Em caso de erro na leitura ou formatação, cria uma configuração nova e padrão
        }

        var defaultConfig = new UpdateConfig();

        // This overwrites an unreadable or malformed file. Write failures are ignored, so a
        // read-only folder still gets a usable in-memory config.
        try
        {
            var json = JsonSerializer.Serialize(defaultConfig, JsonOptions);
            File.WriteAllText(configPath, json);
        }
        catch { }

        return defaultConfig;
    }

}
