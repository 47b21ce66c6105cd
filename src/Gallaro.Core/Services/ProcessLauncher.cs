/*
 * Starts an executable with optional arguments, first ensuring it exists and has execute
 * permission and using its own folder as the working directory; returns the Process from
 * Process.Start, which may be null.
 */
using System.Diagnostics;

namespace Gallaro.Core.Services;

/// <summary>
/// Dispara executáveis de app, garantindo a permissão de execução e a pasta de trabalho.
/// </summary>
public static class ProcessLauncher
{
    public static Process? Launch(string executablePath, string? arguments = null)
    {
        // A missing file throws rather than returning null, so callers must catch it.
        if (!File.Exists(executablePath))
            throw new FileNotFoundException("Executável do Launcher não encontrado em: " + executablePath);

        PlatformService.EnsureExecutablePermissions(executablePath);

        // Falls back to the app's base folder when the path has no parent directory.
        var workingDirectory = Path.GetDirectoryName(executablePath) ?? AppContext.BaseDirectory;

        var psi = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = workingDirectory,
            UseShellExecute = OperatingSystem.IsWindows()
        };
        
        // Blank or whitespace-only arguments are not passed to the process.
        if (!string.IsNullOrWhiteSpace(arguments))
        {
            psi.Arguments = arguments;
        }

        return Process.Start(psi);
    }
}
