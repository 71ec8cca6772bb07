/*
 * Code-behind for a WinUI page that browses folders and files and offers an automatic tidy-up. The
 * view model is taken from the app's service container and is the one piece of state every handler
 * shares. Navigation, address-bar and tap events go straight to view-model commands. Apply,
 * create, rename and move first open a dialog built in code to confirm or collect input, then call
 * the view model only on the primary button.
 */
using CommunityToolkit.Mvvm.Input;
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using WinRT.Interop;

namespace NorleLin.UI.Views;

/// <summary>
/// Explorateur de fichiers et de dossiers avec rangement automatique.
/// </summary>
public sealed partial class OrganizerPage : Page
{
    /// <summary>
    /// Set once in the constructor and never replaced, so all handlers act on the same instance.
    /// </summary>
    public OrganizerViewModel ViewModel { get; }

    public OrganizerPage()
    {
        // Assigned before InitializeComponent so the property already holds the instance when the
        // page's markup is loaded.
        ViewModel = App.Current.Services.GetRequiredService<OrganizerViewModel>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Runs on every navigation to the page, so the start locations are reloaded each time it
        // is shown.
        ViewModel.LoadStartLocationsCommand.Execute(null);
    }

    /// <summary>Entrée dans la barre d'adresse = aller à ce chemin.</summary>
    private void OnPathKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Only Enter reacts; other keys are left to the text box, and the sender's text is not
        // passed, as the command takes null.
        if (e.Key == VirtualKey.Enter)
        {
            ViewModel.OpenTypedPathCommand.Execute(null);
        }
    }

    private async void OnBrowseAsync(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.ComputerFolder,
            FileTypeFilter = { "*" }
        };
        // A picker in a desktop WinUI app must be tied to a window handle before it is shown, or
        // the pick call fails.
        InitializeWithWindow.Initialize(picker, App.Current.MainWindowHandle);

        var folder = await picker.PickSingleFolderAsync();
        // A null folder means the user cancelled, so nothing is opened.
        if (folder is not null)
        {
            await ViewModel.OpenCommand.ExecuteAsync(folder.Path);
        }
    }

    private void OnLocationTapped(object sender, TappedRoutedEventArgs e)
    {
        // The tapped element's DataContext is the bound item; any other item type is ignored
        // without error.
        if (sender is FrameworkElement el && el.DataContext is ExplorerFolderViewModel folder)
        {
            ViewModel.OpenCommand.Execute(folder.Path);
        }
    }

    private void OnFolderDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is ExplorerFolderViewModel folder)
        {
            ViewModel.OpenCommand.Execute(folder.Path);
        }
    }

    private void OnBreadcrumbClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement el && el.DataContext is BreadcrumbViewModel crumb)
        {
            ViewModel.OpenCommand.Execute(crumb.Path);
        }
    }

    private void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        // Selection-dependent state is rebuilt in the view model on each change, not tracked here.
        ViewModel.RecomputeSelection();
    }

    private async void OnApplySuggestionAsync(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Appliquer le rangement proposé",
            Content = ViewModel.SuggestionSummary + " seront déplacés dans des sous-dossiers de ce même dossier."
                      + Environment.NewLine + Environment.NewLine
                      + "Aucun fichier ne sera supprimé, et l'opération pourra être annulée.",
            PrimaryButtonText = "Ranger",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };

        // Close is the default button, so pressing Enter cancels; only an explicit Ranger click
        // applies the suggestion.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.ApplySuggestionCommand.ExecuteAsync(null);
        }
    }

    private async void OnCreateFolderAsync(object sender, RoutedEventArgs e)
    {
        // Input is capped at 200 characters and passed as typed; the result of CreateFolderAsync
        // is discarded.
        var box = new TextBox { PlaceholderText = "Exemple : Factures 2026", MaxLength = 200 };
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Nouvelle catégorie",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock
                    {
                        Text = "Un dossier portant ce nom sera créé ici. Vous pourrez y déplacer ce que vous voulez.",
                        TextWrapping = TextWrapping.Wrap
                    },
                    box
                }
            },
            PrimaryButtonText = "Créer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            _ = await ViewModel.CreateFolderAsync(box.Text);
        }
    }

    private async void OnRenameAsync(object sender, RoutedEventArgs e)
    {
        var selected = ViewModel.SelectedPaths();
        // Renaming needs exactly one item: with zero or several selected, a message is shown and
        // nothing changes.
        if (selected.Count != 1)
        {
            await ShowMessageAsync("Renommer", "Sélectionnez un seul élément à renommer.");
            return;
        }

        // Only the last path segment is edited, e.g. a selected path ending in a.txt shows
        // "a.txt"; it is preselected so typing replaces it.
        var current = System.IO.Path.GetFileName(selected[0]);
        var box = new TextBox { Text = current, MaxLength = 200 };
        box.SelectAll();

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = "Renommer",
            Content = box,
            PrimaryButtonText = "Renommer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Primary
        };

        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            _ = await ViewModel.RenameAsync(selected[0], box.Text);
        }
    }

    private async void OnMoveAsync(object sender, RoutedEventArgs e)
    {
        var selected = ViewModel.SelectedPaths();
        // Destinations are selectable folders that are not themselves selected, so a selected
        // folder is never offered as its own target.
        var destinations = ViewModel.Folders
            .Where(f => f.IsSelectable && !f.IsSelected)
            .ToList();

        if (destinations.Count == 0)
        {
            await ShowMessageAsync("Déplacer",
                "Ce dossier ne contient aucun sous-dossier où ranger. Créez d'abord une catégorie.");
            return;
        }

        var list = new ListView
        {
            ItemsSource = destinations.Select(f => f.Name).ToList(),
            SelectionMode = ListViewSelectionMode.Single,
            MaxHeight = 260
        };

        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = $"Déplacer {selected.Count} élément(s) vers",
            Content = list,
            PrimaryButtonText = "Déplacer",
            CloseButtonText = "Annuler",
            DefaultButton = ContentDialogButton.Close
        };

        // Pressing Déplacer with no row chosen leaves SelectedIndex at -1, so nothing moves.
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && list.SelectedIndex >= 0)
        {
            await ViewModel.MoveSelectionAsync(destinations[list.SelectedIndex].Path);
        }
    }

    /// <summary>
    /// One-button dialog used for refusals; XamlRoot places it on this page's tree.
    /// </summary>
    private async Task ShowMessageAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            Content = message,
            CloseButtonText = "Fermer"
        };
        await dialog.ShowAsync();
    }
}
