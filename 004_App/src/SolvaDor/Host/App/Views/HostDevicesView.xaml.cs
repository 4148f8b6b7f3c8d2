/*
 * Code-behind for the devices view; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SolvaDor.Host.App.Views;

public partial class HostDevicesView : UserControl
{
    public HostDevicesView() => InitializeComponent();
}
