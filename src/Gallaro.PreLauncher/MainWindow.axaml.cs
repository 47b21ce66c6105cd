/*
 * Code-behind that only loads the window's XAML layout.
 */
using Avalonia.Controls;

namespace Gallaro.PreLauncher;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
