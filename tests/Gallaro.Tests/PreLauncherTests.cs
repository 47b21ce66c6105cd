using Gallaro.Core.Services;
using Gallaro.PreLauncher.ViewModels;

namespace Gallaro.Tests;

public class PreLauncherTests
{
    [Fact]
    public async Task WithNothingInstalledAndNoCdnTheWorkflowEndsInTheErrorView()
    {
        var viewModel = new MainViewModel();

        await viewModel.InitializeAsync();

        Assert.True(viewModel.HasError);
        Assert.Contains("launcher não está instalado", viewModel.ErrorMessage);
        Assert.False(viewModel.CanLaunchAnyway);
        Assert.False(viewModel.IsBusy);
    }

    [Fact]
    public async Task WithALauncherOnDiskAndNoCdnOnlyADevBuildSaysItIsADevEnvironment()
    {
        var launcher = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "launcher"));
        // Not a program, so the workflow ends in the error view instead of starting it and closing.
        File.WriteAllText(Path.Combine(launcher.FullName, PlatformService.GetExecutableFileName("Gallaro.Launcher")), "not a program");
        try
        {
            var viewModel = new MainViewModel();
            var statuses = new List<string>();
            viewModel.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(MainViewModel.StatusMessage)) statuses.Add(viewModel.StatusMessage);
            };

            await viewModel.InitializeAsync();

            Assert.Equal(viewModel.IsDevMode, statuses.Contains("Ambiente Dev: Launcher local detectado"));
            Assert.Contains("Erro ao abrir o launcher", viewModel.ErrorMessage);
        }
        finally
        {
            launcher.Delete(recursive: true);
        }
    }
}
