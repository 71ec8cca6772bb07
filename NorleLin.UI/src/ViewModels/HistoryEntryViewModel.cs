using NorleLin.Core.Abstractions;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Wraps a single operation-log entry for display.
/// Kept as a record so equality, printing, and with-expressions come for free.
/// </summary>
public sealed record HistoryEntryViewModel(HistoryEntry Model)
{
    /// <summary>
    /// Timestamp formatted with the "g" (general, date-and-time) pattern.
    /// </summary>
    public string Timestamp => Model.Timestamp.ToString("g");

    /// <summary>Operation identifier.</summary>
    public string Operation => Model.Operation;

    /// <summary>Short human-readable summary of the operation.</summary>
    public string Details => Model.Details;
}
