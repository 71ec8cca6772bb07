using NorleLin.Core.Enums;

namespace NorleLin.Core.Models;

/// <summary>A file that could not be deleted or moved, and why.</summary>
public sealed record CleaningFailure(string Path, string Reason);

/// <summary>What one cleaning target found: the deletable files and their size.</summary>
public sealed record CleaningItem
{
    public CleaningCategory Category { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public long SizeBytes { get; init; }
    public int FileCount { get; init; }
}

public sealed record CleaningScanResult
{
    public IReadOnlyList<CleaningItem> Items { get; init; } = Array.Empty<CleaningItem>();
    public int TotalFileCount => Items.Sum(i => i.FileCount);
    public long TotalBytes => Items.Sum(i => i.SizeBytes);
}

public sealed record CleaningReport
{
    public long BytesFreed { get; init; }
    public int FilesDeleted { get; init; }
    public IReadOnlyList<CleaningFailure> Failures { get; init; } = Array.Empty<CleaningFailure>();
    public TimeSpan Duration { get; init; }
    public bool HadFailures => Failures.Count > 0;
}

/// <summary>A kind of data a browser keeps. Saved passwords and bookmarks are never one.</summary>
public enum BrowserDataCategory
{
    Cache,
    Cookies,
    History,
    FormData,
    Sessions,
}

/// <summary>The files of one category in one browser profile.</summary>
public sealed record BrowserDataItem
{
    public BrowserDataCategory Category { get; init; }
    public IReadOnlyList<string> Paths { get; init; } = Array.Empty<string>();
    public long SizeBytes { get; init; }
    public int FileCount { get; init; }
}

/// <summary>One browser profile and the data categories found in it.</summary>
public sealed record BrowserProfileScan
{
    public required string BrowserName { get; init; }
    public required string ProfileName { get; init; }
    public required string ProfilePath { get; init; }
    public IReadOnlyList<BrowserDataItem> Items { get; init; } = Array.Empty<BrowserDataItem>();
    public long TotalBytes => Items.Sum(i => i.SizeBytes);
}
