using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;

namespace NorleLin.Security;

/// <summary>
/// Dernier rempart avant toute suppression ou tout déplacement : un chemin vide, relatif, qui
/// remonte par « .. », un lien, ou un emplacement sensible est refusé.
/// </summary>
public sealed class PathSafetyGuard : IPathSafetyGuard
{
    /// <summary>Folders holding keys and credentials, each after its parent ("Microsoft\Credentials").</summary>
    private static readonly (string Parent, string Name)[] SecretFolders =
    [
        ("Microsoft", "Credentials"),
        ("Microsoft", "Protect"),
        ("Microsoft", "Vault"),
        ("Microsoft", "Crypto"),
        ("Microsoft", "SystemCertificates"),
        ("", ".ssh"),
        ("", ".gnupg"),
    ];

    /// <summary>Browsers' saved passwords, their key, and bookmarks.</summary>
    private static readonly HashSet<string> SecretFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "Login Data", "Login Data-journal", "Login Data For Account", "Login Data For Account-journal",
        "Local State", "Bookmarks", "Bookmarks.bak", "logins.json", "logins-backup.json", "key3.db", "key4.db",
        "places.sqlite", "places.sqlite-wal", "favicons.sqlite",
    };

    /// <summary>Browser profile roots: moving them breaks the browser, cleaning may go inside.</summary>
    private static readonly (string Parent, string Name)[] ProfileRoots =
    [
        ("", "User Data"),
        ("Firefox", "Profiles"),
    ];

    /// <summary>
    /// Built once, on first use. Empty folder paths are dropped, since an empty root would leave
    /// only a bare separator as the prefix to match.
    /// </summary>
    private static readonly Lazy<string[]> SystemTrees = new(() =>
        new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }
        .Where(path => !string.IsNullOrEmpty(path))
        .ToArray());

    /// <inheritdoc />
    public Result EnsureDeletable(string? path)
    {
        var checkedPath = CheckShape(path);
        if (checkedPath.IsFailure)
        {
            return checkedPath;
        }

        // Deletion is refused only for secrets. System trees and profile roots, which IsProtected
        // also covers, do not block it here.
        return IsSecret(path!)
            ? Result.Failure($"« {path} » contient des mots de passe, des clés ou des favoris : suppression refusée.")
            : Result.Success();
    }

    /// <inheritdoc />
    public Result EnsureMovable(string? sourcePath, string? destinationPath)
    {
        // Both paths get the same checks, source first, so a bad source's error is the one
        // returned.
        foreach (var path in new[] { sourcePath, destinationPath })
        {
            var checkedPath = CheckShape(path);
            if (checkedPath.IsFailure)
            {
                return checkedPath;
            }

            if (IsProtected(path!))
            {
                return Result.Failure($"« {path} » est un emplacement protégé : déplacement refusé.");
            }
        }

        return Result.Success();
    }

    /// <inheritdoc />
    public bool IsProtected(string path) =>
        IsSecret(path)
        || HasSegmentPair(Segments(path), ProfileRoots)
        || SystemTrees.Value.Any(root => IsSameOrInside(path, root));

    /// <summary>Blank, relative, ".." and links are refused for every operation.</summary>
    private static Result CheckShape(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return Result.Failure("Aucun chemin n'a été fourni.");
        }

        if (!Path.IsPathFullyQualified(path))
        {
            return Result.Failure($"Le chemin « {path} » doit être absolu.");
        }

        // Only a whole ".." segment is refused: "a..b", "..x" and "." pass.
        if (Segments(path).Contains(".."))
        {
            return Result.Failure($"Le chemin « {path} » sort de son dossier par « .. ».");
        }

        try
        {
            // A path that is neither an existing file nor a directory gives a FileInfo whose
            // Exists is false, so a move destination that does not exist yet passes.
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            if (info.Exists && (info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            {
                return Result.Failure($"« {path} » est un lien : il n'est jamais suivi.");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Failure($"« {path} » est illisible : {exception.Message}");
        }

        return Result.Success();
    }

    private static bool IsSecret(string path)
    {
        var segments = Segments(path);
        // Only the last segment is matched against file names: "C:\x\Local State" is refused, but
        // "C:\x\Local State\y" is not refused by this rule.
        return HasSegmentPair(segments, SecretFolders) || (segments.Length > 0 && SecretFiles.Contains(segments[^1]));
    }

    /// <summary>An empty parent matches any segment, so ".ssh" is protected wherever it is.</summary>
    private static bool HasSegmentPair(string[] segments, (string Parent, string Name)[] pairs)
    {
        for (var i = 0; i < segments.Length; i++)
        {
            foreach (var (parent, name) in pairs)
            {
                // "...\Roaming\Microsoft\Credentials\abc" matches at "Credentials" after
                // "Microsoft". "C:\Credentials" does not match, because the parent is required
                // there.
                if (segments[i].Equals(name, StringComparison.OrdinalIgnoreCase)
                    && (parent.Length == 0 || (i > 0 && segments[i - 1].Equals(parent, StringComparison.OrdinalIgnoreCase))))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private static bool IsSameOrInside(string path, string root)
    {
        var trimmed = Path.TrimEndingDirectorySeparator(root);
        // The separator is appended so that "C:\Windows2" is not treated as inside "C:\Windows".
        return path.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
               || path.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both separator kinds split the path and empty pieces are dropped, so "C:\\a//b" gives "C:",
    /// "a", "b".
    /// </summary>
    private static string[] Segments(string path) =>
        path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
}
