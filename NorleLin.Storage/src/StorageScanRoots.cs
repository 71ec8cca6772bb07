using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;

namespace NorleLin.Storage;

/// <summary>
/// Résout le périmètre d'une analyse en dossiers racines et détermine quelles zones le système
/// protège. Utilisé par <see cref="StorageAnalyzer"/> : une seule définition de la règle
/// « jamais Windows ni Program Files ».
/// </summary>
[SupportedOSPlatform("windows")]
public static class StorageScanRoots
{
    /// <summary>
    /// Énumération bornée aux entrées directes (<c>RecurseSubdirectories=false</c>) : la descente est
    /// portée par la pile explicite du balayage ; <c>IgnoreInaccessible</c> reste en filet.
    /// </summary>
    public static EnumerationOptions Enumeration { get; } = new()
    {
        RecurseSubdirectories = false,
        IgnoreInaccessible = true,

        // Anti-boucle : jamais de lien symbolique ni de point de jonction, ce qui évite aussi un
        // double comptage d'un volume monté dans un dossier.
        AttributesToSkip = FileAttributes.ReparsePoint,
    };

    /// <summary>
    /// Racines Windows et Program Files — les deux faces 64 et 32 bits — exclues hors dossier choisi et volume entier :
    /// elles ne deviennent jamais un nœud.
    /// </summary>
    private static readonly Lazy<string[]> ExcludedRoots = new(static () =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }
        .Where(static path => !string.IsNullOrEmpty(path))
        .Select(static path => path.TrimEnd(Path.DirectorySeparatorChar))
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .ToArray());

    /// <summary>
    /// Résout les dossiers à mesurer selon le périmètre demandé.
    /// </summary>
    /// <param name="options">Périmètre et, pour les périmètres à racine unique, le dossier racine.</param>
    /// <remarks>
    /// <see cref="StorageScanScope.Quick"/> mesure les six dossiers personnels sous un
    /// unique nœud racine agrégé. Les chemins sont réduits aux dossiers existants et dédupliqués en
    /// <see cref="StringComparer.OrdinalIgnoreCase"/>, pour qu'un même dossier ne soit pas mesuré deux fois.
    /// </remarks>
    public static Result<IReadOnlyList<string>> Resolve(StorageScanOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        return options.Scope switch
        {
            StorageScanScope.Quick =>
                Result.Success(UserFolders()),

            StorageScanScope.Volume or StorageScanScope.VolumeIncludingSystem or StorageScanScope.Folder =>
                ResolveSingleRoot(options),

            _ => Result.Failure<IReadOnlyList<string>>(
                $"Périmètre inconnu : {options.Scope}."),
        };
    }

    /// <summary>
    /// Vrai si le dossier ne doit jamais être mesuré pour le périmètre. En
    /// <see cref="StorageScanScope.Folder"/> et <see cref="StorageScanScope.VolumeIncludingSystem"/>, rien
    /// n'est exclu ; ailleurs, les zones système le sont.
    /// </summary>
    public static bool IsExcluded(string directoryPath, StorageScanScope scope)
    {
        if (scope is StorageScanScope.Folder or StorageScanScope.VolumeIncludingSystem)
        {
            return false;
        }

        return IsSystemArea(directoryPath);
    }

    /// <summary>
    /// Vrai si le chemin est l'une des racines <c>Windows</c> / <c>Program Files</c> ou une partie de
    /// leur arborescence.
    /// </summary>
    public static bool IsSystemArea(string directoryPath)
    {
        foreach (string root in ExcludedRoots.Value)
        {
            if (directoryPath.Equals(root, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            if (directoryPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Dossiers personnels Windows : Téléchargements, Documents, Images, Vidéos, Musique et Bureau,
    /// pris dans le profil courant. Seuls les dossiers existants sont gardés, dédupliqués
    /// en <see cref="StringComparer.OrdinalIgnoreCase"/>.
    /// </summary>
    private static IReadOnlyList<string> UserFolders()
    {
        string[] candidates =
        {
            // Pas de SpecialFolder .NET pour Téléchargements : on prend Downloads sous le profil.
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) is { Length: > 0 } userProfile
                ? Path.Combine(userProfile, "Downloads")
                : string.Empty,
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };

        return candidates
            .Where(static path => !string.IsNullOrEmpty(path) && Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Valide et normalise la racine unique des périmètres non agrégés.</summary>
    private static Result<IReadOnlyList<string>> ResolveSingleRoot(StorageScanOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.RootPath))
        {
            return Result.Failure<IReadOnlyList<string>>(
                $"Le périmètre « {options.Scope} » exige un chemin racine.");
        }

        if (!Path.IsPathFullyQualified(options.RootPath))
        {
            return Result.Failure<IReadOnlyList<string>>(
                $"Le chemin « {options.RootPath} » doit être absolu et pleinement qualifié.");
        }

        string fullPath = Path.GetFullPath(options.RootPath);
        if (!Directory.Exists(fullPath))
        {
            return Result.Failure<IReadOnlyList<string>>($"Le dossier « {fullPath} » est introuvable.");
        }

        return Result.Success<IReadOnlyList<string>>([fullPath]);
    }
}
