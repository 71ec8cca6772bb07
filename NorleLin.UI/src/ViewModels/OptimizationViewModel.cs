/*
 * Backs a view that lists startup programs, Windows services and installed applications, and lets
 * the user toggle startup entries and create a restore point. RefreshAsync runs its four loads one
 * after another: startup entries, services, applications, then the system protection state. It
 * then summarises the counts in StatusMessage. IsBusy gates RefreshCommand and
 * CreateRestorePointCommand through IsIdle, so neither can start while either one runs;
 * ToggleStartupCommand is not gated. The two search strings reach the filterable collections
 * through the generated change hooks.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Gère les programmes au démarrage, les services et les applications installées.
/// </summary>
public sealed partial class OptimizationViewModel : ObservableObject
{
  private readonly IStartupManager _startupManager;
  private readonly IWindowsServiceInspector _serviceInspector;
  private readonly IInstalledAppsProvider _appsProvider;
  private readonly IRestorePointService _restorePoints;

  public OptimizationViewModel(IStartupManager startupManager, IWindowsServiceInspector serviceInspector,
    IInstalledAppsProvider appsProvider, IRestorePointService restorePoints)
  {
    // Every dependency is required, so a null argument fails at construction rather than at the
    // first command.
    _startupManager = startupManager ?? throw new ArgumentNullException(nameof(startupManager));
    _serviceInspector = serviceInspector ?? throw new ArgumentNullException(nameof(serviceInspector));
    _appsProvider = appsProvider ?? throw new ArgumentNullException(nameof(appsProvider));
    _restorePoints = restorePoints ?? throw new ArgumentNullException(nameof(restorePoints));
    StatusMessage = "Chargement…";
    RestorePointStatus = string.Empty;
    // The generated properties start as null, so assigning empty strings here also fires the
    // change hooks, which pass an empty filter to each collection.
    ServiceSearch = string.Empty;
    AppSearch = string.Empty;
  }

  /// <summary>Programmes au démarrage.</summary>
  public ObservableCollection<StartupEntryViewModel> StartupEntries { get; } = [];

  /// <summary>Services Windows.</summary>
  public FilterableCollection<ServiceViewModel> Services { get; } = new((service, needle) =>
    service.DisplayName.ToLowerInvariant().Contains(needle, StringComparison.Ordinal) ||
    service.Model.Name.ToLowerInvariant().Contains(needle, StringComparison.Ordinal));

  /// <summary>Applications installées.</summary>
  public FilterableCollection<InstalledAppViewModel> Apps { get; } = new((app, needle) =>
    app.Name.ToLowerInvariant().Contains(needle, StringComparison.Ordinal) ||
    app.Publisher.ToLowerInvariant().Contains(needle, StringComparison.Ordinal));

  /// <summary>Recherche dans la liste des services.</summary>
  [ObservableProperty]
  public partial string ServiceSearch { get; set; }

  /// <summary>Recherche dans la liste des applications.</summary>
  [ObservableProperty]
  public partial string AppSearch { get; set; }

  /// <summary>Indique si une opération est en cours.</summary>
  [ObservableProperty]
  [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
  [NotifyCanExecuteChangedFor(nameof(CreateRestorePointCommand))]
  [NotifyPropertyChangedFor(nameof(IsIdle))]
  public partial bool IsBusy { get; set; }

  /// <summary>Indique si aucune opération n'est en cours.</summary>
  public bool IsIdle => !IsBusy;

  /// <summary>Message d'état de l'inventaire.</summary>
  [ObservableProperty]
  public partial string StatusMessage { get; set; }

  /// <summary>État de la protection système.</summary>
  [ObservableProperty]
  public partial string RestorePointStatus { get; set; }

  /// <summary>Recharge les programmes, les services et les applications.</summary>
  [RelayCommand(CanExecute = nameof(IsIdle))]
  private async Task RefreshAsync(CancellationToken cancellationToken)
  {
    // Setting IsBusy raises CanExecuteChanged for both gated commands and a change notification
    // for IsIdle, disabling them until finally resets it.
    IsBusy = true;
    try
    {
      // Cancellation in any step skips the remaining loads and keeps whatever earlier steps
      // already produced.
      await LoadStartupAsync(cancellationToken);
      await LoadServicesAsync(cancellationToken);
      await LoadAppsAsync(cancellationToken);
      await LoadRestorePointStatusAsync(cancellationToken);
      // For example, this gives "12 programmes au démarrage · 180 services · 95 applications."
      StatusMessage = $"{StartupEntries.Count} programmes au démarrage · {Services.TotalCount} services · {Apps.TotalCount} applications.";
    }
    catch (OperationCanceledException)
    {
      // Only cancellation is caught; any other exception propagates after finally has cleared
      // IsBusy.
      StatusMessage = "Chargement annulé.";
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>Active ou désactive un programme au démarrage.</summary>
  [RelayCommand]
  private async Task ToggleStartupAsync(StartupEntryViewModel? entry)
  {
    if (entry is null)
      return;

    // The requested state is the inverse of the flag currently held by the entry.
    var desired = !entry.IsEnabled;
    var result = await _startupManager.SetEnabledAsync(entry.Model, desired);
    if (result.IsFailure)
    {
      StatusMessage = result.Error;
      // After a failure the flag is reset from the unchanged model, so the display matches the
      // state the system still holds.
      entry.SyncFromModel();
      return;
    }

    // Apply updates both the model copy and the flag, so a later SyncFromModel keeps the new
    // state.
    entry.Apply(desired);
    StatusMessage = desired
      ? $"« {entry.Name} » démarrera avec Windows."
      : $"« {entry.Name} » ne démarrera plus avec Windows. L'entrée est conservée et réactivable.";
  }

  /// <summary>Crée un point de restauration avant une opération manuelle.</summary>
  [RelayCommand(CanExecute = nameof(IsIdle))]
  private async Task CreateRestorePointAsync(CancellationToken cancellationToken)
  {
    IsBusy = true;
    StatusMessage = "Création du point de restauration…";
    try
    {
      // The description embeds local time in the culture-dependent general short format "g".
      var result = await _restorePoints.CreateAsync($"NorleLin — {DateTime.Now:g}", cancellationToken);
      // Failures show the service's error text; no exception, cancellation included, is caught
      // here.
      StatusMessage = result.IsSuccess ? "Point de restauration créé." : result.Error;
    }
    finally
    {
      IsBusy = false;
    }
  }

  /// <summary>Ouvre la console de gestion des services (lecture seule pour le reste de l'application).</summary>
  [RelayCommand]
  private static void OpenServicesConsole()
  {
    // UseShellExecute lets the shell resolve the handler for the .msc file. Disposing the returned
    // Process releases only its handle, and the null-conditional covers a start that returns no
    // process.
    var startInfo = new ProcessStartInfo("services.msc") { UseShellExecute = true };
    Process.Start(startInfo)?.Dispose();
  }

  private async Task LoadStartupAsync(CancellationToken cancellationToken)
  {
    // The list is cleared before the query, so a failed read leaves it empty rather than stale.
    StartupEntries.Clear();
    var result = await _startupManager.GetEntriesAsync(cancellationToken);
    if (result.IsFailure)
      return;

    foreach (var entry in result.Value)
    {
      StartupEntries.Add(new StartupEntryViewModel(entry));
    }
  }

  private async Task LoadServicesAsync(CancellationToken cancellationToken)
  {
    var result = await _serviceInspector.GetServicesAsync(cancellationToken);
    // Unlike startup entries, services and applications keep their previous contents when the
    // query fails.
    if (result.IsSuccess)
    {
      Services.Replace(result.Value.Select(s => new ServiceViewModel(s)));
    }
  }

  private async Task LoadAppsAsync(CancellationToken cancellationToken)
  {
    var result = await _appsProvider.GetAppsAsync(cancellationToken);
    if (result.IsSuccess)
    {
      Apps.Replace(result.Value.Select(a => new InstalledAppViewModel(a)));
    }
  }

  private async Task LoadRestorePointStatusAsync(CancellationToken cancellationToken)
  {
    var result = await _restorePoints.IsEnabledAsync(cancellationToken);
    // There are three outcomes: success with true, success with false, or failure of the query
    // itself.
    RestorePointStatus = result is { IsSuccess: true, Value: true }
      ? "La protection du système est active."
      : result is { IsSuccess: true }
        ? "La protection du système est désactivée : aucun point de restauration ne peut être créé."
        : "État de la protection du système indéterminé.";
  }

  /// <summary>
  /// Each search change re-filters its collection. The filter lambdas lowercase the item fields
  /// with ToLowerInvariant and match the needle by ordinal comparison.
  /// </summary>
  partial void OnServiceSearchChanged(string value) => Services.SetFilter(value);

  partial void OnAppSearchChanged(string value) => Apps.SetFilter(value);
}
