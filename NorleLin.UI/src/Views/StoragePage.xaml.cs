/*
 * Page whose view model comes from the app's service container on construction, before its XAML
 * content loads.
 */
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace NorleLin.UI.Views;

public sealed partial class StoragePage : Page
{
    public StorageViewModel ViewModel { get; }

    public StoragePage()
    {
        // GetRequiredService throws if StorageViewModel is not registered, rather than returning
        // null.
        ViewModel = App.Current.Services.GetRequiredService<StorageViewModel>();
        InitializeComponent();
    }
} 
