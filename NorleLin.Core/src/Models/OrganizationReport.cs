namespace NorleLin.Core.Models;

/// <summary>What actually happened when a plan was executed.</summary>
public sealed record OrganizationReport
{
    /// <summary>
    /// Required so each report can be traced back to the plan it executed.
    /// </summary>
    public required Guid PlanId { get; init; }
    public int FilesMoved { get; init; }
    public long BytesMoved { get; init; }
    /// <summary>
    /// Empty by default; FilesMoved may be less than the plan's FileCount when moves fail.
    /// </summary>
    public IReadOnlyList<CleaningFailure> Failures { get; init; } = Array.Empty<CleaningFailure>();

    /// <summary>True when an undo is possible.</summary>
    public bool CanUndo { get; init; }

    public TimeSpan Duration { get; init; }
}
