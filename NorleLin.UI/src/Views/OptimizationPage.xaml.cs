/*
 * Code-behind for the optimization page that gets its view model from the app's service container
 * and refreshes it on every navigation here. It passes a startup entry's switch changes to the
 * view model's toggle command.
 */
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace NorleLin.UI.Views
{
    /// <summary>
    /// OptimizationPage
    /// </summary>
    public sealed partial class OptimizationPage : Page
    {
        public OptimizationViewModel ViewModel { get; }

        public OptimizationPage()
        {
            ViewModel = App.Current.Services.GetRequiredService<OptimizationViewModel>();
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            ViewModel.RefreshCommand.Execute(null);
        }

        private async void OnStartupToggled(object sender, RoutedEventArgs e)
        {
            if (sender is not ToggleSwitch toggle || toggle.DataContext is not StartupEntryViewModel entry)
            {
                return;
            }

            // This skips the command when the switch already matches the entry, such as when the
            // line below sets IsOn itself.
            if (toggle.IsOn == entry.IsEnabled)
            {
                return;
            }

            await ViewModel.ToggleStartupCommand.ExecuteAsync(entry);
            // Sets the switch to the entry's state after the command, so it moves back if the
            // entry did not change.
            toggle.IsOn = entry.IsEnabled;
        }
    }
}
