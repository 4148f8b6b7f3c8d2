/*
 * Shows the main window bound to a host view model, then refreshes that model once at startup and
 * again every two seconds until the app exits.
 */
using SolvaDor.Host.App.ViewModels; using SolvaDor.Host.Core; using SolvaDor.UI; using System.Windows; namespace SolvaDor.Host.App;
public partial class App:Application{
private System.Windows.Threading.DispatcherTimer timer;
protected override void OnStartup(StartupEventArgs e){base.OnStartup(e);var vm=new HostMainViewModel(new HostProxy(),new DialogService(),null);
var w=new MainWindow{DataContext=vm};MainWindow=w;w.Show();
timer=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
timer.Tick+=async(_,_)=>await vm.RefreshAsync();timer.Start();vm.RefreshAsync();}
/// <summary>
/// Halts the two-second refresh ticks before the application shuts down.
/// </summary>
protected override void OnExit(ExitEventArgs e){timer?.Stop();base.OnExit(e);}}
