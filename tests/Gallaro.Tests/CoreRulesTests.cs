/*
 * Tests of core rules that need no network: version cleaning and comparison, picking this
 * machine's release asset, loading the update config, pruning the staging folder, the
 * PreLauncher's install-layout check, and the single-instance lock. Each test calls the method
 * directly and asserts its result or the files it leaves.
 */
using Gallaro.Core.Models;
using Gallaro.Core.Services;

namespace Gallaro.Tests;

public class VersionRulesTests
{
    /// <summary>
    /// Text around the leading numeric part is dropped, blank input becomes 0.0.0, and input
    /// without digits comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("v1.2.3-preview.1", "1.2.3")]
    [InlineData("2.0beta", "2.0")]
    [InlineData(" ", "0.0.0")]
    [InlineData("nightly", "nightly")]
    public void CleanVersionStringKeepsTheNumericPart(string raw, string expected)
    {
        Assert.Equal(expected, VersionService.CleanVersionString(raw));
    }

    /// <summary>
    /// Numbers compare by component, so 1.10.0 beats 1.9.9. Non-numeric versions compare as text,
    /// where nightly-b beats nightly-a but Nightly does not beat nightly.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "v1.9.9", true)]
    [InlineData("1.0.0", "1.0.0", false)]
    [InlineData("1.0.0", "1.2.0", false)]
    [InlineData("nightly-b", "nightly-a", true)]
    [InlineData("Nightly", "nightly", false)]
    public void IsNewerVersionComparesNumbersElseTheText(string latest, string current, bool newer)
    {
        Assert.Equal(newer, VersionService.IsNewerVersion(latest, current));
    }

    [Fact]
    public void NoLauncherDirectoryReadsAsNoInstalledVersion()
    {
        Assert.Equal("0.0.0", VersionService.GetCurrentInstalledVersion(null, "Gallaro.Launcher"));
    }

    /// <summary>
    /// The tag may start with the prefix or with v; client-abc leaves no number after the prefix,
    /// so the result is null.
    /// </summary>
    [Theory]
    [InlineData("client-1.2.3", "client-", "1.2.3")]
    [InlineData("v2.0", "client-", "2.0")]
    [InlineData("game-3.1", "game-", "3.1")]
    [InlineData("client-abc", "client-", null)]
    public void ParseVersionFromTagDropsThePrefix(string tag, string prefix, string? expected)
    {
        Assert.Equal(expected, VersionService.ParseVersionFromTag(tag, prefix)?.ToString());
    }
}

public class PlatformRulesTests
{
    private static readonly string Rid = PlatformService.PlatformRid;
    private static readonly string Os = Rid.Split('-')[0];
    private static readonly string OtherOs = Os == "win" ? "osx" : "win";
    private static readonly string Arch = PlatformService.Architecture;
    private static readonly string OtherArch = Arch == "arm64" ? "x86" : "arm64";

    private static string? Match(params string[] names) =>
        PlatformService.FindMatchingAsset(names.Select(n => new ReleaseAsset { Name = n }), "app")?.Name;

    [Fact]
    public void FindMatchingAssetTriesTheRidThenOsAndArchThenOsThenAnyArchive()
    {
        // Each pair sets a better match against a weaker one. The order is full RID, then OS_arch,
        // then OS alone, then any archive, then, with no archive, the first name; an empty list
        // gives null.
        Assert.Equal($"app-{Rid}.zip", Match($"app-{Os}_{Arch}.zip", $"app-{Rid}.zip"));
        Assert.Equal($"app-{Os}_{Arch}.zip", Match($"app-{Os}-{OtherArch}.zip", $"app-{Os}_{Arch}.zip"));
        Assert.Equal($"app-{Os}.zip", Match($"app-{OtherOs}-{Arch}.zip", $"app-{Os}.zip"));
        Assert.Equal($"app-{OtherOs}.tar.gz", Match("notes.txt", $"app-{OtherOs}.tar.gz"));
        Assert.Equal("notes.txt", Match("notes.txt", "readme.md"));
        Assert.Null(Match());
    }
}

public class InstallRulesTests
{
    [Fact]
    public void LoadOrCreateWritesDefaultsForAMissingOrMalformedFile()
    {
        using var dir = new TempDir();
        var path = dir["update.config.json"];

        // A missing file is created holding the defaults.
        Assert.Equal("launcher", UpdateConfig.LoadOrCreate(path).LauncherFolderName);
        Assert.Contains("\"LauncherFolderName\": \"launcher\"", File.ReadAllText(path));

        File.WriteAllText(path, """{ "LauncherFolderName": "custom" }""");
        Assert.Equal("custom", UpdateConfig.LoadOrCreate(path).LauncherFolderName);

        // Malformed JSON is replaced by the defaults, both in the returned object and on disk.
        File.WriteAllText(path, "{ not json");
        Assert.Equal("Gallaro.Launcher", UpdateConfig.LoadOrCreate(path).ExecutableBaseName);
        Assert.Contains("Gallaro.Launcher", File.ReadAllText(path));
    }

    [Fact]
    public void StagingRemovesOnlyEntriesOlderThanSixHours()
    {
        // This is the real shared staging folder, so entries carry GUIDs and the test deletes its
        // recent file itself.
        var staging = Directory.CreateDirectory(AppPaths.StagingDirectory).FullName;
        var old = Path.Combine(staging, "old-" + Guid.NewGuid());
        var recent = Path.Combine(staging, "recent-" + Guid.NewGuid());
        var oldDir = Directory.CreateDirectory(Path.Combine(staging, "old-dir-" + Guid.NewGuid())).FullName;
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        // The file ages sit 0.1 hour either side of the six-hour cutoff, and the directory is an
        // hour past it.
        File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-6.1));
        File.SetLastWriteTimeUtc(recent, DateTime.UtcNow.AddHours(-5.9));
        Directory.SetLastWriteTimeUtc(oldDir, DateTime.UtcNow.AddHours(-7));

        var next = AppPaths.NewStagingFile("test");

        Assert.Equal(staging, Path.GetDirectoryName(next));
        Assert.False(File.Exists(old));
        Assert.False(Directory.Exists(oldDir));
        Assert.True(File.Exists(recent));
        File.Delete(recent);
    }

    [Fact]
    public async Task ThePreLauncherIsNotUpdatedOutsideTheInstallLayout()
    {
        // The test host is outside the install layout, so no install directory is found and
        // TryUpdateAsync returns false.
        Assert.Null(PreLauncherUpdateService.GetInstallDirectory());
        using var service = new PreLauncherUpdateService();

        Assert.False(await service.TryUpdateAsync());
    }
}

public class SingleInstanceTests
{
    [Fact]
    public async Task TheOwnerHoldsTheNameHearsActivationsAndFreesItOnDispose()
    {
        var name = "Gallaro.Tests." + Guid.NewGuid().ToString("N");
        var activated = new TaskCompletionSource();

        var owner = SingleInstance.TryAcquire(name);
        Assert.NotNull(owner);
        Assert.True(SingleInstance.IsRunning(name));
        Assert.Null(SingleInstance.TryAcquire(name));
        // With a zero timeout the wait checks once and fails, because the name is still held.
        Assert.False(SingleInstance.WaitUntilNotRunning(name, TimeSpan.Zero));
        owner.ListenForActivation(() => activated.TrySetResult());
        Assert.True(SingleInstance.SignalActivate(name, 5000));
        await activated.Task.WaitAsync(TimeSpan.FromSeconds(5));

        owner.Dispose();

        Assert.False(SingleInstance.IsRunning(name));
        Assert.True(SingleInstance.WaitUntilNotRunning(name, TimeSpan.Zero));
        // After Dispose the name can be acquired again; that instance is released at once.
        SingleInstance.TryAcquire(name)!.Dispose();
    }
}
