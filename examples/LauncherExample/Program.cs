// Plays the part of Gallaro.Launcher (the product's main program, not in this repository) for Gallaro.Core, and no
// more: run from DIR/launcher/, it installs the Java runtime, updates the game client, then updates the PreLauncher
// in DIR and, when it was updated, starts it.
using Gallaro.Core.Models;
using Gallaro.Core.Services;

using var instance = SingleInstance.TryAcquire(AppInstances.Launcher);
if (instance is null)
{
    Console.WriteLine("Gallaro.Launcher is already running.");
    return 1;
}

var progress = new Progress<UpdateProgressReport>(report =>
    Console.WriteLine($"[{report.Stage}] {report.Percentage:F0}% {report.Message}"));

var runtime = new JavaRuntimeService();
var runtimeReady = await runtime.EnsureRuntimeInstalledAsync(progress);
Console.WriteLine($"Java runtime ready: {runtimeReady} ({runtime.GetJavaExecutablePath()})");

var client = await new ClientUpdateService().CheckAndApplyUpdateAsync(progress);
Console.WriteLine($"Client: Success={client.Success} IsUpdated={client.IsUpdated} AlreadyUpToDate={client.AlreadyUpToDate} " +
                  $"Version={client.Version} JarPath={client.JarPath} ErrorMessage={client.ErrorMessage}");

using var preLauncherUpdate = new PreLauncherUpdateService();
var updated = await preLauncherUpdate.TryUpdateAsync();
Console.WriteLine($"PreLauncher updated: {updated}");
if (updated && PreLauncherUpdateService.GetInstallDirectory() is { } installDir)
    Console.WriteLine($"PreLauncher started: {PreLauncherUpdateService.LaunchPreLauncher(installDir)}");
return 0;
