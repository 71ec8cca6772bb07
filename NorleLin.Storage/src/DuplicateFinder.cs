using System.Security.Cryptography;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Models;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Storage;

/// <summary>
/// Recherche les doublons par empreintes successives.
///
/// <para>La stratégie coûte progressivement plus cher, pour ne payer que pour les
/// candidats encore crédibles :</para>
/// <list type="number">
///   <item><description>groupage par taille (gratuit, élimine l'immense majorité) ;</description></item>
///   <item><description>empreinte des premiers octets (8 Ko) ;</description></item>
///   <item><description>empreinte complète, seulement pour les survivants.</description></item>
/// </list>
/// <para>Les fichiers vides et trop petits sont exclus : ce sont souvent des verrous ou
/// des marqueurs, et leur « suppression » ne récupère rien.</para>
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DuplicateFinder : IDuplicateFinder
{
    /// <summary>
    /// Only the first 8 KB are hashed at the partial stage. Files of equal size that differ only
    /// after this prefix still get past it, and only the full hash splits them.
    /// </summary>
    private const int PartialHashBytes = 8 * 1024;
    /// <summary>
    /// Files under 1 KB, including empty ones, never become candidates. A 1023-byte file is
    /// skipped, while a 1024-byte file is kept.
    /// </summary>
    private const long MinimumFileSize = 1024;

    private readonly ILogger<DuplicateFinder> _logger;

    public DuplicateFinder(ILogger<DuplicateFinder> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<Result<IReadOnlyList<DuplicateGroup>>> FindAsync(
        StorageScanOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var roots = StorageScanRoots.Resolve(options);
        if (roots.IsFailure)
        {
            // Root resolution failures are passed through with their error code, before any disk
            // access.
            return Result.Failure<IReadOnlyList<DuplicateGroup>>(roots.Error, roots.ErrorCode);
        }

        // The scan is synchronous file I/O, so it runs on the thread pool. A token cancelled
        // before start prevents it from running at all. During the scan, cancellation surfaces as
        // OperationCanceledException, not as a failure Result.
        return await Task.Run(() =>
        {
            // 1. Groupage par taille : aucun coût d'E/S de contenu.
            var bySize = GroupBySize(roots.Value, options.Scope, progress, cancellationToken);

            // 2. Empreinte partielle, uniquement pour les groupes de taille identique.
            var byPartial = Refine(bySize, PartialHash, "Empreinte partielle", progress, cancellationToken);

            // 3. Empreinte complète pour départager ce qui a survécu aux deux premiers
            //    cribles.
            var byFull = Refine(byPartial, FullHash, "Empreinte complète", progress, cancellationToken);

            // Refine already removes singletons, so this Count > 1 filter repeats the guarantee.
            // Paths are sorted case-insensitively to give a stable order on Windows.
            var groups = byFull
                .Where(g => g.Value.Count > 1)
                .Select(g => new DuplicateGroup(
                    g.Key.Hash,
                    g.Key.Size,
                    g.Value.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray()))
                .OrderByDescending(g => g.ReclaimableBytes)
                .ToArray();

            _logger.LogInformation(
                "Doublons : {Groups} groupes, {Bytes} octets récupérables.",
                groups.Length, groups.Sum(g => g.ReclaimableBytes));

            return Result.Success<IReadOnlyList<DuplicateGroup>>(groups);
        }, cancellationToken).ConfigureAwait(false);
    }

    private Dictionary<HashKey, List<string>> GroupBySize(
        IReadOnlyList<string> roots,
        StorageScanScope scope,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var bySize = new Dictionary<HashKey, List<string>>();
        var counted = 0;

        foreach (var root in roots)
        {
            foreach (var file in EnumerateFiles(root, scope, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();

                long length;
                // Reading Length can fail for a file deleted or denied after enumeration. Such a
                // file is skipped, not reported.
                try { length = file.Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }

                if (length < MinimumFileSize)
                {
                    continue;
                }

                // L'empreinte est laissée vide à ce stade : seule la taille fait foi.
                var key = new HashKey(length, string.Empty);
                if (!bySize.TryGetValue(key, out var paths))
                {
                    bySize[key] = paths = new List<string>();
                }
                paths.Add(file.FullName);

                // Progress is reported every 256 files counted, which covers only files of 1 KB or
                // more.
                if ((++counted) % 256 == 0)
                {
                    progress?.Report(new ScanProgress($"Recensement : {file.Name}", counted));
                }
            }
        }

        // Seuls les groupes de taille commune sont gardés.
        return bySize.Where(g => g.Value.Count > 1)
                     .ToDictionary(g => g.Key, g => g.Value);
    }

    /// <summary>
    /// Sépare chaque groupe selon l'empreinte produite par <paramref name="computeHash"/>,
    /// et jette les groupes devenus singletons.
    /// </summary>
    private Dictionary<HashKey, List<string>> Refine(
        Dictionary<HashKey, List<string>> candidates,
        Func<string, string?> computeHash,
        string stageName,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var refined = new Dictionary<HashKey, List<string>>();
        var processed = 0;
        var total = candidates.Sum(g => g.Value.Count);

        foreach (var (key, paths) in candidates)
        {
            foreach (var path in paths)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var hash = computeHash(path);
                processed++;

                // The counter is incremented before this check, so progress still counts
                // unreadable files against the total.
                if (hash is null) continue;

                // Une empreinte illisible (fichier verrouillé, supprimé entre temps) sort des candidats.
                var newKey = new HashKey(key.Size, hash);
                if (!refined.TryGetValue(newKey, out var group))
                {
                    refined[newKey] = group = new List<string>();
                }
                group.Add(path);

                if (processed % 32 == 0)
                {
                    progress?.Report(new ScanProgress(
                        $"{stageName} : {Path.GetFileName(path)}", processed, total));
                }
            }
        }

        // A group left with one path after splitting has no duplicate, so it is discarded before
        // the next, more expensive stage.
        return refined.Where(g => g.Value.Count > 1)
                      .ToDictionary(g => g.Key, g => g.Value);
    }

    /// <summary>Empreinte des <see cref="PartialHashBytes"/> premiers octets.</summary>
    private string? PartialHash(string path)
    {
        return ComputeHash(path, PartialHashBytes);
    }

    /// <summary>Empreinte du fichier entier, en flux : mémoire constante quelle que soit la taille.</summary>
    private string? FullHash(string path)
    {
        return ComputeHash(path, null);
    }

    /// <param name="maxBytes">Nombre d'octets à lire, ou <c>null</c> pour tout le fichier.</param>
    private string? ComputeHash(string path, int? maxBytes)
    {
        try
        {
            // FileShare.ReadWrite | Delete lets the hash proceed while other processes have the
            // file open. This means content may change between the partial and full stages.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete,
                bufferSize: 64 * 1024,
                FileOptions.SequentialScan);

            using var sha = SHA256.Create();

            if (maxBytes is null)
            {
                // With no limit, the whole stream is hashed through the 64 KB buffer, so memory
                // does not grow with file size.
                return Convert.ToHexString(sha.ComputeHash(stream));
            }

            var buffer = new byte[maxBytes.Value];
            // ReadAtLeast with throwOnEndOfStream false returns fewer bytes for short files. Only
            // the bytes actually read are hashed, so a 2 KB file hashes 2048 bytes, not 8192 with
            // zero padding.
            var read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return Convert.ToHexString(sha.ComputeHash(buffer, 0, read));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Empreinte impossible pour « {Path} ».", path);
            // Null means the file could not be read. Refine drops such a path from every group
            // rather than failing the whole scan.
            return null;
        }
    }

    /// <summary>
    /// Parcours itératif (pile) et non récursif.
    /// </summary>
    private IEnumerable<FileInfo> EnumerateFiles(
        string root, StorageScanScope scope, CancellationToken cancellationToken)
    {
        var pending = new Stack<string>();
        pending.Push(root);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = pending.Pop();

            // The exclusion check runs on each popped directory, so an excluded subtree is never
            // listed or descended into.
            if (StorageScanRoots.IsExcluded(current, scope)) continue;

            FileInfo[] files;
            string[] subDirectories;
            try
            {
                var directory = new DirectoryInfo(current);
                files = directory.GetFiles("*", StorageScanRoots.Enumeration);
                // Subdirectories are listed separately, and only after GetFiles succeeds. A
                // failure in either call skips the whole directory, both its files and its
                // children.
                subDirectories = Directory.GetDirectories(current, "*", StorageScanRoots.Enumeration);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Dossier « {Path} » illisible.", current);
                continue;
            }

            foreach (var subDirectory in subDirectories)
            {
                // The stack gives depth-first order without recursion, so very deep trees cannot
                // overflow the call stack.
                pending.Push(subDirectory);
            }

            foreach (var file in files) yield return file;
        }
    }

    /// <summary>Clé de regroupement : même taille <b>et</b> même empreinte.</summary>
    private readonly record struct HashKey(long Size, string Hash);
}
