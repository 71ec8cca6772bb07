/*
 * Turns folder and file entries from the core layer into display-ready view models. Each
 * constructor copies the entry's values once and formats its text up front. After that, only
 * IsSelected can change, and it raises change notifications for bindings.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.UI.ViewModels;

public sealed partial class ExplorerFolderViewModel : ObservableObject
{
    public ExplorerFolderViewModel(FolderEntry model)
    {
        ArgumentNullException.ThrowIfNull(model);
        Name = model.Name;
        Path = model.Path;
        IsProtected = model.IsProtected;
        // A null ItemCount means the folder's contents could not be read. Counts are capped in the
        // text, so 999 shows "999 éléments" and 1500 shows "1000+ éléments".
        Detail = model.ItemCount is { } count
            ? count >= 1000 ? "1000+ éléments" : $"{count} éléments"
            : "contenu illisible";
    }

    public string Name { get; }

    public string Path { get; }

    public string Detail { get; }

    public bool IsProtected { get; }

    /// <summary>
    /// Protected folders are never selectable, so bindings can block selection for them.
    /// </summary>
    public bool IsSelectable => !IsProtected;

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

public sealed partial class ExplorerFileViewModel : ObservableObject
{
    public ExplorerFileViewModel(FileEntry model)
    {
        ArgumentNullException.ThrowIfNull(model);
        Name = model.Name;
        Path = model.Path;
        Size = ByteFormatter.Format(model.SizeBytes);
        // "d" is the short date pattern of the current culture.
        Modified = model.ModifiedAt.ToString("d");
        // An Unknown category becomes an empty string so no label shows; other categories use the
        // enum member name.
        Category = model.Category == FileCategory.Unknown ? string.Empty : model.Category.ToString();
    }

    public string Name { get; }

    public string Path { get; }

    public string Size { get; }

    public string Modified { get; }

    public string Category { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }
}

public sealed record BreadcrumbViewModel(string Name, string Path);

public sealed record CategoryPreviewViewModel(string Name, int FileCount)
{
    public string Label => FileCount == 1 ? "1 fichier" : $"{FileCount} fichiers";
}
