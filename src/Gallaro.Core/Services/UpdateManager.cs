using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Gallaro.Core.Models;

namespace Gallaro.Core.Services;

/// <summary>
/// Gerenciador de atualizações do Gallaro Launcher.
/// Baixa o pacote publicado no CDN e, quando o manifesto traz o sha256 do
/// arquivo, confere esse hash antes de qualquer extração.
/// </summary>
public class UpdateManager
{
    private readonly UpdateConfig _config;
    private readonly CdnReleaseService _releaseService;
    private readonly HttpClient _downloadClient;

    /// <summary>
    /// A configuração central de caminhos e embarcamento do updater.
    /// </summary>
    public UpdateConfig Config => _config;

    /// <summary>
    /// Diretório do diretório principal onde o launcher é instalado/localizado.
    /// </summary>
    public string LauncherDirectory
    {
        get
        {
            // Usa o diretório base da aplicação caso o caminho não seja absoluto
            if (!Path.IsPathRooted(_config.LauncherFolderName))
            {
                return Path.Combine(AppContext.BaseDirectory, _config.LauncherFolderName);
            }
            return _config.LauncherFolderName;
        }
    }

    /// <summary>
    /// Indica se o UpdateManager está rodando dentro de um ambiente de desenvolvimento (via dotnet run).
    /// </summary>
    public bool IsDevelopmentEnvironment => AppEnvironment.IsDevelopment;

    /// <summary>
    /// Caminho completo do arquivo executável do launcher dentro do diretório local configurado.
    /// </summary>
    public string LauncherExecutablePath
    {
        get
        {
            var execName = PlatformService.GetExecutableFileName(_config.ExecutableBaseName);
            var path = Path.Combine(LauncherDirectory, execName);

            // Caso não exista, retorna o caminho configurado, pois o updater fará o download e o criará.
            return path;
        }
    }

    /// <summary>
    /// Obtém o diretório real de instalação do launcher baseado no executável resolvido.
    /// </summary>
    public string EffectiveLauncherDirectory =>
        Path.GetDirectoryName(LauncherExecutablePath) ?? LauncherDirectory;

    public UpdateManager(UpdateConfig? config = null, CdnReleaseService? releaseService = null)
    {
        _config = config ?? UpdateConfig.LoadOrCreate();
        _releaseService = releaseService ?? new CdnReleaseService();
        _downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
    }

    /// <summary>
    /// Verifica se o launcher está instalado localmente.
    /// </summary>
    public bool IsLauncherInstalled => File.Exists(LauncherExecutablePath);

    /// <summary>
    /// Consulta o servidor pela última release e verifica se existe uma atualização disponível.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdateAsync(CancellationToken ct = default)
    {
        var currentVersion = VersionService.GetCurrentInstalledVersion(EffectiveLauncherDirectory, _config.ExecutableBaseName);
        var result = new UpdateCheckResult
        {
            CurrentVersion = currentVersion
        };

        // Falha de rede NÃO é silenciada: a UI decide entre "continuar"
        // (se há instalação válida) ou "tentar novamente".
        try
        {
            var latestRelease = await _releaseService.GetLatestReleaseAsync(ct);

            if (latestRelease == null)
            {
                // Sem manifesto válido de release. Se já temos uma instalação
                // funcional, não atualizamos silenciosamente, mas deixamos a UI
                // decidir se continua ou se oferece retry.
                result.LatestVersion = currentVersion;
                if (!IsLauncherInstalled)
                {
                    result.ErrorMessage = "Não foi possível verificar atualizações no CDN e o launcher não está instalado localmente.";
                }
                return result;
            }

            result.Release = latestRelease;
            result.LatestVersion = VersionService.CleanVersionString(latestRelease.Version);

            var matchedAsset = PlatformService.FindMatchingAsset(latestRelease.Assets, _config.ExecutableBaseName);
            result.MatchedAsset = matchedAsset;

            // Decide if an update is needed.
            // Quando o manifesto traz sha256 por asset, usamos a comparação do hash de conteúdo
            // (resistente a re-publicações que mantêm o mesmo "version"). Caso contrário,
            // caímos de volta para a comparação por número de versão (compatibilidade com manifestos
            // antigos sem sha256).
            var updateNeeded = false;
            if (matchedAsset is not null && !string.IsNullOrEmpty(matchedAsset.Sha256))
            {
                var installedSha = LoadInstalledAssetSha(matchedAsset.Name);
                updateNeeded = !string.Equals(matchedAsset.Sha256, installedSha, StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                updateNeeded = VersionService.IsNewerVersion(latestRelease.Version, currentVersion);
            }

            result.IsUpdateAvailable = (updateNeeded || !IsLauncherInstalled) && matchedAsset is not null;
            return result;
        }
        catch (Exception ex)
        {
            // Falha de rede/parse não corrompe a instalação local.
            // A UI interpreta `ErrorMessage != null` + `IsLauncherInstalled == true`
            // como "continuar com a última instalação válida".
            result.ErrorMessage = ex.Message;
            return result;
        }
    }
    /// <summary>
    /// Baixa o ativo selecionado, realiza download contínuo com progresso granular e extrai de forma atômica.
    /// </summary>
    public async Task DownloadAndInstallAsync(ReleaseAsset asset, string targetVersion, IProgress<UpdateProgressReport>? progress = null, CancellationToken ct = default)
    {
        var tempFile = AppPaths.NewStagingFile("gallaro-update", ".tmp");
        try
        {
            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Downloading,
                Message = $"Baixando versão {targetVersion}...",
                Percentage = 0
            });

            // 1. Fazer o download da atualização para o arquivo de destino
            using (var response = await _downloadClient.GetAsync(asset.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();

                long totalBytes = response.Content.Headers.ContentLength ?? asset.Size;
                using var contentStream = await response.Content.ReadAsStreamAsync(ct);
                using var fileStream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                byte[] buffer = new byte[81920];
                long totalRead = 0;

                var stopwatch = Stopwatch.StartNew();
                long lastSpeedCalc = stopwatch.ElapsedMilliseconds;
                long bytesSinceLastCalc = 0;
                double currentSpeed = 0;

                int read;
                while ((read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    totalRead += read;
                    bytesSinceLastCalc += read;

                    var now = stopwatch.ElapsedMilliseconds;
                    if (now - lastSpeedCalc >= 400)
                    {
                        double elapsedSec = (now - lastSpeedCalc) / 1000.0;
                        currentSpeed = bytesSinceLastCalc / elapsedSec;
                        lastSpeedCalc = now;
                        bytesSinceLastCalc = 0;

                        var percentage = totalBytes > 0 ? (totalRead * 100.0) / totalBytes : 0;
                        progress?.Report(new UpdateProgressReport
                        {
                            Stage = UpdateStage.Downloading,
                            Message = $"Baixando atualização: {percentage:F0}%",
                            Percentage = percentage,
                            BytesReceived = totalRead,
                            TotalBytesToReceive = totalBytes,
                            SpeedBytesPerSecond = currentSpeed
                        });
                    }
                }
            }

            // 1.5 Verificação de integridade contra o sha256 do manifesto, antes de extrair.
            if (!string.IsNullOrEmpty(asset.Sha256))
            {
                progress?.Report(new UpdateProgressReport
                {
                    Stage = UpdateStage.Extracting,
                    Message = "Verificando integridade do download...",
                    Percentage = 100
                });

                var actualSha = await ComputeSha256Async(tempFile, ct);
                if (!string.Equals(actualSha, asset.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        "O arquivo baixado falhou na verificação de integridade (sha256 divergente do manifesto). Tente novamente.");
                }
            }

            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Extracting,
                Message = "Extraindo arquivos da atualização...",
                Percentage = 100
            });

            // 2. Extrair diretamente no diretório local (suporta .zip e .tar.gz)
            Directory.CreateDirectory(LauncherDirectory);
            if (asset.Name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
            {
                await ExtractTarGzAsync(tempFile, LauncherDirectory, ct);
            }
            else
            {
                ZipFile.ExtractToDirectory(tempFile, LauncherDirectory, true);
            }

            // 3. Garantir permissões de execução no sistema POSIX para o executável do launcher
            PlatformService.EnsureExecutablePermissions(LauncherExecutablePath);

            // 4. Salvar a versão instalada
            VersionService.SaveInstalledVersion(LauncherDirectory, targetVersion);

            // 5. Persistir o sha256 do asset instalado, para decisões de reinstalação
            //    no mesmo número de versão (cenário "republicação sem bump").
            if (!string.IsNullOrEmpty(asset.Sha256))
            {
                SaveInstalledAssetSha(asset.Name, asset.Sha256, targetVersion);
            }

            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Completed,
                Message = "Atualização concluída com sucesso!",
                Percentage = 100
            });
        }
        finally
        {
            // Limpar o arquivo temporário
            try
            {
                if (File.Exists(tempFile))
                {
                    File.Delete(tempFile);
                }
            }
            catch { }
        }
    }

    // ----------------------------------------------------------------
    // Persistência de sha256 do asset instalado
    // ----------------------------------------------------------------

    private string InstalledCdnInfoPath => Path.Combine(LauncherDirectory, "cdn.manifest.json");

    private string? LoadInstalledAssetSha(string assetName)
    {
        try
        {
            if (!File.Exists(InstalledCdnInfoPath))
            {
                return null;
            }

            var json = File.ReadAllText(InstalledCdnInfoPath);
            var info = JsonSerializer.Deserialize<InstalledCdnInfo>(json);
            if (info is null)
            {
                return null;
            }

            // Aceita apenas se for o mesmo arquivo cujo sha está salvo.
            return string.Equals(info.AssetName, assetName, StringComparison.OrdinalIgnoreCase)
                ? info.Sha256
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void SaveInstalledAssetSha(string assetName, string sha256, string version)
    {
        try
        {
            Directory.CreateDirectory(LauncherDirectory);
            var info = new InstalledCdnInfo(assetName, sha256.ToLowerInvariant(), version, DateTime.UtcNow);
            var json = JsonSerializer.Serialize(info, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(InstalledCdnInfoPath, json);
        }
        catch
        {
            // Persistir o hash é uma otimização; ignorar falha evita que a instalação
            // em si seja tratada como erro.
        }
    }

    private sealed record InstalledCdnInfo(
        string AssetName,
        string Sha256,
        string Version,
        DateTime UpdatedAt);

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        using var fs = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static async Task ExtractTarGzAsync(string archivePath, string destinationDirectory, CancellationToken ct)
    {
        using var fileStream = File.OpenRead(archivePath);
        using var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress);
        await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(gzipStream, destinationDirectory, overwriteFiles: true, cancellationToken: ct);
    }
}
