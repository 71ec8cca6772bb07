/*
 * Lets the user browse folders and change them by hand: listing, creating, renaming and moving
 * items, then undoing a move. Each input is checked before any work is queued on Task.Run:
 * ValidateFolder checks folders, ValidateName checks names, and CheckMove checks each move (the
 * guard, existence and nesting). MoveAsync stores an UndoRecord in the shared UndoJournal.
 * UndoAsync reads that record back by id, returns items without overwriting anything, drops the
 * record only after a full success, and removes category folders left empty.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Models;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.FileOrganizer;

/// <summary>
/// Explorateur manuel du contrat <see cref="IFileExplorerService"/> : lister un dossier, créer,
/// renommer, déplacer ce que l'utilisateur a choisi, et annuler un déplacement.
/// </summary>
/// <remarks>
/// Chaque déplacement passe par <see cref="IPathSafetyGuard.EnsureMovable"/> et n'écrase jamais
/// rien. Le journal d'annulation est écrit avant le premier déplacement, comme pour le rangement.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class FileExplorerService : IFileExplorerService
{
    /// <summary>
    /// IgnoreInaccessible makes enumeration skip entries it cannot open instead of throwing, so
    /// listings and counts silently leave them out.
    /// </summary>
    private static readonly EnumerationOptions Listing = new() { IgnoreInaccessible = true };

    private readonly IPathSafetyGuard _guard;
    private readonly IFileClassifier _classifier;
    private readonly UndoJournal _journal;
    private readonly ILogger<FileExplorerService> _logger;

    public FileExplorerService(
        IPathSafetyGuard guard,
        IFileClassifier classifier,
        UndoJournal journal,
        ILogger<FileExplorerService> logger)
    {
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<FolderEntry>>> GetStartLocationsAsync(CancellationToken cancellationToken = default) =>
        Task.Run(() =>
        {
            // An empty profile gives Downloads an empty path; the Length filter below drops it,
            // along with any special folder that does not exist.
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            (string Name, string Path)[] personal =
            [
                ("Bureau", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
                ("Documents", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)),
                ("Téléchargements", profile.Length > 0 ? Path.Combine(profile, "Downloads") : string.Empty),
                ("Images", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)),
                ("Musique", Environment.GetFolderPath(Environment.SpecialFolder.MyMusic)),
                ("Vidéos", Environment.GetFolderPath(Environment.SpecialFolder.MyVideos)),
            ];

            var locations = personal
                .Where(p => p.Path.Length > 0 && Directory.Exists(p.Path))
                .Select(p => new FolderEntry(p.Name, p.Path, CountItems(p.Path), false))
                .ToList();
            foreach (var drive in DriveInfo.GetDrives())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The pattern binds before &&, so IsReady is read only for fixed or removable
                // drives. Drives carry no item count.
                if (drive.DriveType is DriveType.Fixed or DriveType.Removable && drive.IsReady)
                {
                    locations.Add(new FolderEntry(drive.Name, drive.RootDirectory.FullName, null, false));
                }
            }

            return Result.Success<IReadOnlyList<FolderEntry>>(locations);
        }, cancellationToken);

    /// <inheritdoc />
    public Task<Result<FolderContent>> ListAsync(string path, CancellationToken cancellationToken = default)
    {
        var folder = ValidateFolder(path);
        if (folder.IsFailure)
        {
            // Validation runs on the caller's thread, and a failure comes back as an already
            // completed task.
            return Task.FromResult(Result.Failure<FolderContent>(folder.Error, folder.ErrorCode));
        }

        return Task.Run(() =>
        {
            var directory = new DirectoryInfo(folder.Value);
            try
            {
                // ToArray forces the enumeration inside the try, so an I/O or access error
                // part-way fails the whole listing instead of returning part of it.
                var folders = directory.EnumerateDirectories("*", Listing)
                    .Select(d => new FolderEntry(d.Name, d.FullName, CountItems(d.FullName), _guard.IsProtected(d.FullName)))
                    .ToArray();
                var files = directory.EnumerateFiles("*", Listing)
                    .Select(f => new FileEntry(f.Name, f.FullName, f.Length, f.LastWriteTime, _classifier.Classify(f.Name, f.Length)))
                    .ToArray();
                // ParentPath is null at a drive root.
                return Result.Success(new FolderContent
                {
                    Path = directory.FullName,
                    ParentPath = directory.Parent?.FullName,
                    Folders = folders,
                    Files = files,
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return Result.Failure<FolderContent>($"Le dossier « {directory.FullName} » est illisible : {ex.Message}");
            }
        }, cancellationToken);
    }

    /// <inheritdoc />
    public Task<Result> CreateFolderAsync(string parentPath, string name, CancellationToken cancellationToken = default)
    {
        var parent = ValidateFolder(parentPath);
        if (parent.IsFailure)
        {
            return Task.FromResult(Result.Failure(parent.Error, parent.ErrorCode));
        }

        var invalid = ValidateName(name);
        if (invalid is not null)
        {
            return Task.FromResult(invalid);
        }

        // Directory.CreateDirectory does not fail on a folder that already exists, so this check
        // is what reports the duplicate; it also catches a file with that name. The name is
        // trimmed, so " Photos " creates "Photos".
        var target = Path.Combine(parent.Value, name.Trim());
        if (Directory.Exists(target) || File.Exists(target))
        {
            return Task.FromResult(Result.Failure($"« {name.Trim()} » existe déjà ici."));
        }

        return Task.Run(() => Try(() => Directory.CreateDirectory(target), $"Impossible de créer « {name.Trim()} »"), cancellationToken);
    }

    /// <inheritdoc />
    public Task<Result> RenameAsync(string path, string newName, CancellationToken cancellationToken = default)
    {
        var invalid = ValidateName(newName);
        if (invalid is not null)
        {
            return Task.FromResult(invalid);
        }

        // Trimming first makes "C:\Photos\" yield the parent "C:\" rather than "C:\Photos". A
        // drive root stays "C:\" and has no parent, and a null or empty path yields none either,
        // so both are refused here; this is why path is non-null below.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(path ?? string.Empty));
        if (string.IsNullOrEmpty(parent))
        {
            return Task.FromResult(Result.Failure($"« {path} » ne peut pas être renommé."));
        }

        var target = Path.Combine(parent, newName.Trim());
        // A rename is a move within the same folder, so it gets the same checks; renaming an item
        // to its current name fails because the target exists.
        var movable = CheckMove(path!, target);
        return movable.IsFailure
            ? Task.FromResult(movable)
            : Task.Run(() => Try(() => Move(path!, target), $"Impossible de renommer « {Path.GetFileName(path)} »"), cancellationToken);
    }

    /// <inheritdoc />
    public async Task<Result<OrganizationReport>> MoveAsync(
        IReadOnlyList<string> paths,
        string destinationFolder,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var destination = ValidateFolder(destinationFolder);
        if (destination.IsFailure)
        {
            return Result.Failure<OrganizationReport>(destination.Error, destination.ErrorCode);
        }

        // Seuls les éléments acceptés entrent au journal : un refus n'y laisse aucune entrée que
        // l'annulation prendrait pour un déplacement.
        var failures = new List<CleaningFailure>();
        var accepted = new List<UndoEntry>();
        foreach (var path in paths)
        {
            // Each item keeps its own name; trimming the separator keeps "D:\Tri\" from yielding
            // an empty name.
            var entry = new UndoEntry(path, Path.Combine(destination.Value, Path.GetFileName(Path.TrimEndingDirectorySeparator(path))));
            // Each item is checked before anything moves. For example, moving "D:\A" into
            // "D:\A\Sous" gives "D:\A\Sous\A", which starts with "D:\A\" and is refused; the other
            // items still move.
            var movable = CheckMove(entry.From, entry.To);
            if (movable.IsFailure)
            {
                failures.Add(new CleaningFailure(entry.From, movable.Error));
            }
            else
            {
                accepted.Add(entry);
            }
        }

        // The record exists even when nothing was accepted, so the report still has a PlanId. It
        // is written only when it holds at least one entry.
        var record = new UndoRecord(Guid.NewGuid(), destination.Value, DateTimeOffset.Now, accepted.ToArray());

        // Le journal d'abord : si le déplacement est interrompu, il reste annulable.
        if (accepted.Count > 0)
        {
            var written = await _journal.WriteAsync(record, cancellationToken).ConfigureAwait(false);
            if (written.IsFailure)
            {
                return Result.Failure<OrganizationReport>(written.Error, written.ErrorCode);
            }
        }

        return await Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            var moved = 0;
            foreach (var entry in record.Entries)
            {
                // Cancellation throws between items. Items already moved stay moved, and the
                // journal still lists every accepted entry; UndoAsync copes with this by skipping
                // entries whose target does not exist.
                cancellationToken.ThrowIfCancellationRequested();
                var outcome = Try(() => Move(entry.From, entry.To), "Déplacement impossible");
                if (outcome.IsFailure)
                {
                    failures.Add(new CleaningFailure(entry.From, outcome.Error));
                    continue;
                }

                moved++;
            }

            _logger.LogInformation("Déplacement manuel : {Moved} éléments, {Failures} refusés.", moved, failures.Count);
            return Result.Success(new OrganizationReport
            {
                PlanId = record.PlanId,
                FilesMoved = moved,
                Failures = failures,
                CanUndo = moved > 0,
                Duration = stopwatch.Elapsed,
            });
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<OrganizationReport>> UndoAsync(Guid operationId, CancellationToken cancellationToken = default)
    {
        var record = await _journal.ReadAsync(operationId, cancellationToken).ConfigureAwait(false);
        if (record.IsFailure)
        {
            return Result.Failure<OrganizationReport>(record.Error, record.ErrorCode);
        }

        return await Task.Run(() =>
        {
            var stopwatch = Stopwatch.StartNew();
            var failures = new List<CleaningFailure>();
            var restored = 0;
            foreach (var entry in record.Value.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Jamais déplacé, ou déplacé ailleurs depuis : ni échec ni restauration.
                if (!Exists(entry.To))
                {
                    continue;
                }

                // An occupied original location counts as a failure and the item stays where it
                // is.
                var outcome = Exists(entry.From)
                    ? Result.Failure("Un élément occupe déjà « " + entry.From + " » : restauration abandonnée pour ne rien écraser.")
                    : Try(() => Move(entry.To, entry.From), "Restauration impossible");
                if (outcome.IsFailure)
                {
                    failures.Add(new CleaningFailure(entry.To, outcome.Error));
                    continue;
                }

                restored++;
            }

            // Sans réussite totale, le journal reste pour retenter plus tard.
            if (failures.Count == 0)
            {
                // Skipped entries are not failures, so a record whose items were moved elsewhere
                // is still deleted. Any failure keeps the record, so UndoAsync can be retried with
                // the same id.
                _journal.Delete(operationId);
            }

            // Runs even after failures; a folder still holding an item is kept.
            RemoveEmptyCategoryFolders(record.Value);

            return Result.Success(new OrganizationReport
            {
                PlanId = operationId,
                FilesMoved = restored,
                Failures = failures,
                CanUndo = false,
                Duration = stopwatch.Elapsed,
            });
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Un rangement automatique est annulé ici aussi : les dossiers de catégorie qu'il a remplis,
    /// directement sous le dossier rangé, sont retirés s'ils sont restés vides. Un déplacement
    /// manuel ne vise jamais un tel dossier, qui reste en place.
    /// </summary>
    private void RemoveEmptyCategoryFolders(UndoRecord record)
    {
        // Keeps only folders that sit directly under RootFolder and bear a category name. For
        // example, with RootFolder "D:\Tri", the target "D:\Tri\Images\a.jpg" gives
        // "D:\Tri\Images", which is kept. A manual move to "D:\Tri" gives "D:\Tri", whose parent
        // is "D:\", so it is dropped.
        var folders = record.Entries
            .Select(e => Path.GetDirectoryName(e.To))
            .Where(f => f is not null
                        && string.Equals(Path.GetDirectoryName(f), record.RootFolder, StringComparison.OrdinalIgnoreCase)
                        && FileClassifier.AllFolderNames.Contains(Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in folders)
        {
            try
            {
                // The folder is deleted only when empty and never recursively, so a folder the
                // user has since filled stays.
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder!).Any())
                {
                    Directory.Delete(folder!, recursive: false);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Dossier de catégorie « {Path} » non retiré.", folder);
            }
        }
    }

    /// <summary>Through the guard, never onto an existing item, never into itself.</summary>
    private Result CheckMove(string source, string target)
    {
        // The guard's failure is returned unchanged, so its message and code reach the caller.
        var movable = _guard.EnsureMovable(source, target);
        if (movable.IsFailure)
        {
            return movable;
        }

        if (!Exists(source))
        {
            return Result.Failure($"« {source} » n'existe plus.");
        }

        if (Exists(target))
        {
            return Result.Failure($"« {target} » existe déjà : rien n'est écrasé.");
        }

        // Appending the separator keeps sibling names apart: "D:\Dossier2" does not start with
        // "D:\Dossier\", so it is not taken as inside "D:\Dossier", while "D:\Dossier\Sous" is.
        return target.StartsWith(Path.TrimEndingDirectorySeparator(source) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? Result.Failure($"« {source} » ne peut pas être déplacé dans lui-même.")
            : Result.Success();
    }

    private static Result<string> ValidateFolder(string path)
    {
        // Rejects relative paths and drive-relative ones such as "C:dossier", which would resolve
        // against the current directory.
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))
        {
            return Result.Failure<string>($"Le chemin « {path} » doit être absolu et pleinement qualifié.", OrganizerErrorCodes.InvalidPath);
        }

        // GetFullPath collapses segments such as "..", and trimming gives one form per folder; a
        // drive root keeps its separator.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return Directory.Exists(full)
            ? Result.Success(full)
            : Result.Failure<string>($"Le dossier « {full} » est introuvable.", OrganizerErrorCodes.FolderNotFound);
    }

    /// <summary>
    /// Returns null when the name is acceptable. "." and ".." are refused after trimming, and the
    /// explicit list refuses separators, the colon and wildcards whatever the platform list holds.
    /// </summary>
    private static Result? ValidateName(string name) =>
        string.IsNullOrWhiteSpace(name) || name.Trim() is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.IndexOfAny(['\\', '/', ':', '*', '?', '"', '<', '>', '|']) >= 0
            ? Result.Failure($"« {name} » n'est pas un nom valide.")
            : null;

    private static int? CountItems(string path)
    {
        try
        {
            // Take(1000) stops counting at 1000, so a folder holding 5000 entries reports 1000;
            // null means the folder could not be read.
            return Directory.EnumerateFileSystemEntries(path, "*", Listing).Take(1000).Count();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    /// <summary>
    /// Both File.Move with overwrite set to false and Directory.Move throw when the target exists,
    /// so a target that appears after CheckMove still causes a failure rather than being
    /// overwritten.
    /// </summary>
    private static void Move(string source, string target)
    {
        if (Directory.Exists(source))
        {
            Directory.Move(source, target);
        }
        else
        {
            File.Move(source, target, overwrite: false);
        }
    }

    /// <summary>
    /// Turns I/O and access errors into a logged failure whose message starts with the given text;
    /// any other exception is not caught and faults the calling task.
    /// </summary>
    private Result Try(Action action, string failure)
    {
        try
        {
            action();
            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "{Failure}.", failure);
            return Result.Failure($"{failure} : {ex.Message}");
        }
    }
}
