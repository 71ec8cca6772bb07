using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;

namespace NorleLin.UI;

/// <summary>
/// Fenêtre principale (WinUI 3). Les contrôles <c>x:Name</c> déclarés dans
/// <c>MainWindow.xaml</c> (Navigation, ContentFrame…) sont exposés comme champs
/// par le générateur de code XAML.
/// </summary>
public sealed partial class MainWindow : Window
{
    private const int DefaultWidth = 1180;
    private const int DefaultHeight = 800;

    /// <summary>Clé de navigation (Tag) → type de page cible.</summary>
    private static readonly Dictionary<string, Type> Pages = new(StringComparer.Ordinal)
    {
        ["Home"] = typeof(Views.HomePage),
        ["QuickScan"] = typeof(Views.QuickScanPage),
        ["Cleaning"] = typeof(Views.CleaningPage),
        ["Optimization"] = typeof(Views.OptimizationPage),
        ["Drivers"] = typeof(Views.DriversPage),
        ["Storage"] = typeof(Views.StoragePage),
        ["Repair"] = typeof(Views.RepairPage),
        ["Organizer"] = typeof(Views.OrganizerPage),
        ["Tools"] = typeof(Views.ToolsPage),
        ["Browsers"] = typeof(Views.BrowsersPage),
        ["Settings"] = typeof(Views.SettingsPage),
    };

    public MainWindow()
    {
        InitializeComponent();
        Title = "NorleLin";

        // The title bar must be configured after InitializeComponent, because AppTitleBar is only
        // assigned by the generated code once the XAML is loaded.
        ConfigureTitleBar();
        ConfigureAppWindow();

        // Page d'accueil sélectionnée par défaut.
        Navigation.SelectedItem = Navigation.MenuItems
            .OfType<NavigationViewItem>()
            .First(item => (string?)item.Tag == "Home");
    }

    private void ConfigureTitleBar()
    {
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr hwnd);

    private void ConfigureAppWindow()
    {
        var hwnd = WindowNative.GetWindowHandle(this);
        var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(
            Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hwnd));

        var iconPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Renvino.ico");
        if (System.IO.File.Exists(iconPath))
        {
            appWindow.SetIcon(iconPath);
        }

        // Taille en pixels physiques, ajustée au DPI pour conserver une taille logique constante.
        var scale = GetDpiForWindow(hwnd) / 96.0;
        var width = (int)(DefaultWidth * scale);
        var height = (int)(DefaultHeight * scale);

        // Taille réduite si elle dépasse la zone de travail disponible.
        var workArea = Microsoft.UI.Windowing.DisplayArea.GetFromWindowId(
            appWindow.Id, Microsoft.UI.Windowing.DisplayAreaFallback.Primary).WorkArea;
        width = Math.Min(width, workArea.Width);
        height = Math.Min(height, workArea.Height);

        // Centres the window in the work area. A 1920-wide area holding a 1770-wide window puts X
        // at workArea.X + 75.
        appWindow.MoveAndResize(new Windows.Graphics.RectInt32(
            workArea.X + (workArea.Width - width) / 2,
            workArea.Y + (workArea.Height - height) / 2,
            width,
            height));
    }

    /// <summary>
    /// Sélectionne un élément de menu par son libellé.
    /// Sans effet si le libellé ne correspond à aucun élément.
    /// </summary>
    public void NavigateTo(string label)
    {
        var item = Navigation.MenuItems
            .OfType<NavigationViewItem>()
            .FirstOrDefault(i => string.Equals(i.Content as string, label, StringComparison.Ordinal));
        if (item is not null)
        {
            Navigation.SelectedItem = item;
        }
    }

    private void OnNavigationSelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // The built-in Settings item has no Tag from MenuItems, so it is mapped by hand to the
        // "Settings" key in Pages.
        var tag = (args.IsSettingsSelected
            ? "Settings"
            : (args.SelectedItemContainer as NavigationViewItem)?.Tag) as string;

        // A Tag that is not a key in Pages leaves the current page displayed unchanged.
        if (tag is null || !Pages.TryGetValue(tag, out var pageType))
        {
            return;
        }

        var title = args.IsSettingsSelected
            ? "Paramètres"
            : (args.SelectedItemContainer as NavigationViewItem)?.Content as string ?? tag;

        // The title is passed as the navigation parameter, so pages receive the menu label, or the
        // tag as a fallback.
        ContentFrame.Navigate(pageType, title, new EntranceNavigationTransitionInfo());
    }
}
