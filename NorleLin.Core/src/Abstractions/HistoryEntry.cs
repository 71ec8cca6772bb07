/*
 * Record of one timestamped operation with its details.
 */
namespace NorleLin.Core.Abstractions;

public sealed record HistoryEntry(
    DateTimeOffset Timestamp,
    string Operation,
    string Details);
