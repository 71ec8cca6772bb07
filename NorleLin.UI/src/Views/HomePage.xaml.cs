using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace NorleLin.UI.Views;

public sealed partial class HomePage : Page
{
    public HomeViewModel ViewModel { get; }

    public HomePage()
    {
        // Assigned before InitializeComponent so x:Bind paths never read a null ViewModel.
        ViewModel = App.Current.Services.GetRequiredService<HomeViewModel>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Each visit refreshes the verdict and resumes the live figures.
        ViewModel.RefreshCommand.Execute(null);
        ViewModel.StartMonitoring();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        // The figures are not sampled while another page is shown.
        ViewModel.StopMonitoring();
        base.OnNavigatedFrom(e);
    }
}
