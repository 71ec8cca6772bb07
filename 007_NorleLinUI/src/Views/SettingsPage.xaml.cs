using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace NorleLin.UI.Views;

public sealed partial class SettingsPage : Page
{
    public SettingsViewModel ViewModel { get; }

    public SettingsPage()
    {
        // Assigned before InitializeComponent so x:Bind paths never read a null ViewModel.
        ViewModel = App.Current.Services.GetRequiredService<SettingsViewModel>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        ViewModel.RefreshHistoryCommand.Execute(null);
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // The theme applies to the whole window through its root content.
        ViewModel.SelectedTheme = ((ComboBox)sender).SelectedIndex;
        if (App.Current.MainWindow?.Content is FrameworkElement root)
        {
            ViewModel.ApplyTheme(root);
        }
    }
}
