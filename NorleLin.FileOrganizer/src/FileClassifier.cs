using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.FileOrganizer;

/// <summary>
/// Classe un fichier par son extension, et par son nom pour les captures d'écran. Un type non
/// reconnu donne <see cref="FileCategory.Unknown"/> : le fichier n'est alors jamais déplacé.
/// </summary>
public sealed class FileClassifier : IFileClassifier
{
    private static readonly Dictionary<FileCategory, string> FolderNames = new()
    {
        [FileCategory.Image] = "Images",
        [FileCategory.Video] = "Vidéos",
        [FileCategory.Audio] = "Musique",
        [FileCategory.Document] = "Documents",
        [FileCategory.Pdf] = "PDF",
        [FileCategory.Word] = "Word",
        [FileCategory.Excel] = "Excel",
        [FileCategory.Archive] = "Archives",
        [FileCategory.Executable] = "Programmes",
        [FileCategory.Installer] = "Installateurs",
        [FileCategory.Project] = "Projets",
        [FileCategory.SourceCode] = "Code source",
        [FileCategory.Screenshot] = "Captures d'écran",
    };

    private static readonly Dictionary<string, FileCategory> Extensions = BuildExtensions(
        (FileCategory.Image, ".jpg .jpeg .png .gif .bmp .webp .heic .tif .tiff .svg .ico"),
        (FileCategory.Video, ".mp4 .mkv .avi .mov .wmv .webm .m4v .flv"),
        (FileCategory.Audio, ".mp3 .wav .flac .aac .ogg .m4a .wma .opus"),
        (FileCategory.Document, ".txt .rtf .odt .ods .odp .md .csv .ppt .pptx"),
        (FileCategory.Pdf, ".pdf"),
        (FileCategory.Word, ".doc .docx"),
        (FileCategory.Excel, ".xls .xlsx .xlsm"),
        (FileCategory.Archive, ".zip .rar .7z .tar .gz .bz2 .xz"),
        (FileCategory.Executable, ".exe .bat .cmd .ps1"),
        (FileCategory.Installer, ".msi .msix .msixbundle .appx .appxbundle"),
        (FileCategory.Project, ".sln .csproj .vcxproj .psd .ai .blend .prproj .aep"),
        (FileCategory.SourceCode, ".cs .py .js .ts .java .c .cpp .h .hpp .go .rs .rb .php .html .css .json .xml .sql .sh"));

    /// <summary>Prefixes that Windows and the usual tools give to screenshots.</summary>
    private static readonly string[] ScreenshotPrefixes = ["capture d'écran", "capture d’écran", "screenshot", "screen shot"];

    /// <summary>Every category folder that organizing may create, and so that an undo may remove.</summary>
    public static IReadOnlyList<string> AllFolderNames { get; } = FolderNames.Values.ToArray();

    /// <inheritdoc />
    public FileCategory Classify(string fileName, long sizeBytes)
    {
        if (string.IsNullOrWhiteSpace(fileName)
            || !Extensions.TryGetValue(Path.GetExtension(fileName), out var category))
        {
            return FileCategory.Unknown;
        }

        // A screenshot is an image whose name says so: it gets its own folder.
        return category == FileCategory.Image
               && ScreenshotPrefixes.Any(p => fileName.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            ? FileCategory.Screenshot
            : category;
    }

    /// <inheritdoc />
    public string GetFolderName(FileCategory category) =>
        FolderNames.TryGetValue(category, out var name) ? name : "Autres";

    private static Dictionary<string, FileCategory> BuildExtensions(params (FileCategory Category, string Extensions)[] groups) =>
        groups.SelectMany(g => g.Extensions.Split(' ').Select(e => (Extension: e, g.Category)))
            .ToDictionary(e => e.Extension, e => e.Category, StringComparer.OrdinalIgnoreCase);
}
