using NorleLin.Core.Enums;

namespace NorleLin.Core.Models;

/// <summary>
/// The complete, immutable picture of what an organize run would do.
/// </summary>
public sealed record OrganizationPlan
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required string RootFolder { get; init; }
    /// <summary>
    /// Defaults to an empty list so counts and sums work without a null check.
    /// </summary>
    public IReadOnlyList<FileMove> Moves { get; init; } = Array.Empty<FileMove>();
    public IReadOnlyList<SkippedFile> Skipped { get; init; } = Array.Empty<SkippedFile>();

    public int FileCount => Moves.Count;
    /// <summary>
    /// Summed on every read, so an empty plan gives 0 and a large plan pays a full pass each time
    /// it is read.
    /// </summary>
    public long TotalBytes => Moves.Sum(m => m.SizeBytes);

    /// <summary>How many files go to each category folder.</summary>
    public IReadOnlyDictionary<FileCategory, int> CountByCategory =>
        Moves.GroupBy(m => m.Category).ToDictionary(g => g.Key, g => g.Count());
}

/// <summary>A file the scan saw but deliberately did not touch, and why.</summary>
public sealed record SkippedFile(string Path, string Reason);
