/*
 * Record of CPU operation rates, disk read and write speeds, and run duration.
 */
namespace NorleLin.Core.Abstractions;

public sealed record BenchmarkResult(
    double CpuSingleThreadOpsPerSecond,
    double CpuMultiThreadOpsPerSecond,
    double DiskReadMegabytesPerSecond,
    double DiskWriteMegabytesPerSecond,
    TimeSpan Duration);
