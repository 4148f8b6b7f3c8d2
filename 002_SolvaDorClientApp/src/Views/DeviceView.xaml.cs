namespace SolvaDor.Client.App.Views;

using System.Windows.Controls;

/// <summary>
///     <para>Represents the DeviceView.</para>
///     <para>Owns the UserControl state, rendering, and input wiring for this part of the interface.</para>
/// </summary>
public partial class DeviceView : UserControl
{
    /// <summary>
    ///     <para>Represents the DeviceView.</para>
    /// </summary>
    public DeviceView()
    {
        // Loads the device screen from its layout file; named elements stay null until this call
        // returns.
        this.InitializeComponent();
    }
}
