/*
 * Scans and deletes disposable files on Windows. ScanAsync asks each selected provider for its
 * directories and walks them recursively on a thread-pool task. It keeps only files the path guard
 * accepts, producing one CleaningItem per provider that found files. CleanAsync then deletes each
 * path of an approved scan one by one and tallies deleted files, freed bytes and per-file failures
 * into a report. The guard is consulted at scan time and again just before each deletion, so a
 * path that became forbidden in between is refused rather than deleted.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Services.Cleaning;

/// <summary>
/// Service de nettoyage basé sur des fournisseurs de cibles.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class CleaningService : ICleaningService
{
    /// <summary>Options d'énumération : profondeur infinie, aucune exception sur les dossiers inaccessibles.</summary>
    private static readonly EnumerationOptions FileEnumeration = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint
    };
    /// <summary>
    /// Snapshot of the providers taken at construction; every scan selects from this fixed list by
    /// category.
    /// </summary>
    private readonly IReadOnlyList<ICleaningTargetProvider> _providers;
    /// <summary>
    /// Consulted once per file while scanning and again immediately before each deletion.
    /// </summary>
    private readonly IPathSafetyGuard _guard;
    private readonly ILogger<CleaningService> _logger;

    public CleaningService(
        IEnumerable<ICleaningTargetProvider> providers,
        IPathSafetyGuard guard,
        ILogger<CleaningService> logger)
    {
        if (providers is null) throw new ArgumentNullException(nameof(providers));
        _guard = guard ?? throw new ArgumentNullException(nameof(guard));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Copying to an array fixes the provider set, so a lazily evaluated or later-changed
        // source cannot alter what scans see.
        _providers = providers.ToArray();
    }

    /// <inheritdoc />
    public async Task<Result<CleaningScanResult>> ScanAsync(
        IReadOnlyCollection<CleaningCategory> categories,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (categories is null) throw new ArgumentNullException(nameof(categories));

        // An empty category collection means every provider; otherwise providers keep their
        // registration order, and a category no provider serves simply yields nothing.
        IReadOnlyList<ICleaningTargetProvider> selected = categories.Count == 0
            ? _providers
            : _providers.Where(p => categories.Contains(p.Category)).ToArray();

        var items = new List<CleaningItem>(selected.Count);
        int processed = 0;

        foreach (ICleaningTargetProvider provider in selected)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reported before each provider runs, so the count is providers finished so far: with
            // 3 selected, reports read 0/3, 1/3, 2/3, then the final 3/3 below. The byte figure
            // stays zero while scanning.
            progress?.Report(new ScanProgress(provider.DisplayName, processed, selected.Count, 0L));

            // The filesystem walk is synchronous, so it runs on the thread pool; providers are
            // still scanned one after another, not in parallel.
            CleaningItem item = await Task.Run(
                    () => ScanProvider(provider, cancellationToken),
                    cancellationToken)
                .ConfigureAwait(false);

            // Providers whose directories yielded no deletable file are left out, so the result
            // may hold fewer items than providers selected.
            if (item.FileCount > 0)
            {
                items.Add(item);
            }

            processed++;
        }

        progress?.Report(new ScanProgress("Analyse terminée", processed, selected.Count, 0L));
        return Result.Success(new CleaningScanResult { Items = items });
    }

    /// <inheritdoc />
    public async Task<Result<CleaningReport>> CleanAsync(
        CleaningScanResult approvedScan,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (approvedScan is null) throw new ArgumentNullException(nameof(approvedScan));

        var stopwatch = Stopwatch.StartNew();
        var failures = new List<CleaningFailure>();
        int totalFiles = approvedScan.TotalFileCount;
        long bytesFreed = 0;
        int filesDeleted = 0;
        int processed = 0;

        foreach (CleaningItem item in approvedScan.Items)
        {
            foreach (string path in item.Paths)
            {
                // Cancellation throws out of the loop, so files already deleted stay deleted and
                // no report is returned.
                cancellationToken.ThrowIfCancellationRequested();

                DeleteOutcome outcome = await Task.Run(() => DeleteFile(path), cancellationToken)
                    .ConfigureAwait(false);

                // A vanished file matches neither case: it counts as processed but neither as
                // deleted nor as a failure.
                switch (outcome)
                {
                    case { Deleted: true } success:
                        filesDeleted++;
                        bytesFreed += success.Bytes;
                        break;
                    case { Failure: { } failure }:
                        failures.Add(failure);
                        break;
                }

                // Refused and vanished paths advance the counter too, so progress counts every
                // path attempted, not only deletions.
                processed++;
                progress?.Report(new ScanProgress(path, processed, totalFiles, bytesFreed));
            }
        }

        stopwatch.Stop();
        _logger.LogInformation(
            "Nettoyage terminé : {Files} fichiers, {Bytes} octets libérés, {Failures} échecs en {Elapsed}.",
            filesDeleted, bytesFreed, failures.Count, stopwatch.Elapsed);

        // Per-file failures never turn the result into an error; callers must inspect Failures to
        // see what was refused.
        return Result.Success(new CleaningReport
        {
            BytesFreed = bytesFreed,
            FilesDeleted = filesDeleted,
            Failures = failures,
            Duration = stopwatch.Elapsed
        });
    }

    /// <summary>
    /// Énumère un fournisseur en ne conservant que les fichiers réellement supprimables.
    /// </summary>
    private CleaningItem ScanProvider(ICleaningTargetProvider provider, CancellationToken cancellationToken)
    {
        var paths = new List<string>();
        long bytes = 0;

        foreach (string directory in provider.GetTargetDirectories())
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Blank or missing directories are skipped silently, since a folder may disappear
            // between resolution and scanning.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                continue;
            }

            // FileEnumeration replaces the default skip set of hidden and system attributes with
            // reparse points only, so hidden and system files are included while symbolic links
            // and junctions are neither listed nor followed.
            foreach (FileInfo file in EnumerateFilesSafely(directory, provider, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Files the guard rejects are dropped here so they never reach the scan result.
                if (_guard.EnsureDeletable(file.FullName).IsFailure)
                {
                    continue;
                }

                paths.Add(file.FullName);
                // The size reflects scan time; files of 1,024 and 2,048 bytes give SizeBytes
                // 3,072.
                bytes += file.Length;
            }
        }

        return new CleaningItem
        {
            Category = provider.Category,
            DisplayName = provider.DisplayName,
            Description = provider.Description,
            Paths = paths,
            SizeBytes = bytes,
            FileCount = paths.Count
        };
    }

    /// <summary>
    /// Énumère paresseusement les fichiers d'un dossier ; une lecture refusée interrompt ce dossier sans échec.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateFilesSafely(
        string directory,
        ICleaningTargetProvider provider,
        CancellationToken cancellationToken)
    {
        // C# forbids yield return inside a try block that has a catch, so the enumerator is driven
        // by hand: creation and MoveNext sit inside try, the yield stays outside.
        IEnumerator<FileInfo> enumerator;
        try
        {
            // Because this is an iterator, nothing here runs until the caller's first MoveNext.
            enumerator = new DirectoryInfo(directory).EnumerateFiles("*", FileEnumeration).GetEnumerator();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            _logger.LogDebug(ex, "Dossier « {Directory} » illisible pour {Category}.", directory, provider.Category);
            yield break;
        }

        using (enumerator)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                FileInfo? file;
                try
                {
                    // An access or IO error while advancing ends the whole recursive walk of this
                    // root; files already yielded are kept, files not yet reached are skipped.
                    if (!enumerator.MoveNext()) break;
                    file = enumerator.Current;
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                {
                    _logger.LogDebug(ex, "Énumération interrompue dans « {Directory} ».", directory);
                    break;
                }

                yield return file;
            }
        }
    }

    /// <summary>
    /// Supprime un fichier après revalidation de sécurité juste avant l'action.
    /// </summary>
    private DeleteOutcome DeleteFile(string path)
    {
        // The guard runs again at deletion time because the approved scan may be stale; a refusal
        // becomes a recorded failure, not an exception.
        Result safety = _guard.EnsureDeletable(path);
        if (safety.IsFailure)
        {
            _logger.LogWarning("Suppression refusée pour « {Path} » : {Reason}", path, safety.Error);
            return DeleteOutcome.Refused(new CleaningFailure(path, safety.Error!));
        }

        try
        {
            var file = new FileInfo(path);
            // A file removed since the scan is not treated as an error.
            if (!file.Exists)
            {
                return DeleteOutcome.Vanished();
            }

            // Length is read before deletion because it cannot be read once the file is gone.
            long length = file.Length;
            if (file.IsReadOnly)
            {
                // Deleting a read-only file throws UnauthorizedAccessException, so the attribute
                // is cleared first; if deletion then fails, the attribute stays cleared.
                file.IsReadOnly = false;
            }

            file.Delete();
            return DeleteOutcome.Success(length);
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only access and IO exceptions become failures; any other exception propagates out of
            // CleanAsync.
            return DeleteOutcome.Refused(new CleaningFailure(path, "Accès refusé : " + ex.Message));
        }
        catch (IOException ex)
        {
            // Every IOException, not only sharing violations, is reported with this prefix.
            return DeleteOutcome.Refused(new CleaningFailure(path, "Fichier en cours d'utilisation : " + ex.Message));
        }
    }

    /// <summary>Résultat interne d'une tentative de suppression.</summary>
    private readonly record struct DeleteOutcome(bool Deleted, long Bytes, CleaningFailure? Failure)
    {
        /// <summary>
        /// The three factories give the only shapes CleanAsync distinguishes: deleted with bytes,
        /// refused with a failure, or vanished with neither.
        /// </summary>
        public static DeleteOutcome Success(long bytes) => new(true, bytes, null);
        public static DeleteOutcome Refused(CleaningFailure failure) => new(false, 0, failure);
        public static DeleteOutcome Vanished() => new(false, 0, null);
    }
}
