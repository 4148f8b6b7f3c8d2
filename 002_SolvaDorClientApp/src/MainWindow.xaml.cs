/*
 * Main window; it only loads its markup, and App sets a MainViewModel as its DataContext.
 */
namespace SolvaDor.Client.App;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow()
    {
        // Without this call the window shows none of its XAML content.
        InitializeComponent();
    }
}
