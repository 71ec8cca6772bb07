/*
 * Runs a fixed sequence of synthetic tests on a background task. First comes a two-second
 * single-thread CPU phase, then a two-second phase with one worker per logical processor, then a
 * 64 MiB disk write and read-back using a temporary file. A progress message is reported before
 * each phase, and wall time is measured across all three. The CPU phases yield square-root
 * operations per second, and the disk phase yields megabytes per second for each direction. An I/O
 * or access error in the disk phase becomes a failed result, while cancellation surfaces as an
 * exception from the task.
 */
using System.Diagnostics;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Diagnostics;

/// <summary>
/// Measures CPU and disk throughput with short, self-contained synthetic tests.
/// </summary>
/// <remarks>
/// Comparable with itself run after run; real-world performance will differ.
/// Runs off the UI thread.
/// </remarks>
[SupportedOSPlatform("windows")]
public sealed class BenchmarkService : IBenchmarkService
{
    /// <summary>
    /// 64 MiB is written in 1 MiB blocks, so the write loop runs exactly 64 times. DiskTestBytes
    /// must stay a multiple of DiskBufferBytes, because each pass writes a full buffer.
    /// </summary>
    private const int DiskTestBytes = 64 * 1024 * 1024;
    private const int DiskBufferBytes = 1024 * 1024;
    /// <summary>
    /// Each CPU phase stops at one deadline shared by all of its workers, measured from the start
    /// of the phase rather than per worker.
    /// </summary>
    private static readonly TimeSpan CpuPhaseDuration = TimeSpan.FromSeconds(2);

    private readonly ILogger<BenchmarkService> _logger;

    /// <summary>Initializes the service.</summary>
    /// <param name="logger">The logger for this component.</param>
    public BenchmarkService(ILogger<BenchmarkService> logger) =>
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <inheritdoc />
    public Task<Result<BenchmarkResult>> RunAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default) =>
        Task.Run(
            () =>
            {
                // Started before the CPU phases, so Elapsed covers both two-second CPU phases plus
                // the disk test.
                Stopwatch total = Stopwatch.StartNew();

                progress?.Report("Processeur — un cœur…");
                double cpuSingle = MeasureCpu(1, cancellationToken);

                progress?.Report("Processeur — tous les cœurs…");
                // One parallel iteration per logical processor, and each one loops until the
                // shared deadline.
                double cpuMulti = MeasureCpu(Environment.ProcessorCount, cancellationToken);

                progress?.Report("Disque…");
                Result<(double Read, double Write)> disk = MeasureDisk(cancellationToken);
                // The CPU figures are discarded when the disk test fails: the whole run fails with
                // the disk message.
                if (disk.IsFailure)
                {
                    return Result.Failure<BenchmarkResult>(disk.Error);
                }

                // Stopped before the log call, so time spent logging is not counted.
                total.Stop();
                BenchmarkResult result = new(cpuSingle, cpuMulti, disk.Value.Read, disk.Value.Write, total.Elapsed);
                _logger.LogInformation(
                    "Benchmark terminé en {Elapsed} : CPU {Single:N0}/{Multi:N0} op/s, disque {Read:N0}/{Write:N0} Mo/s.",
                    total.Elapsed,
                    result.CpuSingleThreadOpsPerSecond,
                    result.CpuMultiThreadOpsPerSecond,
                    result.DiskReadMegabytesPerSecond,
                    result.DiskWriteMegabytesPerSecond);
                return Result.Success(result);
            },
            cancellationToken);

    /// <summary>
    /// Returns operations per second summed over all workers. The divisor is the phase's real wall
    /// time, read after every worker has finished, so it runs slightly past two seconds. For
    /// example, 4 workers each finishing 30 batches in about 2 s gives 1,200,000 / 2 = 600,000
    /// op/s.
    /// </summary>
    private static double MeasureCpu(int threadCount, CancellationToken cancellationToken)
    {
        Stopwatch deadline = Stopwatch.StartNew();
        long totalOperations = 0;

        Parallel.For(
            0,
            threadCount,
            new ParallelOptions { MaxDegreeOfParallelism = threadCount, CancellationToken = cancellationToken },
            _ =>
            {
                long operations = 0;
                double accumulator = 0;
                // A batch that starts just before the deadline still runs to completion, so counts
                // grow in steps of 10,000 and the phase may overshoot slightly.
                while (deadline.Elapsed < CpuPhaseDuration)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // A fixed batch of floating-point square roots.
                    for (int i = 0; i < 10_000; i++)
                    {
                        // Each square root takes the previous accumulator value as input, which
                        // forms a serial dependency within every batch.
                        accumulator += Math.Sqrt(i + (accumulator % 7) + 1.0);
                    }

                    operations += 10_000;
                }

                // Reading the accumulator keeps the loop from being optimized away.
                if (double.IsNaN(accumulator))
                {
                    operations = 0;
                }

                // Each worker adds its tally once, at the end, so the shared total needs only one
                // atomic add per worker.
                Interlocked.Add(ref totalOperations, operations);
            });

        deadline.Stop();
        return totalOperations / deadline.Elapsed.TotalSeconds;
    }

    private Result<(double Read, double Write)> MeasureDisk(CancellationToken cancellationToken)
    {
        // A fresh GUID in the name gives each run its own file, so concurrent or leftover runs
        // never share a path.
        string path = Path.Combine(Path.GetTempPath(), $"renvino-bench-{Guid.NewGuid():N}.tmp");
        byte[] buffer = new byte[DiskBufferBytes];
        Random.Shared.NextBytes(buffer);

        try
        {
            Stopwatch writeStopwatch = Stopwatch.StartNew();
            // WriteThrough, together with the final flush to disk, pushes data past the OS cache,
            // so the write time reflects the device, unlike the read time.
            using (FileStream write = new(path, FileMode.Create, FileAccess.Write, FileShare.None, DiskBufferBytes, FileOptions.WriteThrough))
            {
                // remaining counts down from 64 MiB by 1 MiB per pass, which makes 64 writes of
                // the full buffer.
                for (int remaining = DiskTestBytes; remaining > 0; remaining -= DiskBufferBytes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    write.Write(buffer, 0, buffer.Length);
                }

                write.Flush(flushToDisk: true);
            }

            writeStopwatch.Stop();

            // The freshly written file may still be cached, so this read rate is optimistic.
            Stopwatch readStopwatch = Stopwatch.StartNew();
            using (FileStream read = new(path, FileMode.Open, FileAccess.Read, FileShare.None, DiskBufferBytes, FileOptions.SequentialScan))
            {
                // Reads until end of file; the data is thrown away and only the elapsed time
                // matters.
                while (read.Read(buffer, 0, buffer.Length) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            readStopwatch.Stop();

            const double megabytes = DiskTestBytes / (1024.0 * 1024.0);
            // The tuple order is (Read, Write), even though the write is timed first. For example,
            // 64 MB written in 0.5 s gives 128 MB/s.
            return Result.Success((megabytes / readStopwatch.Elapsed.TotalSeconds,
                                   megabytes / writeStopwatch.Elapsed.TotalSeconds));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors become a failed result; cancellation propagates, and the
            // finally block still removes the file.
            return Result.Failure<(double Read, double Write)>("Test disque impossible : " + exception.Message);
        }
        finally
        {
            // Cleanup errors are logged and swallowed, so they never replace the measured result
            // or the original failure.
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(exception, "Fichier de test « {Path} » non supprimé.", path);
            }
        }
    }
}
