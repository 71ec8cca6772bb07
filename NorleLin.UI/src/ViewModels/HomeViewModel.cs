/*
 * Fetches a health snapshot on demand through the generated refresh command and copies it into
 * observable properties and two collections, and separately streams live CPU, RAM and GPU readings
 * once monitoring is started. The refresh replaces the disk and reason lists on each call instead
 * of merging them. Monitoring is driven by a single cancellation source: StartMonitoring creates
 * it, StopMonitoring cancels and drops it, and Dispose calls StopMonitoring before marking the
 * instance disposed.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Pilote l'accueil : présente un verdict simple puis maintient en direct les
/// indicateurs de performance pendant que la fenêtre reste ouverte.
/// </summary>
public sealed partial class HomeViewModel : ObservableObject, IDisposable
{
  private readonly ISystemHealthProvider _healthProvider;
  private readonly IPerformanceMonitor _performanceMonitor;
  /// <summary>
  /// Null whenever no monitoring loop is running; StartMonitoring and StopMonitoring test this
  /// field to decide whether to act.
  /// </summary>
  private CancellationTokenSource? _monitoringCts;
  private bool _disposed;

  [ObservableProperty]
  public partial int HealthScore { get; set; }

  [ObservableProperty]
  public partial string HealthLabel { get; set; }

  [ObservableProperty]
  public partial HealthStatus HealthStatus { get; set; }

  [ObservableProperty]
  public partial string HealthGlyph { get; set; }

  [ObservableProperty]
  public partial string CpuUsage { get; set; }

  [ObservableProperty]
  public partial string RamUsage { get; set; }

  [ObservableProperty]
  public partial string GpuUsage { get; set; }

  [ObservableProperty]
  public partial string WindowsVersion { get; set; }

  [ObservableProperty]
  public partial string MachineName { get; set; }

  [ObservableProperty]
  public partial bool IsLoading { get; set; }

  public ObservableCollection<DiskViewModel> Disks { get; } = [];

  public ObservableCollection<string> HealthReasons { get; } = [];

  public HomeViewModel(ISystemHealthProvider healthProvider, IPerformanceMonitor performanceMonitor)
  {
    _healthProvider = healthProvider ?? throw new ArgumentNullException(nameof(healthProvider));
    _performanceMonitor = performanceMonitor ?? throw new ArgumentNullException(nameof(performanceMonitor));

    // Placeholders shown until the first refresh or sample arrives; the same dash is reused later
    // when no GPU reading exists.
    HealthLabel = "Analyse en cours…";
    HealthStatus = HealthStatus.Unknown;
    HealthGlyph = GlyphFor(HealthStatus.Unknown);
    CpuUsage = "—";
    RamUsage = "—";
    GpuUsage = "—";
    WindowsVersion = "—";
    MachineName = "—";
  }

  /// <summary>
  /// The toolkit generates a RefreshCommand from this method and passes the command's cancellation
  /// token in.
  /// </summary>
  [RelayCommand]
  private async Task RefreshAsync(CancellationToken cancellationToken)
  {
    IsLoading = true;

    try
    {
      var result = await _healthProvider.CaptureAsync(cancellationToken);
      // On failure only the label changes, to the error text; score, status, glyph and both lists
      // keep their previous values.
      if (result.IsFailure)
      {
        HealthLabel = result.Error;
        return;
      }

      var snapshot = result.Value;
      HealthScore = snapshot.HealthScore;
      HealthStatus = snapshot.HealthStatus;
      HealthLabel = ToLabel(snapshot.HealthStatus);
      HealthGlyph = GlyphFor(snapshot.HealthStatus);
      WindowsVersion = snapshot.WindowsVersion;
      MachineName = snapshot.MachineName;

      // Clearing before adding makes each refresh a replacement; every disk is wrapped so the view
      // receives preformatted text.
      Disks.Clear();
      foreach (var disk in snapshot.Disks)
      {
        Disks.Add(new DiskViewModel(disk));
      }

      HealthReasons.Clear();
      foreach (var reason in snapshot.HealthReasons)
      {
        HealthReasons.Add(reason);
      }
    }
    catch (OperationCanceledException)
    {
      // Properties already assigned before cancellation stay as they are; the finally block still
      // resets IsLoading.
      return;
    }
    finally
    {
      IsLoading = false;
    }
  }

  /// <summary>Démarre la mise à jour continue des indicateurs live.</summary>
  public void StartMonitoring()
  {
    if (_monitoringCts is not null)
    {
      return;
    }

    _monitoringCts = new CancellationTokenSource();
    // The task is discarded, so MonitorAsync catches its own cancellation instead of surfacing it
    // here.
    _ = MonitorAsync(_monitoringCts.Token);
  }

  /// <summary>Arrête la mise à jour continue sans attendre la fin du cycle courant.</summary>
  public void StopMonitoring()
  {
    if (_monitoringCts is null)
    {
      return;
    }

    // Cancel comes before Dispose so the running loop sees a cancelled token; clearing the field
    // lets StartMonitoring begin a new loop later.
    _monitoringCts.Cancel();
    _monitoringCts.Dispose();
    _monitoringCts = null;
  }

  private async Task MonitorAsync(CancellationToken cancellationToken)
  {
    try
    {
      // One sample is requested per second, and ConfigureAwait(true) resumes each iteration on the
      // captured context where the property setters run.
      await foreach (var sample in _performanceMonitor
                       .WatchAsync(TimeSpan.FromSeconds(1), cancellationToken)
                       .ConfigureAwait(true))
      {
        // The "0" format rounds to a whole number, so 37.6 is shown as "38 %".
        CpuUsage = $"{sample.CpuPercent:0} %";
        RamUsage = ByteFormatter.Format(sample.RamUsedBytes);
        GpuUsage = sample.GpuPercent.HasValue
          ? $"{sample.GpuPercent.Value:0} %"
          : "—";
      }
    }
    catch (OperationCanceledException)
    {
      // Arrêt normal de la mise à jour continue.
    }
  }

  private static string ToLabel(HealthStatus status) => status switch
  {
    HealthStatus.Healthy => "Votre PC se porte bien",
    HealthStatus.Warning => "Quelques points méritent votre attention",
    HealthStatus.Critical => "Votre PC nécessite une intervention",
    _ => "État indéterminé"
  };

  /// <summary>
  /// Any status not listed, including Unknown, falls back to the last glyph, the same one the
  /// constructor sets initially.
  /// </summary>
  internal static string GlyphFor(HealthStatus status) => status switch
  {
    HealthStatus.Healthy => "\uE930",
    HealthStatus.Warning => "\uE7BA",
    HealthStatus.Critical => "\uEA39",
    _ => "\uE9CE"
  };

  public void Dispose()
  {
    if (_disposed)
    {
      return;
    }

    StopMonitoring();
    // A second Dispose returns at once; StopMonitoring alone would also return early since the
    // source is already null.
    _disposed = true;
  }
}
