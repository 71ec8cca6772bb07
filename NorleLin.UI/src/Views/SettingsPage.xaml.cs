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

        // The view model is new at each visit: it starts from the theme the window already has,
        // so the list's first selection does not reset it.
        ViewModel.SelectedTheme = (App.Current.MainWindow?.Content as FrameworkElement)?.RequestedTheme switch
        {
            ElementTheme.Light => 1,
            ElementTheme.Dark => 2,
            _ => 0,
        };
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
