using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Gallaro.Core.Models;

namespace Gallaro.Core.Services;

/// <summary>
/// Serviço utilitário central responsável por detectar o sistema operacional, identificador
/// de hardware (RID), nomenclatura de binários em diferentes sistemas, bem como permissões.
/// </summary>
public static class PlatformService
{
    /// <summary>
    /// Verifica se o sistema atual é Windows.
    /// </summary>
    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// Verifica se o sistema atual é Linux.
    /// </summary>
    public static bool IsLinux => RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

    /// <summary>
    /// Verifica se o sistema atual é macOS.
    /// </summary>
    public static bool IsMacOS => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);

    /// <summary>
    /// Retorna a arquitetura de hardware do processo em formato padrão string minúsculo.
    /// Ex: "x64", "arm64", "x86", "arm".
    /// </summary>
    public static string Architecture
    {
        get
        {
            var arch = RuntimeInformation.ProcessArchitecture;
            // Any unlisted architecture is reported as x64, so callers never receive an unknown
            // value.
            return arch switch
            {
                System.Runtime.InteropServices.Architecture.Arm64 => "arm64",
                System.Runtime.InteropServices.Architecture.X64 => "x64",
                System.Runtime.InteropServices.Architecture.X86 => "x86",
                System.Runtime.InteropServices.Architecture.Arm => "arm",
                _ => "x64" // Default de segurança
            };
        }
    }

    /// <summary>
    /// Identificador do Runtime (Runtime Identifier) compatível com .NET RID.
    /// Ex: "win-x64", "osx-arm64", "linux-x64".
    /// </summary>
    public static string PlatformRid
    {
        get
        {
            // An OS other than the three supported ones yields "unknown", which FindMatchingAsset
            // then tries as a name substring.
            if (!IsWindows && !IsLinux && !IsMacOS)
            {
                return "unknown";
            }

            var osPrefix = IsWindows ? "win" : (IsLinux ? "linux" : "osx");
            return $"{osPrefix}-{Architecture}";
        }
    }

    /// <summary>
    /// Formata o nome do executável multiplataforma, injetando o sufixo de extensão
    /// ".exe" no Windows e mantendo a extensão nativa em Linux/macOS.
    /// </summary>
    public static string GetExecutableFileName(string baseName)
    {
        return IsWindows ? $"{baseName}.exe" : baseName;
    }

    /// <summary>
    /// Realiza o chmod do executável baixado em Linux e macOS para conferir as permissões 755.
    /// </summary>
    public static void EnsureExecutablePermissions(string filePath)
    {
        // Nothing is done on Windows or when the file is missing, so callers can pass any path.
        if (OperatingSystem.IsWindows() || !File.Exists(filePath))
        {
            return;
        }

        try
        {
             if (OperatingSystem.IsLinux() || OperatingSystem.IsMacOS())
             {
                 // Usar nativo no .NET Core / .NET 5+
                 var fileModes = UnixFileMode.OtherExecute | UnixFileMode.OtherRead |
                                 UnixFileMode.GroupExecute | UnixFileMode.GroupRead |
                                 UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead;
                 // The mode is 755: rwx for the owner and r-x for group and others.
                 File.SetUnixFileMode(filePath, fileModes);
             }
        }
        catch
        {
            // Fallback para o comando chmod brutal caso os métodos nativos falhem
            try
            {
                // This is used only when SetUnixFileMode throws. It adds only the execute bit and
                // waits at most 3 s, so a stuck chmod cannot block the caller.
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "chmod",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                psi.ArgumentList.Add("+x");
                psi.ArgumentList.Add(filePath);
                using var p = System.Diagnostics.Process.Start(psi);
                p?.WaitForExit(3000);
            }
            catch
            {
                // Discard
            }
        }
    }

    /// <summary>
    /// Busca dentre os assets disponíveis o pacote correspondente ao sistema e arquitetura atuais.
    /// </summary>
    public static ReleaseAsset? FindMatchingAsset(IEnumerable<ReleaseAsset> assets, string baseName)
    {
        // The enumerable is copied once so it is enumerated a single time and can be searched in
        // several passes.
        var assetList = new List<ReleaseAsset>(assets);
        if (assetList.Count == 0)
        {
            return null;
        }

        var currentRid = PlatformRid.ToLowerInvariant();

        // Prioridade 1: Match Exato do RID no nome do asset
        // The RID must not run on into a letter or digit, so "linux-arm" does not match "linux-arm64".
        var match = assetList.Find(a => Regex.IsMatch(a.Name, Regex.Escape(currentRid) + "(?![a-z0-9])", RegexOptions.IgnoreCase));
        if (match is not null)
        {
            return match;
        }

        // Prioridade 2: Match do OS (win/linux/osx) e arquitetura
        var osName = IsWindows ? "win" : (IsLinux ? "linux" : "osx");
        // The arch check is a substring too, so "x64" also matches names that merely contain it.
        var arch = Architecture.ToLowerInvariant();

        match = assetList.Find(a => a.Name.Contains(osName, StringComparison.OrdinalIgnoreCase) && a.Name.Contains(arch, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match;
        }

        // Prioridade 3: Match apenas do OS
        match = assetList.Find(a => a.Name.Contains(osName, StringComparison.OrdinalIgnoreCase));
        if (match is not null)
        {
            return match;
        }

        // Prioridade 4: Procurar pelo compactado padrão caso não haja pacotes multiplataforma nativos na árvore
        match = assetList.Find(a => a.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
                                    a.Name.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase));

        // With a non-empty list a result is always returned, falling back to the first asset even
        // when its platform does not match.
        return match ?? assetList[0];
    }
}
