/*
 * Tests of ClientUpdateService and JavaRuntimeService against an in-memory CDN and a scratch
 * folder. The client tests publish a jar and patch_info.json under /Releases/game and check the
 * download, the up-to-date case, and that a hash mismatch or a timeout leaves the old files alone.
 * The runtime tests serve a one-file tar.gz described by an API-shaped JSON answer.
 */
using System.Text;
using System.Text.Json;
using Gallaro.Core.Models;
using Gallaro.Core.Services;

namespace Gallaro.Tests;

public class ClientUpdateTests : IDisposable
{
    private readonly Files _cdn = new();
    private readonly TempDir _dir = new();
    private readonly ClientUpdateService _service;
    private static readonly byte[] Jar = Encoding.UTF8.GetBytes("jar 1.1.0");
    private static readonly byte[] PatchInfo = Encoding.UTF8.GetBytes("""{ "version": "1.1.0" }""");

    /// <summary>
    /// Release lookup and download share one Files handler, so both see what Publish put there.
    /// </summary>
    public ClientUpdateTests() =>
        _service = new ClientUpdateService(new UpdateConfig(), _dir.Path,
            new CdnReleaseService(new HttpClient(_cdn)), new HttpClient(_cdn));

    public void Dispose() => _dir.Dispose();

    private void Publish(byte[]? served = null) =>
        _cdn.Publish("/Releases/game", new() { ["GallaroOnline-Protected.jar"] = Jar, ["patch_info.json"] = PatchInfo },
            "1.1.0", served: served is null ? null : new() { ["GallaroOnline-Protected.jar"] = served });

    [Fact]
    public async Task DownloadsTheMissingJarWithItsPatchInfoThenIsUpToDate()
    {
        Publish();

        var first = await _service.CheckAndApplyUpdateAsync();
        var second = await _service.CheckAndApplyUpdateAsync();

        Assert.True(first.Success && first.IsUpdated);
        Assert.Equal(Jar, File.ReadAllBytes(_service.JarPath));
        Assert.Equal(PatchInfo, File.ReadAllBytes(_service.PatchInfoPath));
        Assert.True(second.Success && second.AlreadyUpToDate);
    }

    [Fact]
    public async Task ADownloadWhoseSha256DiffersFailsAndKeepsTheOldJar()
    {
        File.WriteAllText(_service.JarPath, "jar 1.0.0");
        // The served jar differs from the bytes the manifest's sha256 was computed over.
        Publish(served: Encoding.UTF8.GetBytes("corrupted"));

        var result = await _service.CheckAndApplyUpdateAsync();

        Assert.False(result.Success);
        Assert.Equal("jar 1.0.0", File.ReadAllText(_service.JarPath));
        Assert.False(File.Exists(_service.PatchInfoPath));
    }

    [Fact]
    public async Task ADownloadTimeoutIsAFailedResult()
    {
        Publish();
        // Only the download client stalls; the manifest still comes from _cdn, so the failure lies
        // in the jar download.
        var service = new ClientUpdateService(new UpdateConfig(), _dir.Path, new CdnReleaseService(new HttpClient(_cdn)), Files.Stalled());

        Assert.False((await service.CheckAndApplyUpdateAsync()).Success);
        Assert.False(File.Exists(service.JarPath));
    }

    /// <summary>
    /// Expected rules: a different version, hash or sha256 makes two infos unequal, and a hash
    /// differing only in case counts as different. The same content in another key order is equal.
    /// Two blank texts are unequal, and non-JSON texts that match after trimming are equal.
    /// </summary>
    [Theory]
    [InlineData("""{ "version": "1.0", "hash": "a" }""", """{ "version": "1.1", "hash": "a" }""", false)]
    [InlineData("""{ "version": "1.0", "hash": "a" }""", """{ "version": "1.0", "hash": "b" }""", false)]
    [InlineData("""{ "sha256": "A" }""", """{ "sha256": "b" }""", false)]
    [InlineData("""{ "version": "1.0", "hash": "a", "n": [1] }""", """{ "n": [1], "hash": "A", "version": "1.0" }""", false)]
    [InlineData("""{ "version": "1.0", "hash": "a", "n": [1] }""", """{ "n": [1], "hash": "a", "version": "1.0" }""", true)]
    [InlineData(" ", " ", false)]
    [InlineData("not json", " not json ", true)]
    public void PatchInfosCompareVersionHashSha256ThenTheWholeDocument(string local, string remote, bool equal)
    {
        Assert.Equal(equal, ClientUpdateService.ArePatchInfosEqual(local, remote));
    }
}

public class JavaRuntimeTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    private JavaRuntimeService Runtime(string? checksum = null, string java = "jdk-21-jre/bin/java")
    {
        var cdn = new Files();
        var package = Files.TarGz(java, "#!/bin/sh\n");
        // This is the query path and JSON shape the service is expected to read. The link's host
        // is ignored because Files matches paths only, so the link resolves to /jre.tar.gz below.
        cdn.ByPath["/v3/assets/latest/21/hotspot"] = JsonSerializer.SerializeToUtf8Bytes(new[]
        {
            new { release_name = "jdk-21", binary = new { package = new
                { link = "https://api.test/jre.tar.gz", checksum = checksum ?? Files.Sha(package), name = "jre.tar.gz", size = package.Length } } },
        });
        cdn.ByPath["/jre.tar.gz"] = package;
        return new JavaRuntimeService(_dir["runtime"], new HttpClient(cdn));
    }

    [Theory]
    [InlineData("jdk-21-jre/bin/java")]
    [InlineData("jdk-21-jre/Contents/Home/bin/java")]
    public async Task InstallsTheRuntimeWithAnExecutableJava(string entry)
    {
        var service = Runtime(java: entry);

        Assert.True(await service.EnsureRuntimeInstalledAsync());
        var java = service.GetJavaExecutablePath();
        Assert.Equal(Path.Combine(_dir["runtime"], "bin", "java"), java);
        Assert.True(File.GetUnixFileMode(java!).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public async Task AChecksumMismatchLeavesNoRuntime()
    {
        // A checksum that can't match the package makes the install throw and leaves no runtime
        // folder.
        var service = Runtime(checksum: new string('0', 64));

        await Assert.ThrowsAsync<InvalidOperationException>(() => service.EnsureRuntimeInstalledAsync());
        Assert.False(Directory.Exists(service.RuntimeDirectory));
    }
}
