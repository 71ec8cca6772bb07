using System.Diagnostics;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Models;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Storage;

/// <summary>
/// Mesure l'occupation des dossiers : <c>WizTree</c> en mode natif, simplifié, sûr — sans
/// <c>P/Invoke</c> ni support NTFS direct. Le balayage est itératif (<c>Stack</c>) pour tenir sur une
/// arborescence profonde sans saturer la pile ; il suit les règles de toute analyse (annulation dans la
/// boucle, progression bornée en fréquence, jamais d'exception non gérée). On ne suit pas les réparse
/// points (anti-boucle, cf. <see cref="StorageScanRoots.Enumeration"/>).
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class StorageAnalyzer : IStorageAnalyzer
{
    /// <summary>Borne du top N « plus gros fichiers » : budget mémoire fixe (ordre de grandeur).</summary>
    private const int LargestFilesKept = 100;

    /// <summary>Borne des sous-arbres conservés par nœud dans l'UI (ordre de grandeur).</summary>
    private const int ChildrenKeptPerNode = 25;

    /// <summary>
    /// En deçà de ce poids relatif au total des sous-dossiers, un sous-dossier n'est pas listé (sa taille
    /// reste comptée dans celle du parent) : 0,5 %, un ordre de grandeur.
    /// </summary>
    private const double MinimumChildShare = 0.005;

    /// <summary>Libellé du nœud racine agrégé des dossiers personnels.</summary>
    private const string UserFoldersLabel = "Dossiers personnels";

    private readonly ILogger<StorageAnalyzer> _logger;

    /// <summary>Journalise le rapport final et les zones illisibles ; un analyseur stateless, sans cache.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="logger"/> est <c>null</c>.</exception>
    public StorageAnalyzer(ILogger<StorageAnalyzer> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Mesure le ou les dossiers du périmètre. Le balayage, synchrone, s'exécute hors du thread appelant
    /// (<c>Task.Run</c>) ; <c>ConfigureAwait(false)</c> : la progression passe par <c>IProgress</c>,
    /// aucun contexte de synchronisation requis.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="options"/> est <c>null</c>.</exception>
    /// <exception cref="OperationCanceledException"><paramref name="cancellationToken"/> est annulé : aucun résultat partiel.</exception>
    public async Task<Result<StorageAnalysisResult>> AnalyzeAsync(
        StorageScanOptions options,
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        Result<IReadOnlyList<string>> roots = StorageScanRoots.Resolve(options);
        if (roots.IsFailure)
        {
            return Result.Failure<StorageAnalysisResult>(roots.Error!, roots.ErrorCode);
        }

        return await Task.Run(() => Analyze(options, roots.Value, progress, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    private Result<StorageAnalysisResult> Analyze(
        StorageScanOptions options,
        IReadOnlyList<string> roots,
        IProgress<ScanProgress>? progress,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        var largest = new LargestFilesTracker(LargestFilesKept);
        var measuredRoots = new List<StorageNode>(roots.Count);
        var visited = 0;

        foreach (string root in roots)
        {
            cancellationToken.ThrowIfCancellationRequested();
            StorageNode? measured = Walk(root, options.Scope, largest, progress, ref visited, cancellationToken);
            if (measured is not null)
            {
                measuredRoots.Add(measured);
            }
        }

        stopwatch.Stop();

        string label = options.Scope == StorageScanScope.Quick ? UserFoldersLabel : roots[0];

        // Dossiers personnels ou racines multiples : un nœud « virtuel » agrège les racines mesurées,
        // afin de toujours exposer un arbre unique.
        StorageNode tree;
        if (measuredRoots.Count == 1 && options.Scope != StorageScanScope.Quick)
        {
            tree = measuredRoots[0];
        }
        else
        {
            tree = new StorageNode
            {
                Path = label,
                Name = label,
                IsDirectory = true,
                SizeBytes = measuredRoots.Sum(static child => child.SizeBytes),
                Children = Prune(measuredRoots),
            };
        }

        _logger.LogInformation(
            "Analyse de stockage terminée : {Visited} dossiers, {Bytes} octets en {Elapsed}.",
            visited, tree.SizeBytes, stopwatch.Elapsed);

        return Result.Success(new StorageAnalysisResult
        {
            RootPath = label,
            Tree = tree,
            LargestFiles = largest.ToList(),
            Duration = stopwatch.Elapsed,
        });
    }

    /// <summary>
    /// Cadre de la pile explicite : un dossier en cours de balayage. Ses sous-dossiers mesurés sont
    /// élagués au dépilement ; leur taille reste comptée dans celle du parent, listés ou non.
    /// </summary>
    private sealed class Frame
    {
        public Frame(string path, Frame? parent)
        {
            Path = path;
            Parent = parent;
            Children = [];
        }

        /// <summary>Chemin complet du dossier mesuré par ce cadre.</summary>
        public string Path { get; }

        /// <summary>Dossier englobant, <c>null</c> pour la racine du balayage.</summary>
        public Frame? Parent { get; }

        /// <summary>Vrai une fois que les fichiers directs du dossier ont été mesurés (première descente).</summary>
        public bool Expanded { get; set; }

        /// <summary>Octets des fichiers directs du dossier, puis de ses sous-dossiers à mesure qu'ils sont dépilés.</summary>
        public long OwnSize { get; set; }

        /// <summary>Sous-dossiers mesurés ; élagués seulement quand le cadre est dépilé.</summary>
        public List<StorageNode> Children { get; }

        /// <summary>
        /// Construit le nœud du dossier une fois tous ses enfants mesurés. Sans nom de fichier (racine
        /// du volume, <c>C:\</c>), le chemin complet sert de nom affiché.
        /// </summary>
        public StorageNode ToNode(IReadOnlyList<StorageNode> prunedChildren)
        {
            string name = System.IO.Path.GetFileName(Path);
            return new StorageNode
            {
                Path = Path,
                Name = name is { Length: > 0 } ? name : Path,
                SizeBytes = OwnSize,
                IsDirectory = true,
                Children = prunedChildren,
            };
        }
    }

    /// <summary>
    /// Conserve les plus gros fichiers vus : tas min borné, le plus petit est évincé au-delà de la capacité.
    /// </summary>
    private sealed class LargestFilesTracker
    {
        private readonly int _capacity;
        private readonly PriorityQueue<StorageNode, long> _queue;

        public LargestFilesTracker(int capacity)
        {
            _capacity = capacity;
            _queue = new PriorityQueue<StorageNode, long>();
        }

        public void Offer(StorageNode file)
        {
            _queue.Enqueue(file, file.SizeBytes);
            if (_queue.Count > _capacity)
            {
                _queue.Dequeue();
            }
        }

        /// <summary>Les fichiers conservés, du plus gros au plus petit.</summary>
        public IReadOnlyList<StorageNode> ToList()
        {
            return _queue.UnorderedItems
                .Select(static item => item.Element)
                .OrderByDescending(static file => file.SizeBytes)
                .ToArray();
        }
    }

    /// <summary>
    /// Balaie <paramref name="rootPath"/> en profondeur, en taille mesurée bottom-up : la taille d'un
    /// dossier s'ajoute à celle de son parent au moment où il est dépilé.
    /// </summary>
    private StorageNode? Walk(
        string rootPath,
        StorageScanScope scope,
        LargestFilesTracker largest,
        IProgress<ScanProgress>? progress,
        ref int visited,
        CancellationToken cancellationToken)
    {
        if (!Directory.Exists(rootPath) || StorageScanRoots.IsExcluded(rootPath, scope))
        {
            return null;
        }

        var stack = new Stack<Frame>();
        stack.Push(new Frame(rootPath, parent: null));

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Frame frame = stack.Peek();

            if (!frame.Expanded)
            {
                frame.Expanded = true;
                visited++;

                MeasureFiles(frame, largest);

                // Progression bornée : un rapport tous les 64 dossiers, pas par dossier, pour que l'UI
                // soit réveillée sans saturer.
                if (visited % 64 == 0)
                {
                    progress?.Report(new ScanProgress(frame.Path, visited, TotalCount: null, frame.OwnSize));
                }

                foreach (string subdirectory in EnumerateDirectories(frame.Path))
                {
                    if (!StorageScanRoots.IsExcluded(subdirectory, scope))
                    {
                        stack.Push(new Frame(subdirectory, frame));
                    }
                }

                continue;
            }

            stack.Pop();
            StorageNode node = frame.ToNode(Prune(frame.Children));
            if (frame.Parent is null)
            {
                return node;
            }

            frame.Parent.Children.Add(node);
            frame.Parent.OwnSize += node.SizeBytes;
        }

        return null;
    }

    /// <summary>
    /// Cumule les octets des fichiers directs du dossier dans sa taille et alimente le suivi du top N.
    /// Un fichier dont la taille est illisible est ignoré.
    /// </summary>
    private void MeasureFiles(Frame frame, LargestFilesTracker largest)
    {
        try
        {
            foreach (FileInfo file in new DirectoryInfo(frame.Path).EnumerateFiles("*", StorageScanRoots.Enumeration))
            {
                long length;
                try
                {
                    length = file.Length;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }

                frame.OwnSize += length;
                largest.Offer(new StorageNode
                {
                    Path = file.FullName,
                    Name = file.Name,
                    SizeBytes = length,
                    IsDirectory = false,
                    LastAccessed = SafeLastAccess(file),
                });
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Fichiers illisibles dans « {Path} ».", frame.Path);
        }
    }

    /// <summary>
    /// Énumère les sous-dossiers du dossier ; <c>IgnoreInaccessible</c> reste un filet, une erreur
    /// d'E/S ou d'accès donne une liste vide.
    /// </summary>
    private IEnumerable<string> EnumerateDirectories(string path)
    {
        try
        {
            return Directory.EnumerateDirectories(path, "*", StorageScanRoots.Enumeration).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Sous-dossiers illisibles dans « {Path} ».", path);
            return [];
        }
    }

    /// <summary>
    /// Écarte les sous-dossiers de moins de <see cref="MinimumChildShare"/> du total des sous-dossiers
    /// et garde les <see cref="ChildrenKeptPerNode"/> plus gros. Appelé une seule fois, au dépilement du
    /// parent : les enfants, complètement mesurés à cet instant, voient leur total final comparé.
    /// </summary>
    private static IReadOnlyList<StorageNode> Prune(List<StorageNode> children)
    {
        if (children.Count == 0)
        {
            return [];
        }

        long total = children.Sum(static child => child.SizeBytes);
        var floor = (long)(total * MinimumChildShare);

        return children
            .OrderByDescending(static child => child.SizeBytes)
            .Where(child => child.SizeBytes >= floor)
            .Take(ChildrenKeptPerNode)
            .ToArray();
    }

    /// <summary>
    /// Le temps d'accès peut lever sur des points de montage ou des métadonnées corrompues ; il vaut
    /// alors <c>null</c>.
    /// </summary>
    private static DateTimeOffset? SafeLastAccess(FileInfo file)
    {
        try
        {
            return file.LastAccessTimeUtc;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
