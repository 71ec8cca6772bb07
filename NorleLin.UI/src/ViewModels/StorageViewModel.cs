/*
 * Measures disk usage without deleting anything. Three commands run AnalyzeAsync with different
 * StorageScanOptions: quick, the selected volume, or the entire selected volume. The results list
 * the largest files and the root's direct children, each with its share of the total. A successful
 * analysis stores its options in _lastOptions, which FindDuplicatesAsync reuses, so duplicates are
 * sought over the same scope (Quick until an analysis succeeds). IsBusy disables all four commands
 * during any run, and the volume commands also need a selected volume.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Models;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Stockage : ce qui occupe la place (dossiers personnels, un volume sans ou avec les zones
/// système), les plus gros fichiers et dossiers, et les doublons. Rien n'est supprimé ici.
/// </summary>
public sealed partial class StorageViewModel : ObservableObject
{
    private readonly IStorageAnalyzer _analyzer;
    private readonly IDuplicateFinder _duplicates;
    /// <summary>
    /// This changes only after a successful analysis, so a failed or cancelled one leaves the
    /// duplicate search on the previous scope.
    /// </summary>
    private StorageScanOptions _lastOptions = StorageScanOptions.Quick;

    public StorageViewModel(IStorageAnalyzer analyzer, IDuplicateFinder duplicates)
    {
        _analyzer = analyzer ?? throw new ArgumentNullException(nameof(analyzer));
        _duplicates = duplicates ?? throw new ArgumentNullException(nameof(duplicates));
        // The drive list is read once here, so a drive plugged in later does not appear until the
        // view model is rebuilt. Drives that are not ready, such as an empty card reader, are
        // skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType is DriveType.Fixed or DriveType.Removable && d.IsReady))
        {
            Volumes.Add(drive.RootDirectory.FullName);
        }

        // This is null when no drive qualifies, which keeps CanScanVolume false.
        SelectedVolume = Volumes.FirstOrDefault();
        StatusMessage = "Lancez une analyse pour voir ce qui occupe votre disque.";
        TotalSize = string.Empty;
        CurrentItem = string.Empty;
    }

    public ObservableCollection<string> Volumes { get; } = [];

    public ObservableCollection<StorageEntryViewModel> LargestFiles { get; } = [];

    public ObservableCollection<StorageEntryViewModel> LargestFolders { get; } = [];

    public ObservableCollection<DuplicateGroupViewModel> Duplicates { get; } = [];

    /// <summary>
    /// Changing the volume re-evaluates CanScanVolume and both volume commands.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanScanVolume))]
    [NotifyCanExecuteChangedFor(nameof(FullScanCommand), nameof(EntireVolumeScanCommand))]
    public partial string? SelectedVolume { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(CanScanVolume))]
    [NotifyCanExecuteChangedFor(nameof(QuickScanCommand), nameof(FullScanCommand), nameof(EntireVolumeScanCommand), nameof(FindDuplicatesCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial string TotalSize { get; set; }

    [ObservableProperty]
    public partial string CurrentItem { get; set; }

    public bool IsIdle => !IsBusy;

    public bool CanScanVolume => IsIdle && !string.IsNullOrEmpty(SelectedVolume);

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private Task QuickScanAsync(CancellationToken cancellationToken) => AnalyzeAsync(StorageScanOptions.Quick, cancellationToken);

    /// <summary>
    /// The null-forgiving operator relies on CanScanVolume, which blocks this command while
    /// SelectedVolume is null or empty.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScanVolume))]
    private Task FullScanAsync(CancellationToken cancellationToken) =>
        AnalyzeAsync(StorageScanOptions.ForVolume(SelectedVolume!), cancellationToken);

    [RelayCommand(CanExecute = nameof(CanScanVolume))]
    private Task EntireVolumeScanAsync(CancellationToken cancellationToken) =>
        AnalyzeAsync(StorageScanOptions.ForEntireVolume(SelectedVolume!), cancellationToken);

    /// <summary>Looks for duplicates over the scope of the last analysis (the personal folders at first).</summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task FindDuplicatesAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        // The old groups are cleared first, so a failed or cancelled search leaves the list empty.
        Duplicates.Clear();
        StatusMessage = "Recherche des doublons…";
        try
        {
            // This progress handler only shows the current item. Progress has no percentage on
            // this page.
            var result = await _duplicates.FindAsync(_lastOptions, new Progress<ScanProgress>(p => CurrentItem = p.CurrentItem), cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error;
                return;
            }

            foreach (var group in result.Value)
            {
                Duplicates.Add(new DuplicateGroupViewModel(group));
            }

            StatusMessage = Duplicates.Count == 0
                ? "Aucun doublon trouvé."
                : $"{Duplicates.Count} groupes de doublons · {ByteFormatter.Format(result.Value.Sum(g => g.ReclaimableBytes))} récupérables.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Recherche annulée.";
        }
        finally
        {
            IsBusy = false;
            CurrentItem = string.Empty;
        }
    }

    private async Task AnalyzeAsync(StorageScanOptions options, CancellationToken cancellationToken)
    {
        IsBusy = true;
        LargestFiles.Clear();
        // Both lists are cleared before the await. TotalSize is not reset, so it keeps the last
        // successful analysis's text until a new one succeeds.
        LargestFolders.Clear();
        StatusMessage = "Analyse en cours…";
        try
        {
            var result = await _analyzer.AnalyzeAsync(options, new Progress<ScanProgress>(p => CurrentItem = p.CurrentItem), cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error;
                return;
            }

            _lastOptions = options;
            var analysis = result.Value;
            // The root node's size is the denominator for every share. A missing tree gives 0,
            // which makes each SharePercent 0.
            var total = analysis.Tree?.SizeBytes ?? 0;
            foreach (var file in analysis.LargestFiles)
            {
                LargestFiles.Add(new StorageEntryViewModel(file, total));
            }

            // Only the root's direct children are listed as folders, in the order the analyzer
            // returns them.
            foreach (var folder in analysis.Tree?.Children ?? [])
            {
                LargestFolders.Add(new StorageEntryViewModel(folder, total));
            }

            TotalSize = $"{analysis.RootPath} · {ByteFormatter.Format(total)}";
            // N1 keeps one decimal in the current culture, so 3.456 seconds shows as 3.5 (or 3,5
            // under French formatting).
            StatusMessage = $"Analyse terminée en {analysis.Duration.TotalSeconds:N1} s.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Analyse annulée.";
        }
        finally
        {
            IsBusy = false;
            CurrentItem = string.Empty;
        }
    }
}

/// <summary>Un fichier ou un dossier, avec sa part de l'ensemble analysé.</summary>
public sealed record StorageEntryViewModel(StorageNode Model, long TotalBytes)
{
    public string Name => Model.Name;

    public string FullPath => Model.Path;

    public string Size => ByteFormatter.Format(Model.SizeBytes);

    /// <summary>0-100; 0 when the total is empty.</summary>
    public double SharePercent => TotalBytes > 0 ? Model.SizeBytes * 100.0 / TotalBytes : 0;
}

/// <summary>Un groupe de fichiers identiques.</summary>
public sealed record DuplicateGroupViewModel(DuplicateGroup Model)
{
    /// <summary>
    /// The group name comes from its first path, so Paths must hold at least one entry.
    /// </summary>
    public string Name => Path.GetFileName(Model.Paths[0]);

    /// <summary>
    /// The count includes every path in the group, original included.
    /// </summary>
    public string CopyCount => $"{Model.Paths.Count} copies";

    public string Reclaimable => ByteFormatter.Format(Model.ReclaimableBytes) + " récupérables";
}
