/*
 * Launcher update tests over real HTTP: a LoopbackServer serves the Files CDN while UpdateManager
 * checks the manifest, picks this machine's asset and installs it into a scratch folder. They
 * cover zip and tar.gz packages, a hash mismatch, and manifests without hashes.
 * CdnReleaseServiceTests read manifests through an in-memory handler instead.
 */
using System.Text;
using Gallaro.Core.Models;
using Gallaro.Core.Services;

namespace Gallaro.Tests;

public class LauncherUpdateTests : IDisposable
{
    private readonly Files _cdn = new();
    private readonly LoopbackServer _server;
    private readonly TempDir _dir = new();
    private readonly UpdateManager _manager;
    /// <summary>
    /// Publish lists this name beside a win-arm64 decoy, so the match must pick it.
    /// </summary>
    private static readonly string ThisMachine = $"Gallaro.Launcher-{PlatformService.PlatformRid}";

    public LauncherUpdateTests()
    {
        _server = new LoopbackServer(_cdn);
        // The scratch folder's full path stands as LauncherFolderName, and the asserts below find
        // the installed files there.
        _manager = new UpdateManager(new UpdateConfig { LauncherFolderName = _dir.Path },
            new CdnReleaseService(baseUrl: _server.BaseUrl + "/Releases/launcher"));
    }

    public void Dispose()
    {
        _server.Dispose();
        _dir.Dispose();
    }

    private void Publish(string extension, byte[] package, string version = "1.0.0", bool withSha = true, byte[]? served = null) =>
        _cdn.Publish("/Releases/launcher", new()
        {
            ["Gallaro.Launcher-win-arm64" + extension] = Files.Zip("Gallaro.Launcher.exe", "other"),
            [ThisMachine + extension] = package,
        }, version, withSha, served is null ? null : new() { [ThisMachine + extension] = served });

    /// <summary>
    /// Fails the test unless an update is offered, then installs the matched asset at the offered
    /// version.
    /// </summary>
    private async Task<UpdateCheckResult> CheckAndInstallAsync()
    {
        var check = await _manager.CheckForUpdateAsync();
        Assert.True(check.IsUpdateAvailable);
        await _manager.DownloadAndInstallAsync(check.MatchedAsset!, check.LatestVersion);
        return check;
    }

    [Fact]
    public async Task InstallsTheAssetOfThisMachineThenFindsNoUpdate()
    {
        Publish(".zip", Files.Zip("Gallaro.Launcher", "#!/bin/sh\n"));

        var check = await CheckAndInstallAsync();

        Assert.Equal(ThisMachine + ".zip", check.MatchedAsset!.Name);
        Assert.True(_manager.IsLauncherInstalled);
        Assert.Equal("1.0.0", VersionService.GetCurrentInstalledVersion(_dir.Path, "Gallaro.Launcher"));
        // The install writes cdn.manifest.json holding the package's SHA-256, and a second check
        // then finds nothing new.
        Assert.Contains(Files.Sha(_cdn.Find($"/Releases/launcher/{ThisMachine}.zip")!), File.ReadAllText(_dir["cdn.manifest.json"]));
        Assert.False((await _manager.CheckForUpdateAsync()).IsUpdateAvailable);
    }

    [Fact]
    public async Task ATarGzAssetIsExtractedToo()
    {
        Publish(".tar.gz", Files.TarGz("Gallaro.Launcher", "#!/bin/sh\n"));

        await CheckAndInstallAsync();

        Assert.True(_manager.IsLauncherInstalled);
    }

    [Fact]
    public async Task ADownloadWhoseSha256DiffersThrowsAndInstallsNothing()
    {
        Publish(".zip", Files.Zip("Gallaro.Launcher", "good"), served: Files.Zip("Gallaro.Launcher", "corrupted"));

        // The served package doesn't match the manifest's hash, so installing throws and leaves
        // neither the launcher nor version.json.
        await Assert.ThrowsAsync<InvalidOperationException>(CheckAndInstallAsync);

        Assert.False(_manager.IsLauncherInstalled);
        Assert.False(File.Exists(_dir["version.json"]));
    }

    [Fact]
    public async Task WithoutSha256TheVersionNumberDecides()
    {
        // Without hashes, new bytes at the same 1.0.0 are no update; only the higher 1.1.0 is.
        Publish(".zip", Files.Zip("Gallaro.Launcher", "1.0.0"), withSha: false);
        await CheckAndInstallAsync();
        Publish(".zip", Files.Zip("Gallaro.Launcher", "1.0.0 again"), withSha: false);
        Assert.False((await _manager.CheckForUpdateAsync()).IsUpdateAvailable);

        Publish(".zip", Files.Zip("Gallaro.Launcher", "1.1.0"), "1.1.0", withSha: false);

        Assert.True((await _manager.CheckForUpdateAsync()).IsUpdateAvailable);
    }
}

public class CdnReleaseServiceTests
{
    private static async Task<ReleaseInfo?> ReadAsync(string? manifest)
    {
        var cdn = new Files();
        if (manifest is not null) cdn.ByPath["/r/manifest.json"] = Encoding.UTF8.GetBytes(manifest);
        // The base URL's trailing slash is not doubled: the manifest is found at /r/manifest.json.
        using var service = new CdnReleaseService(new HttpClient(cdn), "https://cdn.test/r/");
        return await service.GetLatestReleaseAsync();
    }

    /// <summary>
    /// A 404, a manifest with no files, and broken JSON each yield null instead of throwing.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("""{ "version": 1, "files": {} }""")]
    [InlineData("""{ "version": "not json""")]
    public async Task NoReleaseForAMissingEmptyOrUnreadableManifest(string? manifest)
    {
        Assert.Null(await ReadAsync(manifest));
    }

    [Fact]
    public async Task AClientTimeoutIsNoReleaseButTheCallersCancellationIsThrown()
    {
        // Stalled trips HttpClient's own 100 ms timeout, which reads as no release; a token the
        // caller has already cancelled throws instead.
        using var service = new CdnReleaseService(Files.Stalled(), "https://cdn.test/r");

        Assert.Null(await service.GetLatestReleaseAsync());
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => service.GetLatestReleaseAsync(new CancellationToken(true)));
    }

    /// <summary>
    /// appVersion wins after trimming. Without it, the test expects the date-style text for the
    /// large value and the plain number for 42.
    /// </summary>
    [Theory]
    [InlineData(""" "appVersion": " 2.1.0 ", "version": 1700000000000 """, "2.1.0")]
    [InlineData(""" "version": 1700000000000 """, "2023.11.14.2213")]
    [InlineData(""" "version": 42 """, "42")]
    public async Task TheDisplayVersionPrefersAppVersionThenReadsEpochMilliseconds(string fields, string expected)
    {
        var release = await ReadAsync($$"""{ {{fields}}, "files": { "a b.zip": { "size": 3, "sha256": "AB" } } }""");

        Assert.Equal(expected, release!.Version);
        // The asset name is URL-escaped, and the download URL carries the manifest's sha256 as a v
        // query value.
        Assert.Equal("https://cdn.test/r/a%20b.zip?v=AB", release.Assets[0].DownloadUrl);
    }
}
