/*
 * Resolves ToolsViewModel, refreshes it on each visit, and exports a PDF report to a path the user
 * picks in a save dialog.
 */
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using WinRT.Interop;

namespace NorleLin.UI.Views;

public sealed partial class ToolsPage : Page
{
    public ToolsViewModel ViewModel { get; }

    public ToolsPage()
    {
        ViewModel = App.Current.Services.GetRequiredService<ToolsViewModel>();
        InitializeComponent();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // This runs on every navigation to the page, not just the first.
        ViewModel.RefreshCommand.Execute(null);
    }

    private async void OnExportAsync(object sender, RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FileSavePicker
        {
            SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
            SuggestedFileName = $"Rapport système {DateTime.Now:yyyy-MM-dd}",
        };
        picker.FileTypeChoices.Add("Document PDF", [".pdf"]);
        // A desktop WinUI 3 picker needs its owner window handle.
        InitializeWithWindow.Initialize(picker, App.Current.MainWindowHandle);

        var file = await picker.PickSaveFileAsync();
        // A cancelled picker returns null, and nothing is exported.
        if (file is not null)
        {
            await ViewModel.ExportReportAsync(file.Path);
        }
    }
}
