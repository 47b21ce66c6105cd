namespace Gallaro.Core.Services;

public static class AppPaths
{
    private const string StagingFolderName = ".update";

    // Staging artifacts older than this are considered orphans from a crashed
    // previous run and are removed on next start (see GetStagingRoot).
    private static readonly TimeSpan StaleAfter = TimeSpan.FromHours(6);

    public static string InstallRoot
    {
        get
        {
            var baseDir = AppContext.BaseDirectory.TrimEnd(
                Path.DirectorySeparatorChar,
                Path.AltDirectorySeparatorChar);

            var current = new DirectoryInfo(baseDir);

            // Same rule as ClientUpdateService.GetDefaultClientDirectory: running from a
            // "launcher" folder moves the root one level up.
            if (string.Equals(current.Name, "launcher", StringComparison.OrdinalIgnoreCase)
                && current.Parent != null)
            {
                return current.Parent.FullName;
            }

            return current.FullName;
        }
    }

    public static string StagingDirectory =>
        Path.Combine(InstallRoot, StagingFolderName);

    /// <summary>
    /// Returns a unique file path inside the hidden staging folder
    /// (%InstallRoot%\.update). Falls back to the system temp folder if the
    /// staging folder cannot be created.
    /// </summary>
    public static string NewStagingFile(string prefix, string extension = ".tmp")
    {
        var root = GetStagingRoot();
        // The GUID in "N" format gives 32 hex digits, so concurrent runs never share a staging
        // path.
        return Path.Combine(root, $"{prefix}-{Guid.NewGuid():N}{extension}");
    }

    public static string NewStagingDirectory(string prefix)
    {
        var root = GetStagingRoot();
        return Path.Combine(root, $"{prefix}-{Guid.NewGuid():N}");
    }

    private static string GetStagingRoot()
    {
        try
        {
            var dir = Directory.CreateDirectory(StagingDirectory);

            // Mark hidden (best effort) so it does not show up in shell dialogs.
            if (OperatingSystem.IsWindows())
            {
                if (!dir.Attributes.HasFlag(FileAttributes.Hidden))
                {
                    dir.Attributes |= FileAttributes.Hidden;
                }
            }

            // Cleanup runs on every request for a staging path, not only at start, so an old entry
            // can disappear while another process still expects it.
            CleanupStale(dir);
            return dir.FullName;
        }
        catch
        {
            // The staging folder could not be prepared (e.g. a read-only
            // install folder) — fall back to the system temp folder.
            return Path.GetTempPath();
        }
    }

    /// <summary>
    /// Removes entries of the staging folder that are older than StaleAfter.
    /// Failures are swallowed: a locked entry stays until the next sweep.
    /// </summary>
    private static void CleanupStale(DirectoryInfo dir)
    {
        var cutoff = DateTime.UtcNow - StaleAfter;
        foreach (var entry in dir.EnumerateFileSystemInfos())
        {
            try
            {
                // Age is judged by last write time; for example, with a 6-hour window, a file last
                // written at 03:00 UTC is kept until 09:00 UTC.
                if (entry.LastWriteTimeUtc > cutoff)
                {
                    continue;
                }

                if (entry is DirectoryInfo sub)
                {
                    // Removes the whole subtree, including any newer files inside an old
                    // directory.
                    sub.Delete(recursive: true);
                }
                else
                {
                    entry.Delete();
                }
            }
            catch
            {
                // someone is holding it — skip for now
            }
        }
    }
}
