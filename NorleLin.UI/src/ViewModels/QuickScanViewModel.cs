/*
 * Runs a read-only quick scan that asks three services in turn (system health, cleanable files,
 * drivers) and turns each problem found into a finding in an observable list. ScanAsync drives the
 * steps and updates CurrentStep between them. IsBusy disables the command until the scan ends. A
 * step whose service returns a failure adds nothing, and a scan with no findings gets one healthy
 * placeholder.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using NorleLin.Core.Results;

namespace NorleLin.UI.ViewModels;

/// <summary>A one-click read-only check of the whole system.</summary>
public sealed partial class QuickScanViewModel : ObservableObject
{
    private readonly ISystemHealthProvider _health;
    private readonly ICleaningService _cleaning;
    private readonly IDriverScannerService _drivers;

    public QuickScanViewModel(
        ISystemHealthProvider health,
        ICleaningService cleaning,
        IDriverScannerService drivers)
    {
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _cleaning = cleaning ?? throw new ArgumentNullException(nameof(cleaning));
        _drivers = drivers ?? throw new ArgumentNullException(nameof(drivers));
        StatusMessage = "L'analyse rapide fait le tour de votre système sans rien modifier.";
        CurrentStep = string.Empty;
    }

    /// <summary>
    /// Cleared at the start of each scan, then filled in step order: health, then cleaning, then
    /// drivers.
    /// </summary>
    public ObservableCollection<QuickScanFindingViewModel> Findings { get; } = [];

    /// <summary>
    /// Setting this also re-evaluates IsIdle and the command's CanExecute, so a second scan cannot
    /// start while one runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial string CurrentStep { get; set; }

    [ObservableProperty]
    public partial bool HasResults { get; set; }

    public bool IsIdle => !IsBusy;

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ScanAsync(CancellationToken cancellationToken)
    {
        // Results are reset before the first await, so a scan that is cancelled part way leaves
        // HasResults false.
        IsBusy = true;
        Findings.Clear();
        HasResults = false;
        try
        {
            CurrentStep = "État du système…";
            await AddHealthFindingsAsync(cancellationToken);
            CurrentStep = "Fichiers nettoyables…";
            await AddCleaningFindingAsync(cancellationToken);
            CurrentStep = "Pilotes…";
            await AddDriverFindingAsync(cancellationToken);
            // Reached when no step found a problem or every step failed, so a finished scan never
            // shows an empty list.
            if (Findings.Count == 0)
            {
                Findings.Add(new QuickScanFindingViewModel(
                    HealthStatus.Healthy, "Rien à signaler",
                    "Renvino n'a trouvé aucun point méritant votre attention.", string.Empty));
            }

            HasResults = true;
            StatusMessage = "Analyse terminée. Aucune modification n'a été faite.";
        }
        catch (OperationCanceledException)
        {
            // Findings added before cancellation stay in the list; other exceptions propagate
            // after the finally block.
            StatusMessage = "Analyse annulée.";
        }
        finally
        {
            // Runs on success, cancellation or error, which re-enables the command.
            IsBusy = false;
            CurrentStep = string.Empty;
        }
    }

    private async Task AddHealthFindingsAsync(CancellationToken cancellationToken)
    {
        var result = await _health.CaptureAsync(cancellationToken);
        if (result.IsFailure)
        {
            return;
        }

        var snapshot = result.Value;
        // One finding per health reason, all sharing the snapshot's overall status and pointing to
        // the storage page.
        foreach (var reason in snapshot.HealthReasons)
        {
            Findings.Add(new QuickScanFindingViewModel(snapshot.HealthStatus, "État du système", reason, "Stockage"));
        }
    }

    private async Task AddCleaningFindingAsync(CancellationToken cancellationToken)
    {
        // An empty collection is passed as the first argument; a failed scan or zero files yields
        // no finding.
        var scan = await _cleaning.ScanAsync([], cancellationToken: cancellationToken);
        if (scan.IsFailure || scan.Value.TotalFileCount == 0)
        {
            return;
        }

        Findings.Add(new QuickScanFindingViewModel(
            HealthStatus.Warning,
            "Fichiers nettoyables",
            $"{ByteFormatter.Format(scan.Value.TotalBytes)} récupérables "
            + $"dans {scan.Value.TotalFileCount} fichiers temporaires et caches.",
            "Nettoyage"));
    }

    private async Task AddDriverFindingAsync(CancellationToken cancellationToken)
    {
        var drivers = await _drivers.ScanAsync(cancellationToken: cancellationToken);
        if (drivers.IsFailure)
        {
            return;
        }

        // Only Failing drivers count; any such driver makes the finding Critical.
        var problems = drivers.Value.Count(d => d.Status == DriverStatus.Failing);
        if (problems == 0)
        {
            return;
        }

        // Example: three failing drivers give one Critical finding whose message uses the plural
        // wording with 3; exactly one uses the singular wording.
        Findings.Add(new QuickScanFindingViewModel(
            HealthStatus.Critical,
            "Pilotes",
            problems == 1
                ? "Windows signale un problème sur un pilote."
                : $"Windows signale un problème sur {problems} pilotes.",
            "Pilotes"));
    }
}

public sealed record QuickScanFindingViewModel(
    HealthStatus Status,
    string Title,
    string Message,
    string TargetPage)
{
    /// <summary>
    /// Maps each status to an icon string, with a fallback for any other value.
    /// </summary>
    public string Glyph => Status switch
    {
        HealthStatus.Healthy => "",
        HealthStatus.Warning => "",
        HealthStatus.Critical => "",
        _ => "",
    };

    /// <summary>
    /// The placeholder finding has an empty target, so this lets the view hide TargetLabel for it.
    /// </summary>
    public bool HasTarget => !string.IsNullOrEmpty(TargetPage);

    public string TargetLabel => "Ouvrir " + TargetPage;
}
