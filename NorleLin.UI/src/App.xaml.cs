using NorleLin.Core.Abstractions;
using NorleLin.Security;
using NorleLin.Services.Browsers;
using NorleLin.Services.Cleaning;
using NorleLin.UI.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using WinRT.Interop;
using WindowsApp = Microsoft.UI.Xaml.Application;
using WindowsWindow = Microsoft.UI.Xaml.Window;

namespace NorleLin.UI;

/// <summary>
/// Point d'entrée de l'application. Le fichier <c>Program.cs</c> (généré par le
/// compilateur XAML) appelle <c>Application.Start()</c>, ce qui nous fournit
/// le contexte WinRT.
/// </summary>
public partial class App : WindowsApp
{
    private WindowsWindow? _window;

    public App()
    {
        InitializeComponent();
        // The container is built once here, before OnLaunched creates the window, so pages and
        // view models resolving through App.Current.Services always find it ready.
        Services = ConfigureServices();
    }

    /// <summary>Conteneur d'injection de dépendances de l'application.</summary>
    public IServiceProvider Services { get; }

    /// <summary>
    /// The cast succeeds only because this class is the running Application; reading it before
    /// Application.Start has run gives no App to cast.
    /// </summary>
    public static new App Current => (App)WindowsApp.Current;

    /// <summary>Fenêtre WinUI 3, utile pour ancrer les dialogues système (sélecteur de fichiers…).</summary>
    public Microsoft.UI.Xaml.Window? MainWindow => _window;

    /// <summary>Handle HWND de la fenêtre principale WinUI 3.</summary>
    public nint MainWindowHandle => _window is null ? nint.Zero : WindowNative.GetWindowHandle(_window);

    private static IServiceProvider ConfigureServices()
    {
        var services = new ServiceCollection();
        services.AddLogging(builder => builder.AddDebug().SetMinimumLevel(LogLevel.Information));

        // Couche sécurité — implémentations concrètes (voir NorleLin.Security).
        services.AddSingleton<IPathSafetyGuard, PathSafetyGuard>();
        services.AddSingleton<IPrivilegeService, PrivilegeService>();
        services.AddSingleton<NorleLin.Security.FileAuditLog>();
        // IAuditLog and IHistoryReader both resolve to the single FileAuditLog instance, so
        // entries written through one are the same object read back through the other. Registering
        // either as its own type would create a second, separate instance.
        services.AddSingleton<IAuditLog>(sp => sp.GetRequiredService<NorleLin.Security.FileAuditLog>());
        services.AddSingleton<IHistoryReader>(sp => sp.GetRequiredService<NorleLin.Security.FileAuditLog>());

        // Services d'infrastructure du nettoyage — implémentations concrètes
        // (voir NorleLin.Services).
        foreach (var target in NorleLin.Services.Cleaning.WindowsCleaningTargets.CreateAll())
        {
            // Each cleaning target is registered as an already-built instance, so the container
            // hands out the same object every time and never disposes it itself.
            services.AddSingleton(target);
        }
        services.AddSingleton<ICleaningService, CleaningService>();
        services.AddSingleton<IBrowserDataCleaner, BrowserDataCleaner>();

        // Services diagnostic / performance — implémentations concrètes
        // (voir NorleLin.Diagnostics).
        services.AddSingleton<NorleLin.Diagnostics.DiskMediaTypeResolver>();
        services.AddSingleton<ISystemHealthProvider, NorleLin.Diagnostics.SystemHealthProvider>();
        services.AddSingleton<IPerformanceMonitor, NorleLin.Diagnostics.PerformanceMonitor>();
        services.AddSingleton<ISmartReader, NorleLin.Diagnostics.SmartReader>();
        services.AddSingleton<IBatteryReader, NorleLin.Diagnostics.BatteryReader>();
        services.AddSingleton<IBenchmarkService, NorleLin.Diagnostics.BenchmarkService>();
        services.AddSingleton<IReportExporter, NorleLin.Diagnostics.PdfReportExporter>();
        services.AddSingleton<IBiosReader, NorleLin.Diagnostics.BiosReader>();

        // Services d'optimisation système — implémentations concrètes
        // (voir NorleLin.Services.Optimization).
        services.AddSingleton<IStartupManager, NorleLin.Services.Optimization.StartupManager>();
        services.AddSingleton<IWindowsServiceInspector, NorleLin.Services.Optimization.WindowsServiceInspector>();
        services.AddSingleton<IInstalledAppsProvider, NorleLin.Services.Optimization.InstalledAppsProvider>();
        services.AddSingleton<IRestorePointService, NorleLin.Services.Optimization.RestorePointService>();

        // Stockage intelligent — implémentations concrètes (voir NorleLin.Storage).
        services.AddSingleton<IStorageAnalyzer, NorleLin.Storage.StorageAnalyzer>();
        services.AddSingleton<IDuplicateFinder, NorleLin.Storage.DuplicateFinder>();

        // Organisation intelligente des fichiers — implémentations concrètes
        // (voir NorleLin.FileOrganizer).
        services.AddSingleton<IFileClassifier, NorleLin.FileOrganizer.FileClassifier>();
        services.AddSingleton<NorleLin.FileOrganizer.UndoJournal>();
        services.AddSingleton<IFileOrganizerService, NorleLin.FileOrganizer.FileOrganizerService>();
        services.AddSingleton<IFileExplorerService, NorleLin.FileOrganizer.FileExplorerService>();

        // Scanner de pilotes — implémentation concrète (voir NorleLin.DriverScanner).
        services.AddSingleton<IDriverScannerService, NorleLin.DriverScanner.WmiDriverScanner>();

        // Réparation système — implémentation concrète (voir NorleLin.SystemRepair).
        services.AddSingleton<ISystemRepairService, NorleLin.SystemRepair.WindowsRepairService>();

        // Vérification de mises à jour — implémentation concrète (voir NorleLin.Update).
        services.AddHttpClient<IUpdateService, NorleLin.Update.GitHubUpdateService>(client =>
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd("NorleLin");
            client.Timeout = TimeSpan.FromSeconds(15);
        });

        // Only the home view model is a singleton and keeps its state across navigations; every
        // other view model is recreated on each resolution.
        services.AddSingleton<HomeViewModel>();
        services.AddTransient<CleaningViewModel>();
        services.AddTransient<StorageViewModel>();
        services.AddTransient<OrganizerViewModel>();
        services.AddTransient<OptimizationViewModel>();
        services.AddTransient<DriversViewModel>();
        services.AddTransient<RepairViewModel>();
        services.AddTransient<ToolsViewModel>();
        services.AddTransient<BrowsersViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<QuickScanViewModel>();

        // The provider is built once and never disposed, so singleton services live for the whole
        // process.
        return services.BuildServiceProvider();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        _window = new MainWindow();
        _window.Activate();
    }
}
