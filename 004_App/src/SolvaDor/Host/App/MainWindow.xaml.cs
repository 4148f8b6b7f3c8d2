/*
 * Code-behind for the main window; only loads its XAML.
 */
using System.Windows;

namespace SolvaDor.Host.App;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
