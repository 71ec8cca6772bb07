/*
 * Resolves its view model from the app's service container and, when a button bound to a repair
 * operation is clicked, asks the user to confirm before running the view model's command with that
 * operation.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Extensions.DependencyInjection;
using NorleLin.UI.ViewModels;

namespace NorleLin.UI.Views;

public sealed partial class RepairPage : Page
{
    public RepairViewModel ViewModel { get; }

    public RepairPage()
    {
        // Resolved before InitializeComponent so the property is already set when the markup
        // loads; GetRequiredService throws if the type is not registered.
        ViewModel = App.Current.Services.GetRequiredService<RepairViewModel>();
        InitializeComponent();
    }

    private async void OnRunRequestedAsync(object sender, RoutedEventArgs e)
    {
        // Clicks from any other sender or data context are ignored.
        if (sender is not Button { DataContext: RepairOperationViewModel operation })
        {
            return;
        }

        string detail = $"{operation.Explanation}\n\nDurée : {operation.Duration}.";
        if (operation.RequiresReboot)
        {
            detail += "\n\nUn redémarrage sera nécessaire pour finaliser l'opération.";
        }

        detail += "\n\nWindows va demander votre accord administrateur.";

        ContentDialog dialog = new()
        {
            XamlRoot = XamlRoot,
            Title = operation.Title,
            Content = detail,
            PrimaryButtonText = "Lancer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };

        // Only the primary button runs the operation; cancelling or dismissing the dialog does
        // nothing.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.RunCommand.ExecuteAsync(operation);
        }
    }
}
