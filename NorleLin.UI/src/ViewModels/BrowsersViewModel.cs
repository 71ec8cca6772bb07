/*
 * Drives a browser-data cleaning screen. A scan fills a tree of profile view models, with one
 * checkbox view model per scanned data item. Each checkbox change calls back into
 * RecomputeSelection, which updates the selected size and whether anything is ticked. Cleaning
 * rebuilds the approved items from the raw scan kept in _lastScan, filtered by the ticked
 * categories, and sends them to the cleaner service. A scan must come before a clean. After a
 * successful clean, both the tree and _lastScan are emptied, so the user has to scan again.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Models;
using NorleLin.Core.Results;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Browser-data cleaner: profiles as a hierarchical tree, each carrying
/// its own categories, so the user can tick exactly what they want removed.
/// </summary>
public sealed partial class BrowsersViewModel : ObservableObject
{
    private readonly IBrowserDataCleaner _cleaner;
    private readonly IAuditLog _audit;
    /// <summary>
    /// Raw service models from the last successful scan. BuildApprovedScan works from these rather
    /// than from the view models, and it yields nothing while this is empty.
    /// </summary>
    private IReadOnlyList<BrowserProfileScan> _lastScan = Array.Empty<BrowserProfileScan>();

    /// <summary>
    /// Changing IsBusy raises notifications for IsIdle and CanClean and re-evaluates ScanCommand,
    /// whose CanExecute reads IsIdle.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyPropertyChangedFor(nameof(CanClean))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private string _runningWarning = string.Empty;

    [ObservableProperty]
    private bool _hasRunningBrowsers;

    [ObservableProperty]
    private string _selectedSize = "—";

    /// <summary>
    /// A change here also notifies CanClean, so the clean action follows the ticks.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClean))]
    private bool _hasSelection;

    public ObservableCollection<BrowserProfileViewModel> Profiles { get; } = new();

    public bool IsIdle => !IsBusy;

    /// <summary>
    /// True only when no scan or clean is running and at least one category is ticked.
    /// </summary>
    public bool CanClean => IsIdle && HasSelection;

    public BrowsersViewModel(IBrowserDataCleaner cleaner, IAuditLog audit)
    {
        _cleaner = cleaner ?? throw new ArgumentNullException(nameof(cleaner));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        StatusMessage = "Analysez pour voir ce que vos navigateurs conservent.";
        RunningWarning = string.Empty;
        SelectedSize = "—";
    }

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ScanAsync(CancellationToken cancellationToken)
    {
        // The tree and selection are cleared before any await. A failed or cancelled scan
        // therefore leaves an empty tree and no selection.
        IsBusy = true;
        Profiles.Clear();
        HasSelection = false;

        try
        {
            Result<IReadOnlyList<string>> running =
                await _cleaner.GetRunningBrowsersAsync(cancellationToken);
            // A failed check for running browsers is treated as none running, so no warning is
            // shown.
            HasRunningBrowsers = running.IsSuccess && running.Value.Count > 0;
            RunningWarning = HasRunningBrowsers
                ? "Fermez " + string.Join(", ", running.Value)
                  + " avant de nettoyer : un navigateur ouvert verrouille ses données."
                : string.Empty;

            Result<IReadOnlyList<BrowserProfileScan>> scan =
                await _cleaner.ScanAsync(cancellationToken);
            // On failure _lastScan keeps its earlier value, but Profiles is already empty, so
            // BuildApprovedScan skips every profile and a clean sends nothing.
            if (scan.IsFailure)
            {
                StatusMessage = scan.Error;
                return;
            }

            _lastScan = scan.Value;
            foreach (BrowserProfileScan profile in scan.Value)
            {
                // Every profile gets the same RecomputeSelection callback, so toggling any
                // checkbox in any profile refreshes the totals.
                Profiles.Add(new BrowserProfileViewModel(profile, RecomputeSelection));
            }

            StatusMessage = Profiles.Count == 0
                ? "Aucune donnée de navigation trouvée."
                : $"{Profiles.Count} profils analysés. Cochez ce que vous voulez supprimer.";
            // Categories are created unticked, so this leaves HasSelection false and SelectedSize
            // at the dash until the user ticks something.
            RecomputeSelection();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Analyse annulée.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CleanAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;

        try
        {
            // Rebuild a scan containing only what the user ticked.
            var approved = BuildApprovedScan();
            // With nothing ticked there is nothing to send; the early return still passes through
            // finally, so IsBusy is reset, and the status is left as it was.
            if (approved.Count == 0)
            {
                return;
            }

            StatusMessage = "Nettoyage en cours…";

            Result<CleaningReport> result =
                await _cleaner.CleanAsync(approved, null, cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error;
                return;
            }

            CleaningReport report = result.Value;
            string freed = ByteFormatter.Format(report.BytesFreed);
            // For example, with 2 locked files the text reads the freed size, then "2 fichiers
            // verrouillés", pointing at a browser left open.
            StatusMessage = report.HadFailures
                ? $"{freed} libérés. {report.Failures.Count} fichiers verrouillés — "
                  + "un navigateur est probablement resté ouvert."
                : freed + " libérés. Données de navigation supprimées.";

            // The audit entry is written only after a successful clean. The clean is done by then,
            // so cancelling no longer stops the log write.
            await _audit.WriteAsync(
                "Nettoyage des navigateurs",
                $"{report.FilesDeleted} fichiers supprimés, {freed} libérés.",
                CancellationToken.None);

            // The scan is now stale: force a fresh look.
            Profiles.Clear();
            _lastScan = Array.Empty<BrowserProfileScan>();
            HasSelection = false;
            SelectedSize = "—";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Nettoyage interrompu.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Text for the pre-clean confirmation panel: lists the selected
    /// categories per browser and explains the consequences.
    /// </summary>
    public string BuildConfirmationSummary()
    {
        // Names are deduplicated, so Cookies ticked in three profiles appears once in the list.
        var lines = Profiles
            .SelectMany(p => p.Categories.Where(c => c.IsSelected))
            .Select(c => c.DisplayName)
            .Distinct()
            .ToList();

        string summary = $"{SelectedSize} seront supprimés :\n\n" +
                         string.Join("\n", lines.Select(c => "  • " + c));

        // Any ticked cookies category, in any profile, adds the sign-out warning.
        bool logsOut = Profiles.Any(p =>
            p.Categories.Any(c => c.IsSelected && c.IsCookies));

        if (logsOut)
        {
            summary += "\n\n⚠ Vous serez déconnecté de tous vos sites.";
        }

        summary += "\n\nVos mots de passe enregistrés et vos favoris ne sont pas touchés.";
        return summary;
    }

    private List<BrowserProfileScan> BuildApprovedScan()
    {
        var approved = new List<BrowserProfileScan>();

        // Each raw profile is paired with its view by ProfilePath, using the first view with that
        // path. Profiles with no view are skipped.
        foreach (BrowserProfileScan profile in _lastScan)
        {
            BrowserProfileViewModel? view = Profiles.FirstOrDefault(
                p => p.ProfilePath == profile.ProfilePath);
            if (view is null)
            {
                continue;
            }

            // Items are kept by category. For example, a profile scanned with Cookies and Cache
            // items, with only Cache ticked, keeps just the Cache item. If the same category
            // appears in two items, a tick on either one's checkbox keeps both.
            BrowserDataItem[] keep = profile.Items
                .Where(item => view.Categories.Any(
                    c => c.Category == item.Category && c.IsSelected))
                .ToArray();

            // Profiles with nothing ticked are left out entirely. The `with` expression produces a
            // new record, so the entry in _lastScan keeps its full item list.
            if (keep.Length > 0)
            {
                approved.Add(profile with { Items = keep });
            }
        }

        return approved;
    }

    private void RecomputeSelection()
    {
        // Sums the ticked sizes across all profiles. For example, ticks of 1,000 and 2,500 bytes
        // give a total of 3,500, which is then formatted for display.
        long total = Profiles
            .SelectMany(p => p.Categories)
            .Where(c => c.IsSelected)
            .Sum(c => c.SizeBytes);

        // The second test makes a ticked category of zero bytes still count as a selection.
        HasSelection = total > 0
                       || Profiles.Any(p => p.Categories.Any(c => c.IsSelected));
        SelectedSize = HasSelection ? ByteFormatter.Format(total) : "—";
    }
}

/// <summary>One browser profile and its data categories.</summary>
public sealed class BrowserProfileViewModel
{
    /// <summary>
    /// Display fields are copied once from the scan model, and the selection callback is passed to
    /// every category built from the model's items.
    /// </summary>
    public BrowserProfileViewModel(BrowserProfileScan model, Action onSelectionChanged)
    {
        ArgumentNullException.ThrowIfNull(model);

        BrowserName = model.BrowserName;
        ProfileName = model.ProfileName;
        ProfilePath = model.ProfilePath;
        TotalSize = ByteFormatter.Format(model.TotalBytes);

        Categories = model.Items
            .Select(item => new BrowserCategoryViewModel(item, onSelectionChanged))
            .ToList();
    }

    public string BrowserName { get; }

    public string ProfileName { get; }

    public string ProfilePath { get; }

    public string TotalSize { get; }

    public IReadOnlyList<BrowserCategoryViewModel> Categories { get; }
}

/// <summary>One ticky checkbox: a kind of browser data.</summary>
public sealed partial class BrowserCategoryViewModel : ObservableObject
{
    private readonly Action _onSelectionChanged;

    public BrowserCategoryViewModel(BrowserDataItem item, Action onSelectionChanged)
    {
        ArgumentNullException.ThrowIfNull(item);
        _onSelectionChanged = onSelectionChanged
            ?? throw new ArgumentNullException(nameof(onSelectionChanged));

        Category = item.Category;
        SizeBytes = item.SizeBytes;
        FileCount = item.FileCount;
        // Display name and consequence text come from BrowserDataMap, keyed by the item's
        // category.
        DisplayName = NorleLin.Services.Browsers.BrowserDataMap.DisplayName(item.Category);
        Consequence = NorleLin.Services.Browsers.BrowserDataMap.Consequence(item.Category);
        Size = ByteFormatter.Format(item.SizeBytes);
        IsSelected = false; // never pre-ticked: the user decides
    }

    public BrowserDataCategory Category { get; }

    public long SizeBytes { get; }

    public int FileCount { get; }

    public string DisplayName { get; }

    public string Consequence { get; }

    public string Size { get; }

    public bool IsCookies => Category == BrowserDataCategory.Cookies;

    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// The generated setter calls this hook only when the value actually changes. Setting false in
    /// the constructor over the default false therefore does not invoke the callback during
    /// construction.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        _onSelectionChanged();
    }
}
