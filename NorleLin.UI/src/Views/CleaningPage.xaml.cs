/*
 * Resolves CleaningViewModel from the app's service provider before loading the markup; that view
 * model carries all the page's behaviour.
 */
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml.Controls;

namespace NorleLin.UI.Views;

public sealed partial class CleaningPage : Page
{
    public CleaningViewModel ViewModel { get; }

    public CleaningPage()
    {
        ViewModel = App.Current.Services.GetRequiredService<CleaningViewModel>();
        InitializeComponent();
    }
}
