using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Gallaro.Core.Models;

namespace Gallaro.Core.Services;

/// <summary>
/// Serviço responsável por gerenciar, consultar, verificar e baixar atualizações dos arquivos do jogo (cliente),
/// garantindo que eles sejam atualizados no diretório e nas subpastas corretas, atualizando os metadados do patch.
/// </summary>
public class ClientUpdateService
{
    /// <summary>
    /// Holds the configuration resolved by UpdateConfig.LoadOrCreate when none is passed.
    /// </summary>
    private readonly UpdateConfig _config;
    private readonly CdnReleaseService _releaseService;
    private readonly HttpClient _downloadClient;
    private readonly string _clientDirectory;

    public const string TargetJarFileName = "GallaroOnline-Protected.jar";
    public const string TargetPatchInfoFileName = "patch_info.json";

    // Separate CDN root for the game client, independent of the launcher
    // binaries served from CdnReleaseService.DefaultBaseUrl.
    public const string GameBaseUrl = "https://cdn.releases-host.example/Releases/game";

    public string ClientDirectory => _clientDirectory;
    public string JarPath => Path.Combine(_clientDirectory, TargetJarFileName);
    public string PatchInfoPath => Path.Combine(_clientDirectory, TargetPatchInfoFileName);

    /// <summary>
    /// Returns the default client directory: a "client" folder beside the
    /// "launcher" folder when running from it, otherwise beside the executable.
    /// </summary>
    public static string GetDefaultClientDirectory()
    {
        var exeDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var currentDir = new DirectoryInfo(exeDir);

        // When running from a "launcher" folder, the client is placed
        // alongside that folder...
        if (string.Equals(currentDir.Name, "launcher", StringComparison.OrdinalIgnoreCase) && currentDir.Parent != null)
        {
            return Path.Combine(currentDir.Parent.FullName, "client");
        }

        // ...otherwise the client sits right next to the executable itself.
        return Path.Combine(exeDir, "client");
    }

    public ClientUpdateService(UpdateConfig? config = null, string? clientDirectory = null, CdnReleaseService? releaseService = null, HttpClient? downloadClient = null)
    {
        _config = config ?? UpdateConfig.LoadOrCreate();
        _clientDirectory = clientDirectory ?? GetDefaultClientDirectory();
        _releaseService = releaseService ?? new CdnReleaseService();
        // This client is used both for patch_info.json and for the JAR, so the 10-minute limit
        // also bounds the whole JAR transfer.
        _downloadClient = downloadClient ?? new HttpClient
        {
            // Game JARs can be large, thus we disable the default short timeout
            Timeout = TimeSpan.FromMinutes(10)
        };
    }

    /// <summary>
    /// Verifica se existe uma atualização do jogo no CDN, compara a versão e o patch_info.json locais,
    /// baixa o JAR do client caso necessário e salva em paralelo o patch_info.json na raiz.
    /// </summary>
    public async Task<ClientUpdateResult> CheckAndApplyUpdateAsync(
        IProgress<UpdateProgressReport>? progress = null,
        CancellationToken ct = default)
    {
        var result = new ClientUpdateResult
        {
            JarPath = JarPath,
            PatchInfoPath = PatchInfoPath
        };

        try
        {
            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Checking,
                Message = "Verificando atualizações do cliente do jogo..."
            });

            // Fetch the game client's own manifest from its separate CDN root.
            var release = await _releaseService.GetLatestReleaseAsync(GameBaseUrl, ct);
            if (release == null)
            {
                result.Success = false;
                result.ErrorMessage = "Não foi possível obter o manifesto do cliente no CDN.";
                return result;
            }

            result.Version = release.Version;

            // Encontrar as informações do manifesto do cliente
            var patchInfoAsset = release.Assets.Find(a => string.Equals(a.Name, TargetPatchInfoFileName, StringComparison.OrdinalIgnoreCase));
            // Falls back to the first asset ending in ".jar" when the exact name is missing, so
            // the file is still saved under TargetJarFileName.
            var jarAsset = release.Assets.Find(a => string.Equals(a.Name, TargetJarFileName, StringComparison.OrdinalIgnoreCase))
                        ?? release.Assets.Find(a => a.Name.EndsWith(".jar", StringComparison.OrdinalIgnoreCase));

            if (jarAsset == null)
            {
                result.Success = false;
                result.ErrorMessage = $"O arquivo '{TargetJarFileName}' não foi encontrado nos assets da release {release.Version}.";
                return result;
            }

            // Verificar se precisa atualizar
            bool jarExists = File.Exists(JarPath);
            // Cached so the download step below can write the same content out
            // without fetching it a second time once an update is confirmed.
            string? remotePatchContent = null;
            bool needsUpdate;

            // A missing JAR always triggers a download, whatever the manifest carries.
            if (!jarExists)
            {
                needsUpdate = true;
            }
            else if (!string.IsNullOrEmpty(jarAsset.Sha256))
            {
                // Best signal available: compare the SHA256 the CDN manifest
                // advertises for the hosted JAR against what is on disk.
                progress?.Report(new UpdateProgressReport
                {
                    Stage = UpdateStage.Checking,
                    Message = "Comparando o cliente local com o CDN..."
                });

                var localSha = await ComputeFileSha256Async(JarPath, ct);
                // Both hashes are compared case-insensitively; ComputeFileSha256Async returns
                // lowercase hex, while the manifest may use either case.
                needsUpdate = !string.Equals(localSha, jarAsset.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            else if (patchInfoAsset != null && File.Exists(PatchInfoPath))
            {
                // Fallback for manifests that do not carry a SHA256: rely on
                // the small patch_info.json published next to the JAR.
                progress?.Report(new UpdateProgressReport
                {
                    Stage = UpdateStage.Checking,
                    Message = "Comparando informações de versão do cliente..."
                });

                // Any failure here, such as a 404 for patch_info.json, ends up in the outer catch
                // as a failed result rather than a forced download.
                remotePatchContent = await _downloadClient.GetStringAsync(patchInfoAsset.DownloadUrl, ct);
                var localPatchContent = await File.ReadAllTextAsync(PatchInfoPath, ct);
                // Reports an update whenever either text is blank, because ArePatchInfosEqual
                // treats blank input as different.
                needsUpdate = !ArePatchInfosEqual(localPatchContent, remotePatchContent);
            }
            else
            {
                // Neither a local copy can be trusted nor the manifest can
                // confirm that it is stale — leave the client alone.
                needsUpdate = false;
            }

            if (!needsUpdate)
            {
                result.Success = true;
                result.AlreadyUpToDate = true;
                progress?.Report(new UpdateProgressReport
                {
                    Stage = UpdateStage.UpToDate,
                    Message = "O cliente já está na versão mais recente.",
                    Percentage = 100
                });
                return result;
            }

            // Baixar as atualizações se forem necessárias
            Directory.CreateDirectory(_clientDirectory);

            // Fetch (or re-use the copy already fetched during the compare
            // step above) the remote patch_info.json content so it can be
            // written out once the JAR download succeeds.
            if (patchInfoAsset != null && remotePatchContent == null)
            {
                // Also reached when the JAR is missing locally or was compared by hash, so
                // patch_info.json is always refreshed along with the JAR when the manifest lists
                // it.
                remotePatchContent = await _downloadClient.GetStringAsync(patchInfoAsset.DownloadUrl, ct);
            }

            // The staging file may fall back to the system temp folder; the later File.Move then
            // may cross volumes, turning into a copy.
            string tempJarPath = AppPaths.NewStagingFile("gallaro-client", ".tmp");

            try
            {
                progress?.Report(new UpdateProgressReport
                {
                    Stage = UpdateStage.Downloading,
                    Message = $"Baixando {TargetJarFileName}...",
                    Percentage = 0
                });

                // ResponseHeadersRead streams the body instead of buffering a large JAR in memory.
                using var response = await _downloadClient.GetAsync(jarAsset.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();

                // Content-Length is preferred; when the server omits it, the manifest size is
                // used, and with both at zero the percentage stays 0.
                var totalBytes = response.Content.Headers.ContentLength ?? jarAsset.Size;
                var contentStream = await response.Content.ReadAsStreamAsync(ct);
                await using (contentStream)
                await using (var fileStream = new FileStream(tempJarPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920]; // 80KB
                    long totalRead = 0;
                    var stopwatch = System.Diagnostics.Stopwatch.StartNew();
                    var lastSpeedCalc = stopwatch.ElapsedMilliseconds;
                    long bytesSinceLastCalc = 0;
                    double currentSpeed = 0;

                    while (true)
                    {
                        var read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                        if (read == 0)
                            break;

                        await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                        totalRead += read;
                        bytesSinceLastCalc += read;

                        var now = stopwatch.ElapsedMilliseconds;
                        // Progress is throttled to about once per 300 ms; for example, 3,000,000
                        // bytes in 300 ms gives 10,000,000 B/s. Downloads shorter than that
                        // produce no Downloading report with bytes.
                        if (now - lastSpeedCalc >= 300) // Atualiza a velocidade a cada 300ms
                        {
                            var elapsedSecs = (now - lastSpeedCalc) / 1000.0;
                            currentSpeed = bytesSinceLastCalc / elapsedSecs;
                            lastSpeedCalc = now;
                            bytesSinceLastCalc = 0;

                            // Can briefly exceed 100 if the real body is longer than the declared
                            // length.
                            double pct = totalBytes > 0 ? (totalRead * 100.0 / totalBytes) : 0;
                            progress?.Report(new UpdateProgressReport
                            {
                                Stage = UpdateStage.Downloading,
                                Message = $"Baixando cliente: {pct:F0}%",
                                Percentage = pct,
                                BytesReceived = totalRead,
                                TotalBytesToReceive = totalBytes,
                                SpeedBytesPerSecond = currentSpeed
                            });
                        }
                    }
                }

                // Integrity check (defense in depth against a corrupted CDN
                // delivery or an incomplete download) before swapping the JAR
                // over the live one.
                if (!string.IsNullOrEmpty(jarAsset.Sha256))
                {
                    progress?.Report(new UpdateProgressReport
                    {
                        Stage = UpdateStage.Downloading,
                        Message = "Verificando integridade do cliente...",
                        Percentage = 100
                    });

                    // Both streams are closed by this point, so the hash covers everything flushed
                    // to disk.
                    var downloadedSha = await ComputeFileSha256Async(tempJarPath, ct);
                    if (!string.Equals(downloadedSha, jarAsset.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        // Throwing here leaves the live JAR untouched; the finally block deletes
                        // the rejected temp file.
                        throw new InvalidOperationException(
                            "O cliente baixado falhou na verificação de integridade (sha256 divergente do manifesto).");
                    }
                }

                // Move the temp JAR replacing the original
                File.Move(tempJarPath, JarPath, overwrite: true);

                // Written only after the JAR is in place, so patch_info.json
                // never describes a JAR that is not on disk.
                if (remotePatchContent != null)
                {
                    await File.WriteAllTextAsync(PatchInfoPath, remotePatchContent, ct);
                }

                PlatformService.EnsureExecutablePermissions(JarPath);

                result.Success = true;
                result.IsUpdated = true;

                progress?.Report(new UpdateProgressReport
                {
                    Stage = UpdateStage.Completed,
                    Message = "Cliente atualizado com sucesso!",
                    Percentage = 100
                });

                return result;
            }
            finally
            {
                // After a successful move the temp path no longer exists, so this only removes
                // files from failed or cancelled runs; a delete failure is left to CleanupStale.
                if (File.Exists(tempJarPath))
                {
                    try { File.Delete(tempJarPath); } catch { }
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Rethrown before the general handler so that cancellation never turns into a Failed
            // report; a client timeout is no cancellation and fails like any other error.
            throw;
        }
        catch (Exception ex)
        {
            result.Success = false;
            result.ErrorMessage = ex.Message;
            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Failed,
                Message = "Falha ao atualizar o cliente: " + ex.Message
            });
            return result;
        }
    }

    private static async Task<string> ComputeFileSha256Async(string filePath, CancellationToken ct)
    {
        await using var fs = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(fs, ct);
        // Lowercase hex, 64 characters, matching how both comparison sites check the manifest
        // value.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Compara duas strings JSON de patch_info para determinar se a versão e o hash do JAR baixado
    /// coincidem com o patch mais atualizado requerido pelo servidor.
    /// </summary>
    public static bool ArePatchInfosEqual(string localJson, string remoteJson)
    {
        // Blank text on either side always counts as different, so a blank patch_info.json forces
        // an update.
        if (string.IsNullOrWhiteSpace(localJson) || string.IsNullOrWhiteSpace(remoteJson))
            return false;

        try
        {
            using var localDoc = JsonDocument.Parse(localJson);
            using var remoteDoc = JsonDocument.Parse(remoteJson);

            var localRoot = localDoc.RootElement;
            var remoteRoot = remoteDoc.RootElement;

            // 1. Verificar propriedade "version" (case-insensitive comparison)
            if (localRoot.TryGetProperty("version", out var localVer) &&
                remoteRoot.TryGetProperty("version", out var remoteVer))
            {
                // GetString throws when "version" is not a string; the catch below then compares
                // the raw texts instead.
                if (!string.Equals(localVer.GetString(), remoteVer.GetString(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // 2. Verificar propriedade "hash" do JAR target, se estiver declarada
            if (localRoot.TryGetProperty("hash", out var localHash) &&
                remoteRoot.TryGetProperty("hash", out var remoteHash))
            {
                if (!string.Equals(localHash.GetString(), remoteHash.GetString(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            // 3. Caso contrário, verificar propriedade "sha256" (formatos alternativos)
            else if (localRoot.TryGetProperty("sha256", out var localSha) &&
                remoteRoot.TryGetProperty("sha256", out var remoteSha))
            {
                if (!string.Equals(localSha.GetString(), remoteSha.GetString(), StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // 4. Por fim, retorna comparação estrutural profunda do JsonElement
            return JsonElement.DeepEquals(localRoot, remoteRoot);
        }
        catch
        {
            // Em caso de falha de parsing (ex: string malformada), compara as strings cruas como fallback
            return string.Equals(localJson.Trim(), remoteJson.Trim(), StringComparison.Ordinal);
        }
    }
}
