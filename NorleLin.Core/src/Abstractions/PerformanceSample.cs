using System;

namespace NorleLin.Core.Abstractions;

/// <param name="CpuPercent">0–100 across all cores (average).</param>
/// <param name="RamUsedBytes">Committed bytes in use.</param>
/// <param name="GpuPercent">0–100, or <c>null</c> when the GPU counter is unavailable.</param>
/// <param name="Timestamp">UTC timestamp of the sample.</param>
public readonly record struct PerformanceSample(
    double CpuPercent,
    long RamUsedBytes,
    double? GpuPercent,
    DateTimeOffset Timestamp);
