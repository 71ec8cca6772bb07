/*
 * Page that takes its view model from the app's service container, runs a scan on every navigation
 * to it, and passes a clicked row button's driver view model to the support-page command.
 */
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace NorleLin.UI.Views;

public sealed partial class DriversPage : Page
{
    public DriversViewModel ViewModel { get; }

    public DriversPage()
    {
        // Set before InitializeComponent, so bindings to ViewModel find it; GetRequiredService
        // throws if it isn't registered.
        ViewModel = App.Current.Services.GetRequiredService<DriversViewModel>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        ViewModel.ScanCommand.Execute(null);
    }

    private void OnOpenSupportPage(object sender, RoutedEventArgs e)
    {
        // Clicks from buttons whose DataContext isn't a DriverViewModel are ignored.
        if (sender is Button btn && btn.DataContext is DriverViewModel vm)
        {
            ViewModel.OpenSupportPageCommand.Execute(vm);
        }
    }
}
