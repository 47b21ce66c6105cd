/*
 * Drives the pre-launcher window. On start it checks for a newer launcher release, downloads and
 * installs it when an asset matches, then starts the launcher executable on disk and closes
 * itself. The constructor creates the one UpdateManager and sets the version badge from the
 * locally installed version. InitializeAsync or RetryAsync then run the workflow, which writes
 * status, progress and error state into observable properties that the view binds to. A launcher
 * already on disk takes precedence over any check or install failure, so errors are shown only
 * when nothing is installed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Gallaro.Core.Models;
using Gallaro.Core.Services;

namespace Gallaro.PreLauncher.ViewModels;

/// <summary>
/// ViewModel principal do pré-launcher.
/// Lida com a verificação de atualizações e execução automática do launcher.
/// </summary>
public partial class MainViewModel : ViewModelBase
{
    private readonly UpdateManager _updateManager;
    /// <summary>
    /// Replaced on every workflow run and cancelled by Exit; cancelling the previous source makes
    /// that run's pending Task.Delay calls end in the OperationCanceledException catch.
    /// </summary>
    private CancellationTokenSource? _cts;

    // ==================== PROPRIEDADES OBSERVÁVEIS ====================

    [ObservableProperty] private string _statusMessage = "Iniciando verificação...";
    [ObservableProperty] private string _subStatusMessage = "Aguarde enquanto verificamos a versão mais recente";
    [ObservableProperty] private string _detailMessage = string.Empty;
    [ObservableProperty] private double _progressPercentage;
    [ObservableProperty] private bool _isIndeterminate = true;

    [ObservableProperty] private bool _hasError;
    [ObservableProperty] private string _errorMessage = string.Empty;
    [ObservableProperty] private bool _canLaunchAnyway;
    [ObservableProperty] private bool _isBusy = true;

    [ObservableProperty] private string _versionBadge = "v0.0.0";
    /// <summary>
    /// IsDevMode and PlatformBadge are computed properties and raise no change notification.
    /// </summary>
    public bool IsDevMode => _updateManager.IsDevelopmentEnvironment;
    public string PlatformBadge => IsDevMode
        ? $"{PlatformService.PlatformRid.ToUpperInvariant()} [DEV]"
        : PlatformService.PlatformRid.ToUpperInvariant();

    public MainViewModel()
    {
        _updateManager = new UpdateManager();
        
        // Inicializa a versão exibida com base no que está instalado localmente
        var installedVersion = VersionService.GetCurrentInstalledVersion(
            _updateManager.EffectiveLauncherDirectory, 
            _updateManager.Config.ExecutableBaseName);
        
        // "0.0.0" stands for no readable installed version: a dev environment with the launcher on
        // disk shows "Dev Build", any other case shows "Instalação inicial", and an installed
        // "1.2.3" shows "v1.2.3".
        VersionBadge = installedVersion == "0.0.0" 
            ? (_updateManager.IsDevelopmentEnvironment && _updateManager.IsLauncherInstalled ? "Dev Build" : "Instalação inicial") 
            : $"v{installedVersion}";
    }

    /// <summary>
    /// Inicializa e dispara o fluxo de atualização assíncrono.
    /// </summary>
    public async Task InitializeAsync()
    {
        await RunUpdateWorkflowAsync();
    }

    // ==================== COMANDOS ====================

    [RelayCommand]
    public async Task RetryAsync()
    {
        // The workflow resets HasError itself, but ErrorMessage is cleared only here, so the old
        // message is removed before the new run.
        HasError = false;
        ErrorMessage = string.Empty;
        await RunUpdateWorkflowAsync();
    }

    [RelayCommand]
    public void LaunchAnyway()
    {
        TryLaunchApp();
    }

    [RelayCommand]
    public void Exit()
    {
        // Stops an in-flight run, such as a pending delay before launch, so it cannot start the
        // launcher while the app shuts down.
        _cts?.Cancel();
        CloseApplication();
    }

    // ==================== LÓGICA DE ATUALIZAÇÃO ====================

    private async Task RunUpdateWorkflowAsync()
    {
        // Cancels any run still in progress so that two runs do not write to the same properties
        // at once.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        IsBusy = true;
        HasError = false;
        // The "launch anyway" option is available for the whole run whenever an installed launcher
        // exists, not only after an error.
        CanLaunchAnyway = _updateManager.IsLauncherInstalled;

        // Estado inicial
        IsIndeterminate = true;
        ProgressPercentage = 0;
        DetailMessage = string.Empty;
        StatusMessage = "Verificando atualizações...";
        SubStatusMessage = "Conectando ao servidor de atualizações...";

        try
        {
            var checkResult = await _updateManager.CheckForUpdateAsync(ct);

            // Se não for possível verificar o update (ex: sem internet, repositório bloqueado, pasta de CDN
            // configurada mas inválida, etc) MAS o launcher já está em disco, siga para a abertura normal.
            // "Erro de atualização" jamais pode impedir o usuário de abrir o launcher que já está em sua máquina.
            if (checkResult.Release == null || checkResult.HasError)
            {
                // The 600 ms pause uses ct, so an Exit during it lands in the cancellation catch
                // and nothing is launched.
                if (_updateManager.IsLauncherInstalled)
                {
                    StatusMessage = IsDevMode ? "Ambiente Dev: Launcher local detectado" : "Aviso na verificação";
                    SubStatusMessage = IsDevMode ? "Executando binários da compilação do projeto..." : "Iniciando a versão instalada localmente...";
                    IsIndeterminate = false;
                    ProgressPercentage = 100;
                    await Task.Delay(600, ct);
                    TryLaunchApp();
                    return;
                }
                // Caso não haja launcher em disco (primeiro uso sem internett), então aí, erro real.
            }


            // Reached with an error only when nothing is installed. A null Release without
            // HasError is not caught here and falls through to the checks below.
            if (checkResult.HasError && !_updateManager.IsLauncherInstalled)
            {
                ShowError($"Erro ao verificar atualizações: {checkResult.ErrorMessage}");
                return;
            }

            // If an update is available but no asset matched, the else branch reports up to date
            // and launches whatever is installed.
            if (checkResult.IsUpdateAvailable && checkResult.MatchedAsset != null)
            {
                StatusMessage = $"Atualização encontrada: {checkResult.LatestVersion}";
                SubStatusMessage = $"Preparando download de {checkResult.MatchedAsset.Name}...";
                IsIndeterminate = false;

                // Progress<T> posts each report to the synchronization context captured at
                // construction, so when the workflow starts on the UI thread these property writes
                // run there.
                var progress = new Progress<UpdateProgressReport>(report =>
                {
                    // Stages not listed keep the current StatusMessage unchanged.
                    StatusMessage = report.Stage switch
                    {
                        UpdateStage.Downloading => $"Baixando atualização ({report.Percentage:F0}%)...",
                        UpdateStage.Extracting => "Instalando arquivos...",
                        UpdateStage.Completed => "Atualização instalada com sucesso!",
                        _ => StatusMessage
                    };
                    SubStatusMessage = report.Message;
                    ProgressPercentage = report.Percentage;
                    // Extracting reports no meaningful percentage, so the bar switches to
                    // indeterminate for that stage only.
                    IsIndeterminate = report.Stage == UpdateStage.Extracting;

                    if (report.Stage == UpdateStage.Downloading)
                    {
                        // Transfer size and speed are shown only while downloading; every other
                        // stage clears the detail line.
                        DetailMessage = $"{report.ProgressFormatted} • {report.SpeedFormatted}";
                    }
                    else
                    {
                        DetailMessage = string.Empty;
                    }
                });

                await _updateManager.DownloadAndInstallAsync(
                    checkResult.MatchedAsset,
                    checkResult.LatestVersion,
                    progress,
                    ct);

                // The badge changes only after DownloadAndInstallAsync returns without throwing; a
                // failure goes to the general catch instead.
                VersionBadge = $"v{checkResult.LatestVersion}";
            }
            else
            {
                StatusMessage = "Launcher atualizado!";
                SubStatusMessage = "Nenhuma atualização pendente.";
                IsIndeterminate = false;
                ProgressPercentage = 100;
            }

            // A short pause keeps the final status visible before launching, and it can be
            // cancelled through ct.
            await Task.Delay(600, ct);
            TryLaunchApp();
        }
        catch (OperationCanceledException)
        {
            // Cancelado pelo usuário ou ao fechar
        }
        catch (Exception ex)
        {
            // Any failure, including one during download or install, still opens an existing
            // installation rather than blocking the user.
            if (_updateManager.IsLauncherInstalled)
            {
                StatusMessage = "Aviso na verificação";
                SubStatusMessage = "Iniciando a versão instalada localmente...";
                await Task.Delay(800, CancellationToken.None); // CancellationToken.None pois o ct original pode ter sido cancelado
                TryLaunchApp();
            }
            else
            {
                ShowError($"Falha na atualização: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Tenta iniciar o executável do launcher principal e fechar o pré-launcher.
    /// </summary>
    private void TryLaunchApp()
    {
        try
        {
            StatusMessage = "Iniciando Gallaro Launcher...";
            SubStatusMessage = "Aguarde enquanto a aplicação é carregada...";
            IsIndeterminate = true;

            // Every success path also ends here, so a first run that installed nothing becomes a
            // visible error instead of a failed launch.
            if (!_updateManager.IsLauncherInstalled)
            {
                ShowError("O executável do launcher não foi encontrado. Verifique sua conexão e tente novamente.");
                return;
            }

            // If this throws, the catch shows the error and the pre-launcher stays open with its
            // retry and launch-anyway options.
            ProcessLauncher.Launch(_updateManager.LauncherExecutablePath);

            // Dá um pequeno tempo para o processo iniciar de fato antes de fechar
            _ = Task.Run(async () =>
            {
                // The delay runs on a thread-pool thread, so the shutdown is sent back through the
                // UI dispatcher.
                await Task.Delay(800);
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(CloseApplication);
            });
        }
        catch (Exception ex)
        {
            ShowError($"Erro ao abrir o launcher: {ex.Message}");
        }
    }

    private void ShowError(string message)
    {
        // This is the only place in the file that sets IsBusy to false; a successful launch keeps
        // it true until the app closes.
        IsBusy = false;
        HasError = true;
        ErrorMessage = message;

        StatusMessage = "Ops! Algo deu errado.";
        SubStatusMessage = "Não foi possível concluir a inicialização automática.";
        DetailMessage = string.Empty;
        IsIndeterminate = false;
        // This is recomputed because an install may have changed what is on disk during the run.
        CanLaunchAnyway = _updateManager.IsLauncherInstalled;
    }

    private static void CloseApplication()
    {
        // Uses the desktop lifetime's orderly shutdown when one exists; without one, the process
        // exits directly with code 0.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }
        else
        {
            Environment.Exit(0);
        }
    }
}
