namespace NorleLin.Core.Models;

/// <summary>
/// Progress of a long-running scan, reported so the view can draw a real bar
/// instead of a spinner.
/// </summary>
/// <param name="CurrentItem">Whatever is being examined right now.</param>
/// <param name="ProcessedCount">How many items are done.</param>
/// <param name="TotalCount">The total, when it is known up front.</param>
/// <param name="BytesProcessed">Running byte tally where meaningful.</param>
public readonly record struct ScanProgress(
    string CurrentItem,
    int ProcessedCount,
    int? TotalCount = null,
    long BytesProcessed = 0)
{
    /// <summary>0-100, or null when the total is unknown.</summary>
    public double? Percent => TotalCount is > 0
        ? Math.Min(100, ProcessedCount / (double)TotalCount.Value * 100)
        : null;
}
