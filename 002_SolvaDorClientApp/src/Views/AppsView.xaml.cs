namespace SolvaDor.Client.App.Views;

/// <summary>The Apps pane; its logic is the list that is its DataContext.</summary>
public partial class AppsView : System.Windows.Controls.UserControl
{
	public AppsView()
	{
		// The markup defines the pane; no code-behind logic.
		InitializeComponent();
	}
}
