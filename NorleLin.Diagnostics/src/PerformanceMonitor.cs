/*
 * Streams periodic performance samples that combine CPU load from a Windows performance counter,
 * memory use from MemoryStatus and a GPU figure from GpuCounterSet. The constructor opens both
 * counter sources once. WatchAsync then primes the CPU counter and yields one sample per timer
 * tick until it is cancelled. A missing or failing CPU counter reports 0 load instead of throwing.
 * Dispose releases both sources, after which any new enumeration of WatchAsync throws.
 */
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Diagnostics.Interop;
using Microsoft.Extensions.Logging;

namespace NorleLin.Diagnostics;

/// <summary>
/// Implémentation de <see cref="IPerformanceMonitor"/> adossée aux compteurs Windows.
/// Le compteur CPU est facultatif : en son absence, la charge processeur
/// reste à zéro sans jamais interrompre la surveillance.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class PerformanceMonitor : IPerformanceMonitor
{
    private readonly ILogger<PerformanceMonitor> _logger;
    /// <summary>
    /// Null when creation failed, and ReadCpu then returns 0 on every call.
    /// </summary>
    private readonly System.Diagnostics.PerformanceCounter? _cpuCounter;
    private readonly GpuCounterSet _gpuCounters;
    private bool _disposed;

    /// <summary>Crée le moniteur et ouvre les compteurs de performance.</summary>
    /// <param name="logger">Journal applicatif.</param>
    public PerformanceMonitor(ILogger<PerformanceMonitor> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _cpuCounter = TryCreateCpuCounter();
        _gpuCounters = new GpuCounterSet(_logger);
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<PerformanceSample> WatchAsync(
        TimeSpan interval,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Because WatchAsync is an async iterator, these checks run on the first MoveNextAsync,
        // not when WatchAsync is called.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(interval), "L'intervalle doit être strictement positif.");
        }

        // Un premier appel amorce le compteur CPU : ses mesures sont sinon nulles.
        ReadCpu();
        using var timer = new PeriodicTimer(interval);
        // Cancellation surfaces to the consumer as an OperationCanceledException from
        // WaitForNextTickAsync instead of ending the loop quietly.
        while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
        {
            var memory = MemoryStatus.Read();
            yield return new PerformanceSample(
                CpuPercent: ReadCpu(),
                RamUsedBytes: memory.UsedBytes,
                GpuPercent: ReadGpu(),
                Timestamp: DateTimeOffset.Now);
        }
    }

    private double ReadCpu()
    {
        if (_cpuCounter is null)
        {
            return 0;
        }

        try
        {
            // Out-of-range readings are clamped, so 103.5 becomes 100 and -2 becomes 0.
            return Math.Clamp(_cpuCounter.NextValue(), 0f, 100f);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "Lecture du compteur CPU impossible.");
            return 0;
        }
    }

    /// <summary>
    /// A null result is passed through unchanged into GpuPercent.
    /// </summary>
    private double? ReadGpu() => _gpuCounters.Read();

    private System.Diagnostics.PerformanceCounter? TryCreateCpuCounter()
    {
        try
        {
            return new System.Diagnostics.PerformanceCounter("Processor", "% Processor Time", "_Total", readOnly: true);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Compteur CPU indisponible : la charge processeur ne sera pas affichée.");
            return null;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _cpuCounter?.Dispose();
        _gpuCounters.Dispose();
        // Set after both disposals, so a repeated Dispose call returns at the guard and does
        // nothing.
        _disposed = true;
    }
}
