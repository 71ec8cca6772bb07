namespace NorleLin.Core.Abstractions;

/// <param name="Name">Leaf name (display label).</param>
/// <param name="Path">Absolute path to the folder.</param>
/// <param name="ItemCount">Immediate child count (files + folders), or <c>null</c> when unknown/unreadable.</param>
/// <param name="IsProtected">True when cleanup must never descend into this folder (e.g. credentials, browser profile data).</param>
public sealed record FolderEntry(
    string Name,
    string Path,
    int? ItemCount,
    bool IsProtected);
