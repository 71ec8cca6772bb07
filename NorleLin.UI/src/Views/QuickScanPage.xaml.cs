/*
 * Shows quick-scan findings from a container-resolved view model, and a finding's button sends the
 * main window to that finding's target page.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorleLin.UI.ViewModels;

namespace NorleLin.UI.Views;

public sealed partial class QuickScanPage : Page
{
    public QuickScanPage()
    {
        ViewModel = App.Current.Services.GetRequiredService<QuickScanViewModel>();
        InitializeComponent();
    }

    public QuickScanViewModel ViewModel { get; }

    private void OnOpenTarget(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Does nothing unless the sender is a button bound to a finding and the app's main window
        // is a MainWindow.
        if (sender is Button button && button.DataContext is QuickScanFindingViewModel finding && App.Current.MainWindow is MainWindow mainWindow)
        {
            mainWindow.NavigateTo(finding.TargetPage);
        }
    }
}
