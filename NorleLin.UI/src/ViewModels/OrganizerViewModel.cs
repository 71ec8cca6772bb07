/*
 * Drives a manual file browser over the explorer and organizer services. OpenAsync lists a folder,
 * keeps the raw listing in _content, and ApplyView rebuilds the filtered, sorted Folders and Files
 * collections from it whenever the search text or sort mode changes. Create, rename and move
 * actions call the explorer service and then re-list the current folder through RefreshAsync.
 * Moves and applied suggestions store LastOperationId so UndoAsync can reverse them. SuggestAsync
 * keeps a plan in _suggestion for ApplySuggestionAsync, and IsBusy is raised around the longer
 * operations to drive the command guards.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Gestionnaire de fichiers manuel : l'utilisateur parcourt <b>n'importe quel</b> emplacement du
/// PC, déplace lui‑même ce qu'il veut d'un dossier à l'autre, et peut demander un rangement
/// suggéré — appliqué uniquement sur demande explicite et annulable.
/// </summary>
public sealed partial class OrganizerViewModel : ObservableObject
{
    private readonly IFileExplorerService _explorer;
    private readonly IFileOrganizerService _organizer;
    private readonly IAuditLog _audit;
    /// <summary>
    /// Recent paths are owned here; the RecentFolders collection is only a display copy rebuilt
    /// from its Items by RefreshRecent.
    /// </summary>
    private readonly RecentFolders _recent = new();

    /// <summary>
    /// Last successful listing, unfiltered; null until the first successful open, and ApplyView
    /// does nothing while it is null.
    /// </summary>
    private FolderContent? _content;
    /// <summary>
    /// Plan from the last SuggestAsync; set back to null by ClearSuggestion, and
    /// ApplySuggestionAsync returns without acting when it is null.
    /// </summary>
    private OrganizationPlan? _suggestion;

    public OrganizerViewModel(
        IFileExplorerService explorer,
        IFileOrganizerService organizer,
        IAuditLog audit)
    {
        // Each service is required; a null argument fails construction at once instead of at the
        // first command.
        _explorer = explorer ?? throw new ArgumentNullException(nameof(explorer));
        _organizer = organizer ?? throw new ArgumentNullException(nameof(organizer));
        _audit = audit ?? throw new ArgumentNullException(nameof(audit));

        // Non-nullable strings start empty so later calls such as SearchText.Trim() in ApplyView
        // never meet null.
        CurrentPath = string.Empty;
        PathInput = string.Empty;
        SearchText = string.Empty;
        StatusMessage = "Ouvrez n'importe quel dossier. Vous rangez vous-même : Renvino ne décide rien.";
        FolderSummary = string.Empty;
        SuggestionSummary = string.Empty;
    }

    #region Bind properties

    /// <summary>Saisie libre du chemin, pour ouvrir un dossier précis à la main.</summary>
    [ObservableProperty]
    public partial string PathInput { get; set; }

    /// <summary>Filtre sur le nom des éléments du dossier courant.</summary>
    [ObservableProperty]
    public partial string SearchText { get; set; }

    /// <summary>Mode de tri (index du ComboBox) : 0 nom, 1 taille, 2 date, 3 type.</summary>
    [ObservableProperty]
    public partial int SortMode { get; set; }

    /// <summary>
    /// HasFolder is derived from CurrentPath, so the Refresh and Suggest commands it guards are
    /// re-evaluated on every change.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanGoUp))]
    [NotifyPropertyChangedFor(nameof(HasFolder))]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand), nameof(RefreshCommand), nameof(SuggestCommand))]
    [ObservableProperty]
    public partial string? CurrentPath { get; set; }

    /// <summary>
    /// ParentPath comes from the listing; null disables CanGoUp and the GoUp command.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanGoUp))]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand))]
    [ObservableProperty]
    public partial string? ParentPath { get; set; }

    /// <summary>
    /// IsBusy raises IsIdle and what is built on it: CanGoUp, CanUndo and CanApplySuggestion. Go up,
    /// Refresh, Suggest, Undo and Apply are re-evaluated too.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(IsIdle), nameof(CanGoUp), nameof(CanUndo), nameof(CanApplySuggestion))]
    [NotifyCanExecuteChangedFor(nameof(GoUpCommand), nameof(RefreshCommand), nameof(SuggestCommand), nameof(UndoCommand), nameof(ApplySuggestionCommand))]
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial string FolderSummary { get; set; }

    /// <summary>
    /// Id of the last operation that can be undone; null disables Undo.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanUndo))]
    [NotifyCanExecuteChangedFor(nameof(UndoCommand))]
    [ObservableProperty]
    public partial Guid? LastOperationId { get; set; }

    /// <summary>
    /// Kept in step by RecomputeSelection, and reset to 0 by ApplyView whenever the item view
    /// models are rebuilt.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(HasSelection))]
    [NotifyPropertyChangedFor(nameof(SelectionSummary))]
    [ObservableProperty]
    public partial int SelectedCount { get; set; }

    /// <summary>
    /// True only when the current plan has at least one move, so a plan with nothing to move cannot
    /// be applied.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(CanApplySuggestion))]
    [NotifyCanExecuteChangedFor(nameof(ApplySuggestionCommand))]
    [ObservableProperty]
    public partial bool HasSuggestion { get; set; }

    [ObservableProperty]
    public partial string SuggestionSummary { get; set; }

    #endregion

    #region Collections

    /// <summary>Sous-dossiers du dossier courant, filtrés et triés pour l'affichage.</summary>
    public ObservableCollection<ExplorerFolderViewModel> Folders { get; } = [];

    /// <summary>Fichiers du dossier courant, filtrés et triés pour l'affichage.</summary>
    public ObservableCollection<ExplorerFileViewModel> Files { get; } = [];

    /// <summary>Emplacements de départ proposés à l'ouverture.</summary>
    public ObservableCollection<ExplorerFolderViewModel> StartLocations { get; } = [];

    /// <summary>Fil d'Ariane du dossier courant.</summary>
    public ObservableCollection<BreadcrumbViewModel> Breadcrumbs { get; } = [];

    /// <summary>Aperçu du rangement suggéré : nombre de fichiers par catégorie.</summary>
    public ObservableCollection<CategoryPreviewViewModel> Suggestion { get; } = [];

    /// <summary>Dossiers ouverts récemment par l'utilisateur.</summary>
    public ObservableCollection<ExplorerFolderViewModel> RecentFolders { get; } = [];

    #endregion

    #region Computed

    public bool IsIdle => !IsBusy;
    public bool HasFolder => !string.IsNullOrEmpty(CurrentPath);
    /// <summary>
    /// RecentFolders is a collection, so nothing raises this automatically; RefreshRecent notifies
    /// it by hand after each rebuild.
    /// </summary>
    public bool HasRecent => RecentFolders.Count > 0;
    public bool CanGoUp => IsIdle && ParentPath is not null;
    public bool HasSelection => SelectedCount > 0;
    /// <summary>Undo needs an idle view and an operation to undo.</summary>
    public bool CanUndo => IsIdle && LastOperationId is not null;

    /// <summary>
    /// Le rangement suggéré ne s'applique qu'une fois la proposition calculée, et jamais pendant
    /// un traitement en cours.
    /// </summary>
    public bool CanApplySuggestion => IsIdle && HasSuggestion;

    /// <summary>
    /// For example, 3 gives "3 éléments sélectionnés" and 0 gives an empty string so nothing shows.
    /// </summary>
    public string SelectionSummary => SelectedCount switch
    {
        0 => string.Empty,
        1 => "1 élément sélectionné",
        _ => $"{SelectedCount} éléments sélectionnés",
    };

    #endregion

    #region Start locations

    [RelayCommand]
    private async Task LoadStartLocationsAsync(CancellationToken cancellationToken)
    {
        // The list is cleared first, so on a failed call the view is left with no start locations
        // and recent folders are not refreshed.
        StartLocations.Clear();

        var locations = await _explorer.GetStartLocationsAsync(cancellationToken);
        if (locations.IsFailure)
            return;

        foreach (var location in locations.Value)
            StartLocations.Add(new ExplorerFolderViewModel(location));

        RefreshRecent();
    }

    private void RefreshRecent()
    {
        RecentFolders.Clear();
        // For "C:\Work\Docs" the label is "Docs"; a drive root such as "D:\" has an empty file
        // name, so the full path is used as its label.
        foreach (var path in _recent.Items)
        {
            var last = Path.GetFileName(path);
            RecentFolders.Add(new ExplorerFolderViewModel(
                new FolderEntry(last is { Length: > 0 } ? last : path, path, null, false)));
        }
        // HasRecent is raised after every rebuild, including after ClearRecent empties the list.
        OnPropertyChanged(nameof(HasRecent));
    }

    #endregion

    #region Navigation

    /// <summary>
    /// OpenAsync ignores blank or whitespace input, so an empty path box does nothing.
    /// </summary>
    [RelayCommand]
    private Task OpenTypedPathAsync() => OpenAsync(PathInput);

    [RelayCommand]
    private void ClearRecent()
    {
        // The stored list is cleared first, then the displayed copy is rebuilt from it.
        _recent.Clear();
        RefreshRecent();
    }

    #endregion

    #region Selection

    [RelayCommand]
    private void SelectAll()
    {
        // Only folders marked selectable are checked, while every file is; SelectNone below
        // unchecks every folder.
        foreach (var folder in Folders.Where(f => f.IsSelectable))
            folder.IsSelected = true;
        foreach (var file in Files)
            file.IsSelected = true;
        // Each view model's IsSelected flag changes without the count being updated, so it is
        // recounted once at the end.
        RecomputeSelection();
    }

    [RelayCommand]
    private void SelectNone()
    {
        foreach (var folder in Folders)
            folder.IsSelected = false;
        foreach (var file in Files)
            file.IsSelected = false;
        RecomputeSelection();
    }

    /// <summary>
    /// Filter and sort changes only rebuild the view from _content; the disk is not read again.
    /// </summary>
    partial void OnSearchTextChanged(string value) => ApplyView();
    partial void OnSortModeChanged(int value) => ApplyView();

    private void ApplyView()
    {
        if (_content is null) return;

        // Both sides are lower-cased and compared ordinally, giving a case-insensitive substring
        // match: "  PHO " becomes "pho" and matches "Photos". An empty needle keeps every item.
        var needle = SearchText.Trim().ToLowerInvariant();
        IEnumerable<FolderEntry> folders = _content.Folders
            .Where(f => needle.Length == 0 || f.Name.ToLowerInvariant().Contains(needle, StringComparison.Ordinal));
        IEnumerable<FileEntry> files = _content.Files
            .Where(f => needle.Length == 0 || f.Name.ToLowerInvariant().Contains(needle, StringComparison.Ordinal));

        // Folders are always sorted by name; SortMode affects files only.
        folders = folders.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase);
        // 1 sorts largest first, 2 most recently modified first, 3 by the enum name of the
        // category then by name; 0 and any other value sort by name.
        files = SortMode switch
        {
            1 => files.OrderByDescending(f => f.SizeBytes),
            2 => files.OrderByDescending(f => f.ModifiedAt),
            3 => files.OrderBy(f => f.Category.ToString(), StringComparer.Ordinal)
                      .ThenBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase),
            _ => files.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase),
        };

        // New view models are created on every rebuild, so earlier check marks are lost;
        // SelectedCount is reset to 0 below to match.
        Folders.Clear();
        foreach (var folder in folders)
            Folders.Add(new ExplorerFolderViewModel(folder));

        Files.Clear();
        foreach (var file in files)
            Files.Add(new ExplorerFileViewModel(file));

        SelectedCount = 0;
    }

    [RelayCommand]
    private async Task OpenAsync(string? path)
    {
        // Null or blank paths return before IsBusy is set, leaving the view untouched.
        if (string.IsNullOrWhiteSpace(path))
            return;

        IsBusy = true;
        try
        {
            var result = await _explorer.ListAsync(path);
            if (result.IsFailure)
            {
                // On failure the previous listing, path and view stay as they were; only the
                // status message changes.
                StatusMessage = result.Error!;
                return;
            }

            // _content must be assigned before ApplyView, which reads it to build the collections.
            _content = result.Value;
            CurrentPath = _content.Path;
            ParentPath = _content.ParentPath;
            PathInput = _content.Path;

            ApplyView();
            BuildBreadcrumbs(_content.Path);
            // Any suggestion is dropped on every successful open, including the refresh that
            // follows a move, rename or apply.
            ClearSuggestion();
            // The path is recorded first, then the displayed list is rebuilt so it appears at
            // once.
            _recent.Add(_content.Path);
            RefreshRecent();

            // For 3 folders and 12 files this reads "3 dossiers · 12 fichiers · " followed by the
            // formatted total size.
            FolderSummary = $"{_content.Folders.Count} dossiers · {_content.Files.Count} fichiers · " +
                            ByteFormatter.Format(_content.TotalBytes);
            StatusMessage = "Sélectionnez des éléments, puis déplacez-les dans un dossier.";
        }
        finally
        {
            // IsBusy is reset in finally, so an exception from the service does not leave the
            // commands disabled.
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanGoUp))]
    private Task GoUpAsync() => OpenAsync(ParentPath);

    /// <summary>
    /// Re-lists the current path, which also re-applies the filter and sort and clears the
    /// selection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasFolder))]
    private Task RefreshAsync() => OpenAsync(CurrentPath);

    #endregion

    #region Manual organization

    /// <summary>Crée un nouveau dossier. Ne déplace, ni ne supprime rien d'autre.</summary>
    public async Task<bool> CreateFolderAsync(string name)
    {
        // CurrentPath is assumed to be set, so this should only be called once a folder is open.
        // It returns false and shows the service error on failure.
        var result = await _explorer.CreateFolderAsync(CurrentPath!, name);
        if (result.IsFailure)
        {
            StatusMessage = result.Error!;
            return false;
        }

        // The refresh comes first because OpenAsync overwrites StatusMessage; setting the message
        // afterwards keeps the creation notice visible.
        await RefreshAsync();
        StatusMessage = $"Dossier « {name} » créé.";
        return true;
    }

    /// <summary>Renomme un élément précis. Ne déplace, ni ne supprime rien d'autre.</summary>
    public async Task<bool> RenameAsync(string path, string newName)
    {
        var result = await _explorer.RenameAsync(path, newName);
        if (result.IsFailure)
        {
            StatusMessage = result.Error!;
            return false;
        }

        // The refresh runs before the message for the same reason as in CreateFolderAsync.
        await RefreshAsync();
        StatusMessage = $"Renommé en « {newName} ».";
        return true;
    }

    /// <summary>Déplace ce qui est sélectionné dans <paramref name="destinationFolder"/>.</summary>
    public async Task MoveSelectionAsync(string destinationFolder)
    {
        // Folders come first, then files, as built by SelectedPaths; with nothing checked the
        // method returns without calling the service.
        var sources = SelectedPaths();
        if (sources.Count == 0)
            return;

        IsBusy = true;
        try
        {
            var result = await _explorer.MoveAsync(sources, destinationFolder);
            if (result.IsFailure)
            {
                StatusMessage = result.Error!;
                return;
            }

            var report = result.Value;
            // A move that cannot be undone clears LastOperationId, so Undo can no longer target an
            // earlier operation.
            LastOperationId = report.CanUndo ? report.PlanId : null;
            await _audit.WriteAsync("Déplacement manuel",
                $"{report.FilesMoved} éléments déplacés vers {destinationFolder}.");
            await RefreshAsync();

            // For 5 moved and 2 refused: "5 éléments déplacés. 2 ont été refusés."
            StatusMessage = report.Failures.Count > 0
                ? $"{report.FilesMoved} éléments déplacés. {report.Failures.Count} ont été refusés."
                : $"{report.FilesMoved} éléments déplacés. L'opération reste annulable.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    #region Undo

    [RelayCommand(CanExecute = nameof(CanUndo))]
    private async Task UndoAsync(CancellationToken cancellationToken)
    {
        // This re-checks the command guard and captures the id before the await, so a later change
        // to the property does not affect this call.
        if (LastOperationId is not { } id)
            return;

        IsBusy = true;
        try
        {
            var result = await _explorer.UndoAsync(id, cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error!;
                return;
            }

            var report = result.Value;
            await _audit.WriteAsync("Annulation", $"{report.FilesMoved} éléments remis à leur place.");
            await RefreshAsync();

            // On partial failure the id is kept so the same undo can be run again.
            if (report.Failures.Count > 0)
            {
                // On garde l'identifiant pour pouvoir retenter l'annulation.
                StatusMessage = $"{report.FilesMoved} éléments remis en place. " +
                                $"{report.Failures.Count} n'ont pas pu l'être sans écraser un travail plus récent.";
            }
            else
            {
                StatusMessage = $"Annulé : {report.FilesMoved} éléments remis à leur place.";
                // The id is cleared only when every item was restored, which disables Undo.
                LastOperationId = null;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    #region Organization suggestion

    /// <summary>
    /// Calcule un rangement <b>agrégé</b> du dossier courant — images ensemble, documents ensemble,
    /// etc. — pour l'appliquer ou l'ignorer.
    /// </summary>
    [RelayCommand(CanExecute = nameof(HasFolder))]
    private async Task SuggestAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        // The earlier plan is dropped before the try block, so a failed planning call leaves no
        // suggestion either.
        ClearSuggestion();
        try
        {
            // CurrentPath is non-null here because the command is guarded by HasFolder.
            var plan = await _organizer.PlanAsync(CurrentPath!, cancellationToken: cancellationToken);
            if (plan.IsFailure)
            {
                StatusMessage = plan.Error!;
                return;
            }

            _suggestion = plan.Value;
            // Categories are listed by file count, largest first, each labelled by FolderNameFor.
            foreach (var (category, count) in _suggestion.CountByCategory.OrderByDescending(p => p.Value))
                Suggestion.Add(new CategoryPreviewViewModel(FolderNameFor(category), count));

            // HasSuggestion depends on the moves, not on the category counts, so a plan with
            // counts but no moves cannot be applied.
            HasSuggestion = _suggestion.Moves.Count > 0;
            SuggestionSummary = HasSuggestion
                ? $"{_suggestion.FileCount} fichiers · {ByteFormatter.Format(_suggestion.TotalBytes)}"
                : string.Empty;
            StatusMessage = HasSuggestion
                ? "Proposition calculée. Rien ne bougera tant que vous ne l'appliquez pas."
                : "Rien à ranger automatiquement ici : les types de fichiers ne sont pas reconnus.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanApplySuggestion))]
    private async Task ApplySuggestionAsync(CancellationToken cancellationToken)
    {
        // This re-checks the plan, since the command state and _suggestion are updated separately.
        if (_suggestion is null)
            return;

        IsBusy = true;
        try
        {
            var result = await _organizer.ApplyAsync(_suggestion, cancellationToken: cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error!;
                return;
            }

            var report = result.Value;
            LastOperationId = report.CanUndo ? report.PlanId : null;
            // The audit text reads _suggestion.RootFolder, so it must be written before
            // ClearSuggestion sets the plan to null.
            await _audit.WriteAsync("Rangement automatique",
                $"{report.FilesMoved} fichiers rangés dans {_suggestion.RootFolder}.", cancellationToken);
            // The applied plan is discarded so it cannot be applied a second time.
            ClearSuggestion();
            await RefreshAsync();
            StatusMessage = $"{report.FilesMoved} fichiers rangés. L'opération reste annulable.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    #endregion

    #region Helpers

    /// <summary>Chemins de tous les éléments cochés, dossiers d'abord puis fichiers.</summary>
    public List<string> SelectedPaths()
        => Folders.Where(f => f.IsSelected).Select(f => f.Path)
            .Concat(Files.Where(f => f.IsSelected).Select(f => f.Path))
            .ToList();

    /// <summary>Recompte la sélection après qu'une case a changé d'état.</summary>
    public void RecomputeSelection()
    {
        // Checked folders and files are counted together; the view calls this after a box changes
        // state.
        SelectedCount = Folders.Count(f => f.IsSelected) + Files.Count(f => f.IsSelected);
    }

    private void ClearSuggestion()
    {
        // All four parts are reset together; HasSuggestion turning false also disables the Apply
        // command.
        _suggestion = null;
        Suggestion.Clear();
        HasSuggestion = false;
        SuggestionSummary = string.Empty;
    }

    private void BuildBreadcrumbs(string path)
    {
        Breadcrumbs.Clear();

        var trail = new List<BreadcrumbViewModel>();
        // This walks up DirectoryInfo.Parent until it is null, inserting each level at the front
        // so the root comes first. "C:\Work\Docs" gives "C:", "Work", "Docs", because the root's
        // trailing separator is trimmed.
        for (var current = new DirectoryInfo(path); current is not null; current = current.Parent)
            trail.Insert(0, new BreadcrumbViewModel(current.Name.TrimEnd(Path.DirectorySeparatorChar), current.FullName));

        // The trail is built fully first, then added to the bound collection in root-to-leaf
        // order.
        foreach (var crumb in trail)
            Breadcrumbs.Add(crumb);
    }

    /// <summary>
    /// This is the display label for each category in the preview; any category not listed is shown
    /// as "Autres".
    /// </summary>
    private static string FolderNameFor(FileCategory category) => category switch
    {
        FileCategory.Image => "Images",
        FileCategory.Video => "Vidéos",
        FileCategory.Audio => "Musique",
        FileCategory.Document => "Documents",
        FileCategory.Pdf => "PDF",
        FileCategory.Word => "Word",
        FileCategory.Excel => "Excel",
        FileCategory.Archive => "Archives",
        FileCategory.Executable => "Programmes",
        FileCategory.Installer => "Installateurs",
        FileCategory.Project => "Projets",
        FileCategory.SourceCode => "Code source",
        FileCategory.Screenshot => "Captures d'écran",
        _ => "Autres",
    };

    #endregion
}
