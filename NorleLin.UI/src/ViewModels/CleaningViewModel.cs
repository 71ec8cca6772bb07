/*
 * Scans every cleanable category through ICleaningService, shows each one as an unticked
 * CleaningItemViewModel, and deletes only the ticked ones. IsBusy gates both commands, and
 * CanClean also needs at least one ticked item. When a tick changes, the item calls
 * RecomputeSelection, which keeps HasSelection and SelectedSize in step with the list. Both
 * operations route service progress through ShowProgress into CurrentItem and Progress. A
 * successful clean writes an audit entry and then drops the cleaned rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Models;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Nettoyage : analyse de toutes les catégories, puis suppression de ce que l'utilisateur a coché,
/// et de rien d'autre.
/// </summary>
public sealed partial class CleaningViewModel : ObservableObject
{
    private readonly ICleaningService _cleaning;
    private readonly IAuditLog _audit;

    public CleaningViewModel(ICleaningService cleaning, IAuditLog audit)
    {
        _cleaning = cleaning ?? throw new ArgumentNullException(nameof(cleaning));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));
        // These starting values make sure the non-nullable text properties hold something before
        // the first scan.
        StatusMessage = "Analysez pour voir ce qui peut être libéré.";
        CurrentItem = string.Empty;
        SelectedSize = "—";
    }

    public ObservableCollection<CleaningItemViewModel> Items { get; } = [];

    /// <summary>
    /// Each change re-raises IsIdle and CanClean and re-queries both commands' CanExecute, so the
    /// buttons stay disabled while an operation runs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(CanClean))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand), nameof(CleanCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial string CurrentItem { get; set; }

    /// <summary>0-100 while a scan or a clean runs.</summary>
    [ObservableProperty]
    public partial double Progress { get; set; }

    [ObservableProperty]
    public partial string SelectedSize { get; set; }

    /// <summary>
    /// Only RecomputeSelection sets this, and each change re-evaluates whether CleanCommand can
    /// run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanClean))]
    [NotifyCanExecuteChangedFor(nameof(CleanCommand))]
    public partial bool HasSelection { get; set; }

    public bool IsIdle => !IsBusy;

    public bool CanClean => IsIdle && HasSelection;

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ScanAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        Items.Clear();
        // Runs after the clear, so HasSelection becomes false and SelectedSize shows "—" before
        // the await, and no stale figure stays on screen during the scan.
        RecomputeSelection();
        try
        {
            // An empty category set scans every provider.
            var result = await _cleaning.ScanAsync([], new Progress<ScanProgress>(ShowProgress), cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error;
                return;
            }

            foreach (var item in result.Value.Items)
            {
                // Items start unticked, so the selection needs no recomputing after this loop;
                // each item's callback keeps it current from then on.
                Items.Add(new CleaningItemViewModel(item, RecomputeSelection));
            }

            StatusMessage = Items.Count == 0
                ? "Rien à nettoyer : votre système est déjà propre."
                : $"{ByteFormatter.Format(result.Value.TotalBytes)} récupérables dans {result.Value.TotalFileCount} fichiers. Cochez ce que vous voulez supprimer.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Analyse annulée.";
        }
        finally
        {
            // The finally block runs on success, failure, cancellation and any other exception, so
            // the commands are always re-enabled. Exceptions other than cancellation still leave
            // the command.
            IsBusy = false;
            CurrentItem = string.Empty;
        }
    }

    [RelayCommand(CanExecute = nameof(CanClean))]
    private async Task CleanAsync(CancellationToken cancellationToken)
    {
        // Only the ticked models go to the service, wrapped in a fresh scan result. The empty-list
        // guard returns before IsBusy is touched.
        var approved = new CleaningScanResult { Items = Items.Where(i => i.IsSelected).Select(i => i.Model).ToArray() };
        if (approved.Items.Count == 0)
        {
            return;
        }

        IsBusy = true;
        StatusMessage = "Nettoyage en cours…";
        try
        {
            // Progress<T> captures the current synchronization context when it is constructed, so
            // ShowProgress runs on the UI thread that started the command.
            var result = await _cleaning.CleanAsync(approved, new Progress<ScanProgress>(ShowProgress), cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error;
                return;
            }

            var report = result.Value;
            var freed = ByteFormatter.Format(report.BytesFreed);
            StatusMessage = report.HadFailures
                ? $"{freed} libérés. {report.Failures.Count} fichiers étaient utilisés et ont été laissés en place."
                : $"{freed} libérés.";
            // This uses the same token, so a cancellation here falls into the catch block. The
            // interruption message then replaces the success text, and the ticked rows stay
            // listed.
            await _audit.WriteAsync("Nettoyage", $"{report.FilesDeleted} fichiers supprimés, {freed} libérés.", cancellationToken);

            // The scan is now stale: only what was left unticked stays listed.
            foreach (var cleaned in Items.Where(i => i.IsSelected).ToArray())
            {
                Items.Remove(cleaned);
            }

            // Removing rows does not fire their callbacks. Only unticked rows remain, so this sets
            // HasSelection to false and SelectedSize back to "—".
            RecomputeSelection();
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Nettoyage interrompu.";
        }
        finally
        {
            IsBusy = false;
            CurrentItem = string.Empty;
        }
    }

    private void ShowProgress(ScanProgress progress)
    {
        CurrentItem = progress.CurrentItem;
        // A null Percent resets the bar to 0 rather than keeping the last value.
        Progress = progress.Percent ?? 0;
    }

    private void RecomputeSelection()
    {
        var selected = Items.Where(i => i.IsSelected).ToArray();
        HasSelection = selected.Length > 0;
        // For example, ticked items of 1,000 and 2,500 bytes give HasSelection true and
        // SelectedSize set to the formatted 3,500.
        SelectedSize = HasSelection ? ByteFormatter.Format(selected.Sum(i => i.Model.SizeBytes)) : "—";
    }
}

/// <summary>Une catégorie analysée, à cocher.</summary>
public sealed partial class CleaningItemViewModel : ObservableObject
{
    private readonly Action _onSelectionChanged;

    public CleaningItemViewModel(CleaningItem model, Action onSelectionChanged)
    {
        Model = model ?? throw new ArgumentNullException(nameof(model));
        _onSelectionChanged = onSelectionChanged ?? throw new ArgumentNullException(nameof(onSelectionChanged));
    }

    public CleaningItem Model { get; }

    public string DisplayName => Model.DisplayName;

    public string Description => Model.Description;

    public string Size => ByteFormatter.Format(Model.SizeBytes);

    public string FileCount => Model.FileCount == 1 ? "1 fichier" : $"{Model.FileCount} fichiers";

    /// <summary>Never pre-ticked: the user decides.</summary>
    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    /// <summary>
    /// The generated setter calls this hook only when the value actually changes, so re-ticking a
    /// ticked box does not recompute.
    /// </summary>
    partial void OnIsSelectedChanged(bool value) => _onSelectionChanged();
}
