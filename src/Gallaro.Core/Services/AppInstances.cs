namespace Gallaro.Core.Services;

/// <summary>
/// Shared identity names for the application's processes.
/// </summary>
public static class AppInstances
{
    /// <summary>
    /// Launcher equals the default ExecutableBaseName in UpdateConfig.
    /// </summary>
    public const string Launcher = "Gallaro.Launcher";
    public const string PreLauncher = "Gallaro.PreLauncher";
}
