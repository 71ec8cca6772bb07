/*
 * Resolves BrowsersViewModel from the app's service provider. The delete button opens a
 * confirmation dialog showing the view model's summary, and CleanCommand runs only if the user
 * chooses "Supprimer".
 */
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorleLin.UI.Views;

public sealed partial class BrowsersPage : Page
{
    public BrowsersViewModel ViewModel { get; }

    public BrowsersPage()
    {
        // The view model is assigned before InitializeComponent, so it is already set when the
        // markup loads.
        ViewModel = App.Current.Services.GetRequiredService<BrowsersViewModel>();
        InitializeComponent();
    }

    private async void OnCleanAsync(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels rather than deleting.
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Supprimer les données de navigation",
            Content = new ScrollViewer { Content = new TextBlock { Text = ViewModel.BuildConfirmationSummary(), TextWrapping = TextWrapping.Wrap } },
            PrimaryButtonText = "Supprimer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            // Any other result, such as Annuler or a dismissal, deletes nothing.
            await ViewModel.CleanCommand.ExecuteAsync(null);
        }
    }
}
