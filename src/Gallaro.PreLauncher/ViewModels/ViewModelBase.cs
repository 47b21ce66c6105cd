using CommunityToolkit.Mvvm.ComponentModel;

namespace Gallaro.PreLauncher.ViewModels;

/// <summary>
/// Classe base para todos os ViewModels do pré-launcher.
/// Utiliza CommunityToolkit.Mvvm (source generators).
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}
