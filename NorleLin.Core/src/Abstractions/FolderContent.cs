using System;
using System.Collections.Generic;
using System.Linq;

namespace NorleLin.Core.Abstractions;

/// <summary>
/// Listing of a directory: its immediate subfolders and files. Both collections
/// default to empty and are never <c>null</c> unless explicitly set so.
/// </summary>
public sealed record FolderContent
{
    /// <summary>Absolute path the listing was taken from.</summary>
    public required string Path { get; init; }

    /// <summary>Parent folder, or <c>null</c> when <see cref="Path"/> is a root.</summary>
    public string? ParentPath { get; init; }

    /// <summary>Immediate child folders.</summary>
    public IReadOnlyList<FolderEntry> Folders { get; init; } = Array.Empty<FolderEntry>();

    /// <summary>Immediate child files.</summary>
    public IReadOnlyList<FileEntry> Files { get; init; } = Array.Empty<FileEntry>();

    /// <summary>Total bytes across all files. Cheap O(n) rollup.</summary>
    public long TotalBytes => Files.Sum(f => f.SizeBytes);
}
