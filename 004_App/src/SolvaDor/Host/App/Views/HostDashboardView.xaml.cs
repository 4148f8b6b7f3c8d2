/*
 * Code-behind for the dashboard and setup views; each only loads its XAML.
 */
using System.Windows.Controls;

namespace SolvaDor.Host.App.Views;

public partial class HostDashboardView : UserControl
{
    public HostDashboardView() => InitializeComponent();
}

public partial class HostSetupView : UserControl
{
    public HostSetupView() => InitializeComponent();
}
