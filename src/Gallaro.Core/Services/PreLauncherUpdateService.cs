using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Gallaro.Core.Models;

namespace Gallaro.Core.Services;

/// <summary>
/// Atualizador do Pre-Launcher: roda a partir de <c>installDir/launcher/</c>. Ele baixa o release
/// <c>Releases/prelauncher</c> do CDN e substitui os arquivos do Pre-Launcher na pasta de instalação.
/// </summary>
public sealed class PreLauncherUpdateService : IDisposable
{
    /// <summary>
    /// Release feed root queried for the newest package; the asset is then picked per platform from
    /// the zip assets it lists.
    /// </summary>
    public const string PreLauncherBaseUrl = "https://cdn.updates.example/Releases/prelauncher";
    public const string PreLauncherBaseName = "Gallaro.PreLauncher";
    /// <summary>
    /// Kept in the install root beside the program so the installed asset name and hash survive
    /// across launcher runs.
    /// </summary>
    private const string StateFileName = "prelauncher.cdn.json";

    /// <summary>Argumento passado ao Pre-Launcher ao subi-lo depois da atualização.</summary>
    public const string HandOffArgument = "--after-launcher-update";

    private readonly CdnReleaseService _releaseService = new();
    private readonly HttpClient _downloadClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>
    /// Pasta de instalação. O Launcher roda de <c>installDir/launcher/</c>, então a raiz é a pasta
    /// pai dela, que contém o executável do Pre-Launcher.
    /// <c>null</c> fora do layout de instalação (ex.: dev).
    /// </summary>
    public static string? GetInstallDirectory()
    {
        // Trailing separators are trimmed first, because otherwise the DirectoryInfo name would be
        // empty and the "launcher" check would always fail.
        var dir = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (!string.Equals(dir.Name, "launcher", StringComparison.OrdinalIgnoreCase) || dir.Parent == null)
            return null;
        if (!File.Exists(Path.Combine(dir.Parent.FullName, PlatformService.GetExecutableFileName(PreLauncherBaseName))))
            return null;
        return dir.Parent.FullName;
    }

    /// <summary>
    /// Baixa e instala o release do Pre-Launcher no CDN, se houver um mais novo que o instalado.
    /// Retorna <c>true</c> quando uma atualização foi aplicada. Em caso de falha, o Pre-Launcher
    /// atual continua funcionando.
    /// </summary>
    public async Task<bool> TryUpdateAsync(CancellationToken ct = default)
    {
        try
        {
            if (AppEnvironment.IsDevelopment)
                return false;

            var installDir = GetInstallDirectory();
            if (installDir == null)
                return false;

            // Leftover .old backups are cleared before any new swap, so a backup name is free when
            // ReplaceFile needs it.
            CleanupOldFiles(installDir);

            // Os arquivos do Pre-Launcher só podem ser trocados depois que ele encerrar.
            if (!await WaitForPreLauncherExitAsync(TimeSpan.FromSeconds(30), ct))
                return false;

            // A null release (nothing published or not reachable) ends the update without touching
            // any files.
            var release = await _releaseService.GetLatestReleaseAsync(PreLauncherBaseUrl, ct);
            if (release == null)
                return false;

            // Só assets .zip são extraídos.
            var zipAssets = release.Assets.FindAll(a => a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase));
            if (zipAssets.Count == 0)
                return false;

            var asset = PlatformService.FindMatchingAsset(zipAssets, PreLauncherBaseName);
            // An asset without a hash is refused, since the download could not be verified before
            // it replaces installed files.
            if (asset == null || string.IsNullOrEmpty(asset.Sha256))
                return false;

            var statePath = Path.Combine(installDir, StateFileName);
            var state = LoadState(statePath);
            // Already installed when both the asset name and the hash match the saved state;
            // comparing case-insensitively covers hashes stored in lowercase.
            if (state != null &&
                string.Equals(state.AssetName, asset.Name, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(state.Sha256, asset.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            var tempZip = AppPaths.NewStagingFile("gallaro-prelauncher", ".zip");
            var tempDir = AppPaths.NewStagingDirectory("gallaro-prelauncher");
            try
            {
                // ResponseHeadersRead streams the body straight to disk instead of buffering the
                // whole package in memory.
                using (var response = await _downloadClient.GetAsync(
                           asset.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    response.EnsureSuccessStatusCode();
                    await using var src = await response.Content.ReadAsStreamAsync(ct);
                    await using var dest = File.Create(tempZip);
                    await src.CopyToAsync(dest, ct);
                }

                // The hash is checked on the finished file, before anything is extracted or copied
                // into the install folder.
                var zipHash = await ComputeSha256Async(tempZip, ct);
                if (!string.Equals(zipHash, asset.Sha256, StringComparison.OrdinalIgnoreCase))
                    return false;

                ZipFile.ExtractToDirectory(tempZip, tempDir, overwriteFiles: true);

                // O Pre-Launcher pode ter sido reaberto durante o download: nesse caso desiste.
                if (SingleInstance.IsRunning(PreLauncherBaseName))
                    return false;

                // Only top-level files are copied; subfolders inside the package are never
                // installed.
                foreach (var sourceFile in Directory.GetFiles(tempDir))
                {
                    var fileName = Path.GetFileName(sourceFile);
                    var destPath = Path.Combine(installDir, fileName);

                    // Não sobrescreve .config.json já existentes.
                    if (fileName.EndsWith(".config.json", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(destPath))
                    {
                        continue;
                    }

                    // A failure here throws, so the remaining files stay unchanged and no state is
                    // saved, and the next run retries.
                    ReplaceFile(sourceFile, destPath);
                }

                PlatformService.EnsureExecutablePermissions(
                    Path.Combine(installDir, PlatformService.GetExecutableFileName(PreLauncherBaseName)));

                // The hash is stored lowercase to match the format of ComputeSha256Async.
                var newState = new InstalledState(asset.Name, asset.Sha256.ToLowerInvariant(), DateTime.UtcNow);
                // The result depends on the state write: if the file can't be saved, this returns
                // false even though the files were replaced.
                return SaveState(statePath, newState);
            }
            finally
            {
                // Cleanup errors are swallowed so that they never override the update's result.
                try { if (File.Exists(tempZip)) File.Delete(tempZip); } catch { }
                try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, recursive: true); } catch { }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (Exception)
        {
            // Atualização é "melhor esforço".
            return false;
        }
    }

    /// <summary>
    /// Sobe o Pre-Launcher instalado em <c>installDir</c> com <see cref="HandOffArgument"/>.
    /// Retorna <c>false</c> se o executável não existe ou não pôde ser iniciado.
    /// </summary>
    public static bool LaunchPreLauncher(string installDir)
    {
        try
        {
            var exePath = Path.Combine(installDir, PlatformService.GetExecutableFileName(PreLauncherBaseName));
            // A missing executable makes Launch throw, and the catch below turns that into false.
            return ProcessLauncher.Launch(exePath, HandOffArgument) != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static async Task<bool> WaitForPreLauncherExitAsync(TimeSpan timeout, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (SingleInstance.IsRunning(PreLauncherBaseName))
        {
            // Strict >, so one extra poll can run at the deadline; with 30 s and a 500 ms delay
            // that makes about 60 checks.
            if (DateTime.UtcNow > deadline)
                return false;
            await Task.Delay(500, ct);
        }
        return true;
    }

    private static void ReplaceFile(string source, string target)
    {
        // O arquivo atual é renomeado para .old antes da troca; se o File.Move falhar,
        // restauramos o antigo.
        var backupPath = target + ".old";

        if (File.Exists(target))
        {
            // A stale backup would make File.Move throw, so it is deleted first.
            if (File.Exists(backupPath))
                File.Delete(backupPath);

            File.Move(target, backupPath);
        }

        try
        {
            File.Move(source, target);
        }
        catch
        {
            // Restores the backup only when the new file didn't land, so a successful move is
            // never undone.
            if (File.Exists(backupPath) && !File.Exists(target))
                File.Move(backupPath, target);

            throw;
        }

        // Failing to delete the backup doesn't fail the swap; CleanupOldFiles clears it on the
        // next run.
        try { if (File.Exists(backupPath)) File.Delete(backupPath); } catch { }
    }

    // Remove os .old que sobraram de atualizações anteriores.
    private static void CleanupOldFiles(string installDir)
    {
        foreach (var file in Directory.GetFiles(installDir, "*.old"))
        {
            try { File.Delete(file); } catch { }
        }
    }

    private sealed record InstalledState(string AssetName, string Sha256, DateTime UpdatedAt);

    private static InstalledState? LoadState(string path)
    {
        try
        {
            // A missing, unreadable or malformed state file gives null, which forces a reinstall
            // instead of an error.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<InstalledState>(File.ReadAllText(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool SaveState(string path, InstalledState state)
    {
        try
        {
            File.WriteAllText(path, JsonSerializer.Serialize(state, new JsonSerializerOptions
            {
                WriteIndented = true
            }));
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct)
    {
        await using var fs = File.OpenRead(filePath);
        var hash = await SHA256.HashDataAsync(fs, ct);
        // Lowercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void Dispose()
    {
        _releaseService.Dispose();
        _downloadClient.Dispose();
    }
}
