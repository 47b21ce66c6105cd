/*
 * Initializes the pre-launcher's main view model with nothing installed. The test then checks that
 * the workflow settles in its error state: not busy, and offering no launch anyway.
 */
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
}
