/*
 * Builds the set of Windows cleaning providers, one per category, each paired with a resolver that
 * derives folder paths from the local application data and Windows special folders. Resolvers
 * return only folders that exist at call time. Browser resolvers also walk profile subfolders and
 * return nothing for an unreadable parent. CleaningService calls these resolvers during each scan
 * and enumerates the returned folders recursively.
 */
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.Services.Cleaning;

/// <summary>
/// Définition des fournisseurs de cibles pour Windows.
/// Chaque fournisseur résout son ou ses dossier(s) au moment de l'appel, en s'appuyant sur
/// les dossiers connus du système plutôt que sur des chemins codés en dur.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsCleaningTargets
{
    /// <summary>Construit l'ensemble des fournisseurs de nettoyage pour Windows.</summary>
    public static IReadOnlyList<ICleaningTargetProvider> CreateAll() =>
    [
        new CleaningTargetProvider(CleaningCategory.Temp, "Fichiers temporaires",
            "Fichiers de travail laissés par Windows et les applications. Reconstruits automatiquement.",
            TempDirectories),

        new CleaningTargetProvider(CleaningCategory.Thumbnails, "Miniatures",
            "Aperçus d'images mis en cache par l'Explorateur. Régénérés à l'affichage des dossiers.",
            ThumbnailDirectories),

        new CleaningTargetProvider(CleaningCategory.Prefetch, "Préchargement (Prefetch)",
            "Profils de démarrage des applications. Les vider ralentit temporairement leur premier lancement.",
            PrefetchDirectories),

        new CleaningTargetProvider(CleaningCategory.Logs, "Journaux Windows",
            "Fichiers .log de diagnostic. Sans effet sur le fonctionnement du système.",
            LogDirectories),

        new CleaningTargetProvider(CleaningCategory.ErrorReports, "Rapports d'erreurs",
            "Rapports de plantage en attente d'envoi à Microsoft.",
            ErrorReportDirectories),

        new CleaningTargetProvider(CleaningCategory.DirectXShaderCache, "Cache DirectX",
            "Shaders compilés par les jeux. Recompilés à la demande.",
            DirectXDirectories),

        new CleaningTargetProvider(CleaningCategory.StoreCache, "Cache du Microsoft Store",
            "Fichiers de téléchargement du Store. N'affecte pas les applications déjà installées.",
            StoreDirectories),

        new CleaningTargetProvider(CleaningCategory.WindowsUpdateCache, "Cache Windows Update",
            "Paquets de mise à jour déjà installés. Nécessite des privilèges administrateur.",
            WindowsUpdateDirectories),

        new CleaningTargetProvider(CleaningCategory.EdgeCache, "Cache Microsoft Edge",
            "Pages et images en cache. Ni mots de passe, ni favoris, ni historique.",
            () => ChromiumCacheDirectories("Microsoft", "Edge")),

        new CleaningTargetProvider(CleaningCategory.ChromeCache, "Cache Google Chrome",
            "Pages et images en cache. Ni mots de passe, ni favoris, ni historique.",
            () => ChromiumCacheDirectories("Google", "Chrome")),

        new CleaningTargetProvider(CleaningCategory.FirefoxCache, "Cache Mozilla Firefox",
            "Pages et images en cache. Ni mots de passe, ni favoris, ni historique.",
            FirefoxCacheDirectories)
    ];

    /// <summary>
    /// Re-read on each access; GetFolderPath returns an empty string when the folder is not
    /// available.
    /// </summary>
    private static string LocalAppData =>
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    private static string Windows =>
        Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Path.GetTempPath is the current user's temp folder.
    /// </summary>
    private static IReadOnlyList<string> TempDirectories() =>
        Existing(Path.GetTempPath(), Path.Combine(Windows, "Temp"));

    /// <summary>
    /// The whole Explorer folder is enumerated recursively, not only its thumbnail cache files.
    /// </summary>
    private static IReadOnlyList<string> ThumbnailDirectories() =>
        Existing(Path.Combine(LocalAppData, "Microsoft", "Windows", "Explorer"));

    private static IReadOnlyList<string> PrefetchDirectories() =>
        Existing(Path.Combine(Windows, "Prefetch"));

    /// <summary>
    /// Windows\Temp is also listed by TempDirectories, so selecting both categories scans the same
    /// files twice; the later deletion finds them gone and counts them as vanished.
    /// </summary>
    private static IReadOnlyList<string> LogDirectories() =>
        Existing(Path.Combine(Windows, "Logs"), Path.Combine(Windows, "Temp"));

    private static IReadOnlyList<string> ErrorReportDirectories() =>
        Existing(
            Path.Combine(LocalAppData, "CrashDumps"),
            Path.Combine(LocalAppData, "Microsoft", "Windows", "WER"));

    /// <summary>
    /// Missing vendor folders drop out, so a machine may return any subset of these three.
    /// </summary>
    private static IReadOnlyList<string> DirectXDirectories() =>
        Existing(
            Path.Combine(LocalAppData, "D3DSCache"),
            Path.Combine(LocalAppData, "NVIDIA", "DXCache"),
            Path.Combine(LocalAppData, "AMD", "DxCache"));

    /// <summary>
    /// The package folder name is used verbatim; if that folder is absent the list is empty.
    /// </summary>
    private static IReadOnlyList<string> StoreDirectories() =>
        Existing(Path.Combine(LocalAppData, "Packages", "Microsoft.WindowsStore_8wekyb3d8bbwe", "LocalCache"));

    /// <summary>
    /// The description warns this needs administrator rights; access errors during deletion surface
    /// as per-file failures in the report.
    /// </summary>
    private static IReadOnlyList<string> WindowsUpdateDirectories() =>
        Existing(Path.Combine(Windows, "SoftwareDistribution", "Download"));

    /// <summary>
    /// Résout les caches d'un navigateur Chromium : un sous-dossier par profil,
    /// chacun pouvant contenir Cache, Code Cache et GPUCache.
    /// </summary>
    private static IReadOnlyList<string> ChromiumCacheDirectories(string vendor, string browser)
    {
        // Every direct subfolder of User Data is treated as a possible profile; folders without
        // any of the three caches add nothing. A Default profile holding Cache and GPUCache yields
        // two entries.
        var userData = Path.Combine(LocalAppData, vendor, browser, "User Data");
        if (!Directory.Exists(userData))
        {
            return Array.Empty<string>();
        }

        var directories = new List<string>();
        foreach (string profile in EnumerateDirectoriesSafely(userData))
        {
            directories.AddRange(Existing(
                Path.Combine(profile, "Cache"),
                Path.Combine(profile, "Code Cache"),
                Path.Combine(profile, "GPUCache")));
        }

        return directories;
    }

    private static IReadOnlyList<string> FirefoxCacheDirectories()
    {
        var profilesRoot = Path.Combine(LocalAppData, "Mozilla", "Firefox", "Profiles");
        if (!Directory.Exists(profilesRoot))
        {
            return Array.Empty<string>();
        }

        // Each profile contributes at most its cache2 folder; profiles without one add nothing.
        return EnumerateDirectoriesSafely(profilesRoot)
            .SelectMany(profile => Existing(Path.Combine(profile, "cache2")))
            .ToArray();
    }

    /// <summary>Ne conserve que les dossiers qui existent réellement.</summary>
    private static string[] Existing(params string[] candidates) =>
        candidates.Where(c => !string.IsNullOrEmpty(c) && Directory.Exists(c)).ToArray();

    /// <summary>Énumère les sous-dossiers sans faire échouer la résolution sur un dossier illisible.</summary>
    internal static string[] EnumerateDirectoriesSafely(string parent)
    {
        try
        {
            // Lists only immediate subfolders; an access or IO error yields an empty array, so one
            // unreadable parent cannot fail the whole resolution.
            return Directory.GetDirectories(parent);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return Array.Empty<string>();
        }
    }
}
