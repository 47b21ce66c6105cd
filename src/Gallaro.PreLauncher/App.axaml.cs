/*
 * Loads the XAML and, for a desktop lifetime only, creates the main window with a new
 * MainViewModel as its data context, whose InitializeAsync is awaited from the Opened handler. Any
 * other lifetime gets no window and no view model.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Gallaro.PreLauncher.ViewModels;

namespace Gallaro.PreLauncher;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainViewModel();
            var window = new MainWindow { DataContext = viewModel };
            // The update workflow starts once the window is shown.
            window.Opened += async (_, _) => await viewModel.InitializeAsync();
            desktop.MainWindow = window;
        }
        base.OnFrameworkInitializationCompleted();
    }
}
