using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Gallaro.Core.Models;

namespace Gallaro.Core.Services;

/// <summary>
/// Serviço responsável por gerenciar, baixar e configurar a Java Runtime local da versão 21 (OpenJDK JRE da Eclipse Temurin).
/// Utiliza descompactação nativa (.zip/.tar.gz) e valida a integridade do arquivo sha256 após o download.
/// </summary>
public class JavaRuntimeService
{
    private readonly HttpClient _httpClient;
    private readonly string _runtimeDirectory;

    public string RuntimeDirectory => _runtimeDirectory;

    /// <summary>
    /// Caminho padrão onde a Java Runtime será instalada.
    /// </summary>
    public static string GetDefaultRuntimeDirectory()
    {
        // Trimming the trailing separator makes DirectoryInfo.Name the last folder name; with a
        // trailing slash it would be empty and the 'launcher' check would never match.
        var baseDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var dirInfo = new DirectoryInfo(baseDir);

        // Se a pasta atual for a separada 'launcher', sobe um nível e usa a pasta 'runtime' da raiz
        if (string.Equals(dirInfo.Name, "launcher", StringComparison.OrdinalIgnoreCase) && dirInfo.Parent != null)
        {
            return Path.Combine(dirInfo.Parent.FullName, "runtime");
        }

        return Path.Combine(baseDir, "runtime");
    }

    public JavaRuntimeService(string? runtimeDirectory = null, HttpClient? httpClient = null)
    {
        // A null argument selects the default location; the path is fixed for the lifetime of the
        // instance.
        _runtimeDirectory = runtimeDirectory ?? GetDefaultRuntimeDirectory();
        // The fifteen minute timeout applies to the whole request, including the streamed archive
        // download, and only when no client is injected.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
    }

    /// <summary>
    /// Retorna o caminho local do executável da JVM caso a Runtime esteja instalada.
    /// </summary>
    public string? GetJavaExecutablePath()
    {
        // On Windows the console-less javaw.exe is preferred, so the launched game does not open a
        // console window.
        var exeName = OperatingSystem.IsWindows() ? "javaw.exe" : "java";
        var fullPath = Path.Combine(_runtimeDirectory, "bin", exeName);
        
        if (File.Exists(fullPath))
        {
            // Execute rights are reapplied on every lookup, which keeps the runtime runnable if
            // the mode bits were lost after installation.
            PlatformService.EnsureExecutablePermissions(fullPath);
            return Path.GetFullPath(fullPath);
        }

        // Fallback para Windows (caso use o java.exe de console)
        if (OperatingSystem.IsWindows())
        {
            var consolePath = Path.Combine(_runtimeDirectory, "bin", "java.exe");
            if (File.Exists(consolePath))
            {
                return Path.GetFullPath(consolePath);
            }
        }

        return null;
    }

    public bool IsRuntimeInstalled()
    {
        return GetJavaExecutablePath() != null;
    }

    /// <summary>
    /// Endpoints do Adoptium para pegar a última build suportada (Temurin JRE 21 para Windows, Linux ou macOS).
    /// </summary>
    public static string GetAssetsApiUrl()
    {
        var osName = OperatingSystem.IsWindows() ? "windows" : (OperatingSystem.IsLinux() ? "linux" : "mac");
        var arch = PlatformService.Architecture.ToLowerInvariant();
        // Architectures the API query does not handle here, such as x86 or arm, fall back to x64,
        // so the query always names a supported value.
        if (arch is not ("x64" or "aarch64" or "arm64"))
        {
            arch = "x64";
        }
        // The API spells 64-bit ARM as aarch64, so the .NET name arm64 is translated.
        if (arch == "arm64") arch = "aarch64";

        return $"https://api.adoptium.net/v3/assets/latest/21/hotspot?architecture={arch}&image_type=jre&os={osName}&vendor=eclipse";
    }

    private sealed record AdoptiumAsset([property: JsonPropertyName("binary")] AdoptiumBinary Binary, [property: JsonPropertyName("release_name")] string ReleaseName);
    private sealed record AdoptiumBinary([property: JsonPropertyName("package")] AdoptiumPackage Package);
    private sealed record AdoptiumPackage([property: JsonPropertyName("link")] string Link, [property: JsonPropertyName("checksum")] string Checksum, [property: JsonPropertyName("name")] string Name, [property: JsonPropertyName("size")] long Size);

    /// <summary>
    /// Busca a URL direta do pacote mais recente do Java Runtime no Adoptium e o checksum
    /// sha256 oficial utilizado para verificar a integridade do download.
    /// </summary>
    private async Task<AdoptiumPackage> GetLatestPackageAsync(CancellationToken ct)
    {
        var apiUrl = GetAssetsApiUrl();
        using var stream = await _httpClient.GetStreamAsync(apiUrl, ct);
        var assets = await JsonSerializer.DeserializeAsync<List<AdoptiumAsset>>(stream, cancellationToken: ct);
        // The first asset that carries a package wins; assets with a missing binary or package are
        // skipped.
        var package = assets?.Find(a => a.Binary?.Package != null)?.Binary.Package;
        // A package without a link or checksum is rejected here, because the download and the
        // integrity check both depend on them.
        if (package is null || string.IsNullOrWhiteSpace(package.Link) || string.IsNullOrWhiteSpace(package.Checksum))
        {
            throw new InvalidOperationException("O Adoptium não retornou um pacote do Java Runtime para esta plataforma.");
        }

        return package;
    }

    /// <summary>
    /// Calcula o sha256 de um arquivo em hexadecimal minúsculo.
    /// </summary>
    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using var fs = File.OpenRead(filePath);
        byte[] hash = await SHA256.HashDataAsync(fs, ct);
        // Lowercase hex is produced, although the comparison against the API checksum ignores case
        // anyway.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Verifica se a JRE 21 está disponível localmente. Se não estiver, realiza o download da
    /// build oficial do Adoptium (Eclipse Temurin), valida o sha256 e a extrai para o diretório local.
    /// </summary>
    public async Task<bool> EnsureRuntimeInstalledAsync(IProgress<UpdateProgressReport>? progress = null, CancellationToken ct = default)
    {
        // In development the download is skipped and success is reported even when no runtime
        // exists.
        if (AppEnvironment.IsDevelopment)
        {
            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Completed,
                Message = "Ambiente Dev: Download do Java Runtime ignorado.",
                Percentage = 100
            });
            return true;
        }

        if (IsRuntimeInstalled())
        {
            return true;
        }

        // The archive format follows the OS: zip on Windows, tar.gz elsewhere, matching what the
        // API serves for each system.
        var isZip = OperatingSystem.IsWindows();
        var tempArchiveFile = AppPaths.NewStagingFile("gallaro-jre", isZip ? ".zip" : ".tar.gz");
        var tempExtractDir = AppPaths.NewStagingDirectory("gallaro-jre-extract");

        try
        {
            // 1. Conectar e buscar o releases da API Adoptium
            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Checking,
                Message = "Conectando ao repositório do Java Runtime (Adoptium JRE 21)...",
                Percentage = 0
            });

            var package = await GetLatestPackageAsync(ct);

            // 2. Baixar o arquivo para stream temporário
            using (var response = await _httpClient.GetAsync(package.Link, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();

                // When the server sends no Content-Length, the size from the API is used; a total
                // of zero yields 0% instead of a division by zero.
                var totalBytes = response.Content.Headers.ContentLength ?? package.Size;
                await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
                // FileMode.Create truncates any leftover file, and the final true enables
                // asynchronous I/O.
                await using var fileStream = new FileStream(tempArchiveFile, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                var buffer = new byte[81920];
                long totalRead = 0;
                var stopwatch = Stopwatch.StartNew();
                long lastSpeedCalc = stopwatch.ElapsedMilliseconds;
                long bytesSinceLastCalc = 0;
                double currentSpeed = 0;

                while (true)
                {
                    var read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct);
                    if (read == 0) break;

                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                    totalRead += read;
                    bytesSinceLastCalc += read;

                    var elapsed = stopwatch.ElapsedMilliseconds;
                    // Progress is reported at most every 400 ms. Speed is bytes over the elapsed
                    // window, for example 2,000,000 bytes in 0.5 s gives 4,000,000 B/s. Chunks
                    // arriving before the first window are not reported.
                    if (elapsed - lastSpeedCalc >= 400)
                    {
                        var deltaSec = (elapsed - lastSpeedCalc) / 1000.0;
                        currentSpeed = bytesSinceLastCalc / deltaSec;
                        lastSpeedCalc = elapsed;
                        bytesSinceLastCalc = 0;

                        var dynPercentage = totalBytes > 0 ? totalRead * 100.0 / totalBytes : 0.0;
                        progress?.Report(new UpdateProgressReport
                        {
                            Stage = UpdateStage.Downloading,
                            Message = $"Baixando Java Runtime (JRE 21): {dynPercentage:F0}%",
                            Percentage = dynPercentage,
                            BytesReceived = totalRead,
                            TotalBytesToReceive = totalBytes,
                            SpeedBytesPerSecond = currentSpeed
                        });
                    }
                }
            }

            // 3. Validar o checksum (sha256) oficial do Adoptium antes de instalar a runtime
            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Extracting,
                Message = "Verificando integridade do Java Runtime...",
                Percentage = 100
            });

            // The hash is computed only after the write stream above is disposed, so the whole
            // file is flushed to disk first.
            var actualSha = await ComputeSha256Async(tempArchiveFile, ct);
            if (!string.Equals(actualSha, package.Checksum, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("O Java Runtime baixado falhou na verificação de integridade (sha256 divergente do Adoptium). Tente novamente.");
            }

            // 4. Extrair o arquivo baixado
            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Extracting,
                Message = "Extraindo e configurando o Java Runtime...",
                Percentage = 100
            });

            // The extraction folder is created only after the checksum passes, so a corrupt
            // archive never reaches disk.
            Directory.CreateDirectory(tempExtractDir);

            if (isZip)
            {
                ZipFile.ExtractToDirectory(tempArchiveFile, tempExtractDir, true);
            }
            else
            {
                // Descompactar TAR.GZ nativamente usando System.Formats.Tar e GZipStream
                await using var fileStream = File.OpenRead(tempArchiveFile);
                await using var gzipStream = new GZipStream(fileStream, CompressionMode.Decompress);
                await System.Formats.Tar.TarFile.ExtractToDirectoryAsync(gzipStream, tempExtractDir, true, ct);
            }

            // Mover conteúdo de runtime da APP
            var subdirs = Directory.GetDirectories(tempExtractDir);
            // The archive is expected to wrap everything in a single top-level folder, which
            // becomes the runtime root; without subfolders the extraction root itself is used.
            // On macOS that folder is a bundle, with the runtime below Contents/Home.
            var sourceRuntimeDir = subdirs.Length > 0 ? subdirs[0] : tempExtractDir;
            var bundleHome = Path.Combine(sourceRuntimeDir, "Contents", "Home");
            if (Directory.Exists(bundleHome)) sourceRuntimeDir = bundleHome;

            // Limpar runtime antiga
            if (Directory.Exists(_runtimeDirectory))
            {
                // Deletion failures are swallowed; if the old folder remains, the Move below
                // throws because the target exists.
                try { Directory.Delete(_runtimeDirectory, true); } catch { /* Discard */ }
            }

            // Move requires the parent of the target to exist; it does not create it.
            Directory.CreateDirectory(Path.GetDirectoryName(_runtimeDirectory) ?? AppContext.BaseDirectory);

            // Directory.Move cannot cross volumes, so the staging folder has to be on the same
            // volume as the runtime folder.
            Directory.Move(sourceRuntimeDir, _runtimeDirectory);

            // 5. Definir permissões de execução em Linux/macOS para java e javaw
            if (!OperatingSystem.IsWindows())
            {
                var binDir = Path.Combine(_runtimeDirectory, "bin");
                if (Directory.Exists(binDir))
                {
                    foreach (var file in Directory.GetFiles(binDir))
                    {
                        PlatformService.EnsureExecutablePermissions(file);
                    }
                }
            }

            progress?.Report(new UpdateProgressReport
            {
                Stage = UpdateStage.Completed,
                Message = "Java Runtime pronto!",
                Percentage = 100
            });

            // Success is confirmed by looking for the executable again, not by the steps having
            // finished.
            return IsRuntimeInstalled();
        }
        finally
        {
            // Temporary files are removed on both success and failure; cleanup errors are ignored
            // so they never hide the original exception.
            try { if (File.Exists(tempArchiveFile)) File.Delete(tempArchiveFile); } catch { /* Discard */ }
            try { if (Directory.Exists(tempExtractDir)) Directory.Delete(tempExtractDir, true); } catch { /* Discard */ }
        }
    }
}
