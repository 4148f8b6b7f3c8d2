namespace SolvaDor.Client.App.Views;

/// <summary>The home(s) pane; its logic is what is bound to it.</summary>
public partial class DashboardView : System.Windows.Controls.UserControl
{
	public DashboardView()
	{
		// The markup defines the pane; no code-behind logic.
		InitializeComponent();
	}
}
