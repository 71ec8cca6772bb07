using System.Diagnostics;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.FileOrganizer;

/// <summary>
/// Organisation par type de fichier du contrat <see cref="IFileOrganizerService"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>Il ne déplace pas d'abord : il planifie.</b> <see cref="PlanAsync"/> mesure ce qu'il
/// ferait, classe fichier par fichier et détaille chaque déplacement ; rien ne bouge sur le
/// disque. L'opération n'a lieu que sur un plan approuvé, passé à
/// <see cref="ApplyAsync"/> — sur Windows un déplacement n'est pas un geste anodin, et le
/// rangement automatique est une promesse que NorleLin ne fait pas.
/// </para>
/// <para>
/// <b>Tout est revérifié à l'exécution.</b> Le plan est conservé par l'appelant entre aperçu et
/// application : un fichier peut avoir disparu, avoir changé de place ou de nom dans
/// l'intervalle. Chaque déplacement est donc revérifié séparément par
/// <see cref="IPathSafetyGuard.EnsureMovable(string?,string?)"/> avant d'avoir lieu.
/// </para>
/// <para>
/// <b>Propriétaire du journal d'annulation.</b> Le journal est écrit avant le premier
/// déplacement : en cas d'interruption, l'opération reste annulable.
/// </para>
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class FileOrganizerService : IFileOrganizerService
{
    /// <summary>
    /// Noms des dossiers de catégorie, que l'organisation crée elle-même. Les seuls dossiers
    /// qu'une annulation est en droit de retirer.
    /// </summary>
    private static readonly HashSet<string> CategoryFolders =
        new(FileClassifier.AllFolderNames, StringComparer.OrdinalIgnoreCase);

    private readonly IFileClassifier _classifier;
    private readonly IPathSafetyGuard _guard;
    private readonly UndoJournal _journal;
    private readonly ILogger<FileOrganizerService> _logger;

    /// <summary>
    /// Initializes the service. Dependencies are injected via DI.
    /// </summary>
    public FileOrganizerService(
        IFileClassifier classifier,
        IPathSafetyGuard guard,
        UndoJournal journal,
        ILogger<FileOrganizerService> logger)
    {
        _classifier = classifier ?? throw new ArgumentNullException(nameof(classifier));
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async Task<Result<OrganizationPlan>> PlanAsync(
        string folderPath,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The path is validated before any work is queued. A bad folder returns a failure with its
        // code, never an exception.
        var root = ValidateFolder(folderPath);
        if (root.IsFailure)
            return Result.Failure<OrganizationPlan>(root.Error!, root.ErrorCode);

        // The scan is synchronous, so it runs off the caller's thread. A token that is already
        // cancelled stops it before it starts.
        return await Task.Run(
                () => BuildPlan(root.Value!, progress, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<OrganizationReport>> ApplyAsync(
        OrganizationPlan approvedPlan,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(approvedPlan);

        // An empty plan writes no journal record, so there is nothing to undo and CanUndo is
        // false.
        if (approvedPlan.Moves.Count is 0)
            return Result.Success(new OrganizationReport { PlanId = approvedPlan.Id, CanUndo = false });

        var record = new UndoRecord(
            approvedPlan.Id,
            approvedPlan.RootFolder,
            DateTimeOffset.Now,
            approvedPlan.Moves.Select(m => new UndoEntry(m.SourcePath, m.DestinationPath)).ToArray());

        // The journal is written before any file moves, and it lists every planned move, not just
        // the ones that will succeed. If this write fails, the method returns and nothing on disk
        // has changed. If the run is interrupted midway, undo still has a record to work from.
        var written = await _journal.WriteAsync(record, cancellationToken).ConfigureAwait(false);
        if (written.IsFailure)
            return Result.Failure<OrganizationReport>(written.Error!, written.ErrorCode);

        return await Task.Run(
                () => ApplyMoves(approvedPlan, progress, cancellationToken),
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<OrganizationReport>> UndoAsync(
        Guid planId,
        CancellationToken cancellationToken = default)
    {
        var record = await _journal.ReadAsync(planId, cancellationToken).ConfigureAwait(false);
        if (record.IsFailure)
            return Result.Failure<OrganizationReport>(record.Error!, record.ErrorCode);

        return await Task.Run(() => UndoMoves(record.Value!, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<OrganizationReport>>> GetUndoableOperationsAsync(
        CancellationToken cancellationToken = default)
    {
        var records = await _journal.ListAsync(cancellationToken).ConfigureAwait(false);
        if (records.IsFailure)
            return Result.Failure<IReadOnlyList<OrganizationReport>>(records.Error!, records.ErrorCode);

        // FilesMoved here is the number of journal entries, which is the planned moves and not how
        // many actually succeeded.
        return Result.Success<IReadOnlyList<OrganizationReport>>(
            records.Value!.Select(r => new OrganizationReport
            {
                PlanId = r.PlanId,
                FilesMoved = r.Entries.Count,
                CanUndo = true,
            }).ToArray());
    }

    // ------------------------------------------------------------------
    // Planification
    // ------------------------------------------------------------------

    private Result<OrganizationPlan> BuildPlan(
        string root,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var moves = new List<FileMove>();
        var skipped = new List<SkippedFile>();

        // Destinations déjà revendiquées par ce plan, pour éviter que deux fichiers ne se
        // voient attribuer la même porte de sortie. On travaille entièrement dans
        // un espace insensible à la casse : sinon « Photos » et « PHOTOS » seraient deux
        // entrées distinctes, alors que sous Windows elles désignent le même dossier.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var examined = 0;

        // Seuls les fichiers posés directement à la racine sont concernés : c'est « Téléchargements »
        // que l'on vient ranger, pas ses sous-dossiers.
        var enumeration = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        FileInfo[] files;
        try
        {
            // Files that are reparse points are skipped, so links are never moved. Entries that
            // cannot be read are dropped silently instead of failing the whole scan.
            files = new DirectoryInfo(root).GetFiles("*", enumeration);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Result.Failure<OrganizationPlan>($"Le dossier « {root} » est illisible : {ex.Message}");
        }

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The counter counts every file seen, including the ones skipped later, so it reaches
            // files.Length when the loop ends.
            progress?.Report(new ScanProgress(file.Name, ++examined, files.Length, 0));

            var category = _classifier.Classify(file.Name, file.Length);
            // Unrecognised files stay at the root and are reported as skipped, not moved.
            if (category is FileCategory.Unknown)
            {
                skipped.Add(new SkippedFile(file.FullName, "Type de fichier non reconnu."));
                continue;
            }

            var folderName = _classifier.GetFolderName(category);
            var destination = ResolveDestination(root, folderName, file.Name, taken);

            // If the guard refuses a move at planning time, the file lands in Skipped and does not
            // fail the whole plan.
            var movable = _guard.EnsureMovable(file.FullName, destination);
            if (movable.IsFailure)
            {
                // Pas d'exception : une destination refusée est un fichier qu'on ne rangera
                // pas. Le plan le dit.
                skipped.Add(new SkippedFile(file.FullName, movable.Error!));
                continue;
            }

            // A destination is reserved only once the guard accepts it. A rejected file therefore
            // never blocks that name for a later file in the same plan.
            taken.Add(destination);
            moves.Add(new FileMove(file.FullName, destination, category, file.Length));
        }

        return Result.Success(new OrganizationPlan
        {
            RootFolder = root,
            Moves = moves,
            Skipped = skipped,
        });
    }

    /// <summary>
    /// Chemin du fichier à l'intérieur du dossier de catégorie : on conserve le nom d'origine
    /// quand il est libre, et on en invente un sinon. Jamais d'écrasement silencieux.
    /// </summary>
    /// <remarks>
    /// « Libre » s'entend aussi au sein du plan : un nom déjà attribué à un autre fichier
    /// du plan n'est pas réutilisé.
    /// </remarks>
    private static string ResolveDestination(string root, string folderName, string fileName, HashSet<string> taken)
    {
        var folder = Path.Combine(root, folderName);
        var candidate = Path.Combine(folder, fileName);
        // The name must be free both on disk and among the destinations already given out in this
        // plan. Two files with the same name going to the same category folder get distinct
        // targets.
        if (!File.Exists(candidate) && !taken.Contains(candidate))
            return candidate;

        // For a name like ".gitignore", GetFileNameWithoutExtension returns an empty stem and the
        // whole name counts as the extension, which gives " (2).gitignore".
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);

        // The suffix starts at 2, so "rapport.pdf" becomes "rapport (2).pdf", then "rapport
        // (3).pdf". The loop always ends, because the disk and the taken set each hold finitely
        // many names.
        for (var n = 2; ; n++)
        {
            candidate = Path.Combine(folder, $"{stem} ({n}){extension}");
            if (!File.Exists(candidate) && !taken.Contains(candidate))
                return candidate;
        }
    }

    // ------------------------------------------------------------------
    // Application
    // ------------------------------------------------------------------

    private Result<OrganizationReport> ApplyMoves(
        OrganizationPlan plan,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        var failures = new List<CleaningFailure>();
        var moved = 0;
        var bytesMoved = 0L;
        var processed = 0;

        foreach (var move in plan.Moves)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The byte count reported is the total moved before this file, so it lags one file
            // behind.
            progress?.Report(new ScanProgress(Path.GetFileName(move.SourcePath), ++processed, plan.Moves.Count, bytesMoved));

            // Le plan a pu vieillir entre l'aperçu et le clic. On s'en tient à
            // `EnsureMovable` — c'est lui, et lui seul, qui dit si la
            // destination est acceptable.
            var movable = _guard.EnsureMovable(move.SourcePath, move.DestinationPath);
            if (movable.IsFailure)
            {
                failures.Add(new CleaningFailure(move.SourcePath, movable.Error!));
                continue;
            }

            try
            {
                // Disparu entre l'analyse et l'action : échec pour ce fichier seulement,
                // le reste du plan continue.
                if (!File.Exists(move.SourcePath))
                {
                    failures.Add(new CleaningFailure(move.SourcePath, "Le fichier a disparu depuis l'analyse."));
                    continue;
                }

                var directory = Path.GetDirectoryName(move.DestinationPath)!;
                // The category folder is created only when a move is about to happen. Planning
                // never creates folders.
                Directory.CreateDirectory(directory);

                // Pas d'écrasement : si la destination s'est occupée dans l'intervalle, on
                // lève l'erreur (IOException) et le fichier reste à sa place, plutôt que de
                // sacrifier ce qui a pris le nom « prévu ».
                File.Move(move.SourcePath, move.DestinationPath, overwrite: false);
                // Counters go up only after File.Move returns, so a failed move never counts
                // toward CanUndo.
                moved++;
                bytesMoved += move.SizeBytes;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(new CleaningFailure(move.SourcePath, ex.Message));
            }
        }

        stopwatch.Stop();
        _logger.LogInformation(
            "Rangement terminé : {Moved} fichiers déplacés, {Failures} échecs en {Elapsed}.",
            moved, failures.Count, stopwatch.Elapsed);

        return Result.Success(new OrganizationReport
        {
            PlanId = plan.Id,
            FilesMoved = moved,
            BytesMoved = bytesMoved,
            Failures = failures,
            // L'annulation est offerte tant qu'un seul déplacement a abouti. Elle ne
            // restaure que ceux-là.
            CanUndo = moved > 0,
            Duration = stopwatch.Elapsed,
        });
    }

    private Result<OrganizationReport> UndoMoves(UndoRecord record, CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();

        var failures = new List<CleaningFailure>();
        var restored = 0;

        foreach (var entry in record.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // No file at the destination means this entry was never moved, or was moved
                // elsewhere later. Planned moves that failed end up here too, which is why undo
                // restores only what actually moved, even though the journal lists the whole plan.
                if (!File.Exists(entry.To))
                {
                    // Déplacé ailleurs par l'utilisateur entre les deux : ni échec ni restauration.
                    continue;
                }

                // If something now occupies the original path, this entry is left alone rather
                // than overwritten. The file stays in its category folder and is reported as a
                // failure.
                if (File.Exists(entry.From))
                {
                    failures.Add(new CleaningFailure(
                        entry.To,
                        "Un fichier occupe déjà « " + entry.From
                        + " » : restauration abandonnée pour ne rien écraser."));
                    continue;
                }

                var directory = Path.GetDirectoryName(entry.From)!;
                // The original folder is recreated in case it was removed after the tidy-up.
                Directory.CreateDirectory(directory);
                File.Move(entry.To, entry.From, overwrite: false);
                restored++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failures.Add(new CleaningFailure(entry.To, ex.Message));
            }
        }

        stopwatch.Stop();

        // L'opération est close : sans réussite totale, on n'efface pas la trace, on
        // garde l'annulation pour retenter plus tard.
        if (failures.Count is 0)
            _journal.Delete(record.PlanId);

        // This runs even after partial failures. It only removes folders with no entries at all,
        // so a folder that still holds an unrestored file stays.
        RemoveEmptyCategoryFolders(record.RootFolder);

        return Result.Success(new OrganizationReport
        {
            PlanId = record.PlanId,
            FilesMoved = restored,
            Failures = failures,
            CanUndo = false,
            Duration = stopwatch.Elapsed,
        });
    }

    /// <summary>
    /// Retire les dossiers de catégorie restés vides — un dossier « Images » vide n'a pas
    /// de raison d'exister.
    /// </summary>
    /// <remarks>
    /// Une annulation n'est donc pas une stricte restauration byte-pour-byte : elle remet
    /// les fichiers, mais retire les dossiers de catégorie vides. On ne touche ni aux autres
    /// dossiers ni aux fichiers restés à la racine, et jamais à un dossier non vide.
    /// </remarks>
    private void RemoveEmptyCategoryFolders(string rootFolder)
    {
        foreach (var name in CategoryFolders)
        {
            var path = Path.Combine(rootFolder, name);
            try
            {
                // This checks that the folder is empty and then deletes it without recursion. If
                // something appears in between, Delete throws instead of removing content.
                if (Directory.Exists(path) && !Directory.EnumerateFileSystemEntries(path).Any())
                    Directory.Delete(path, recursive: false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Un dossier vide qui reste, et ce sera tout : rien n'a été perdu.
                _logger.LogDebug(ex, "Dossier de catégorie « {Path} » non retiré.", path);
            }
        }
    }

    // ------------------------------------------------------------------
    // Validation
    // ------------------------------------------------------------------

    private static Result<string> ValidateFolder(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            return Result.Failure<string>("Aucun dossier n'a été choisi.", OrganizerErrorCodes.InvalidPath);

        // Relative paths are refused before GetFullPath runs, so a folder never resolves against
        // the process's current directory.
        if (!Path.IsPathFullyQualified(folderPath))
        {
            return Result.Failure<string>(
                $"Le chemin « {folderPath} » doit être absolu et pleinement qualifié.", OrganizerErrorCodes.InvalidPath);
        }

        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath));
        if (!Directory.Exists(full))
            return Result.Failure<string>($"Le dossier « {full} » est introuvable.", OrganizerErrorCodes.FolderNotFound);

        return Result.Success(full);
    }
}
