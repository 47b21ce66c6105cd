/*
 * Holds a client update's outcome: status flags, resulting version, file paths and an optional
 * error message.
 */
namespace Gallaro.Core.Models;

public class ClientUpdateResult
{
    public bool Success { get; set; }

    public bool IsUpdated { get; set; }

    public bool AlreadyUpToDate { get; set; }

    public string? Version { get; set; }

    public string JarPath { get; set; } = string.Empty;

    public string PatchInfoPath { get; set; } = string.Empty;

    public string? ErrorMessage { get; set; }
}
