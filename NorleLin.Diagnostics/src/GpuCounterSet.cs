using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace NorleLin.Diagnostics;

/// <summary>
/// Reads the GPU's 3D-engine utilization from the Windows "GPU Engine" performance counters.
/// </summary>
/// <remarks>
/// Counter instances appear and vanish as processes open and close GPU contexts, so the set
/// keeps one counter per 3D-engine instance and reconciles them on every read; the total is the
/// sum across instances. Each counter primes at creation because the first sample of a counter
/// is always 0. Created once and reused so every sample spans a full interval — recreating the
/// counters per read would make each one a lifetime average, not a live reading.
/// </remarks>
[SupportedOSPlatform("windows")]
internal sealed class GpuCounterSet : IDisposable
{
    // GPU Engine instance names look like "pid_2564_luid_0x..._engtype_3D": only the 3D engine
    // (engtype_3D) reports what "GPU load" means in a diagnostic.
    private const string RenderEngineMarker = "engtype_3D";
    private const string UtilizationCounter = "Utilization Percentage";

    private readonly ILogger _logger;
    private readonly Dictionary<string, PerformanceCounter> _counters = new(StringComparer.Ordinal);
    private PerformanceCounterCategory? _category;
    private bool _unavailable;
    private bool _disposed;

    public GpuCounterSet(ILogger logger) => _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>Summed 3D-engine utilization (0–100), or <c>null</c> when the counters are absent.</summary>
    public double? Read()
    {
        // Disposal is checked before the unavailable flag, so a disposed set throws even when the
        // counters were absent.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_unavailable)
        {
            return null;
        }

        try
        {
            // Binding the category is itself a failure point, so it creates with the counters.
            _category ??= new PerformanceCounterCategory("GPU Engine");
            SyncInstances(_category);
            if (_counters.Count == 0)
            {
                return null;
            }

            double total = 0;
            foreach (PerformanceCounter counter in _counters.Values)
            {
                // Each counter returns its utilization since its previous sample, so the sum is
                // live only when reads are spaced apart.
                try
                {
                    total += counter.NextValue();
                }
                catch (InvalidOperationException)
                {
                    // The instance closed after the sync: the next sync drops its counter.
                }
            }

            // Per-instance values can sum past 100 across processes, so the total is clamped; for
            // example 70 + 45 reports 100.
            return Math.Clamp(total, 0, 100);
        }
        catch (Exception exception) when (exception is InvalidOperationException or UnauthorizedAccessException)
        {
            _logger.LogDebug(exception, "Compteurs GPU indisponibles sur cette machine.");
            // Once set, this flag makes every later Read return null for the life of the instance.
            _unavailable = true; // Absent counters stay absent: don't retry on every sample.
            DisposeCounters();
            return null;
        }
    }

    /// <summary>Adds counters for new 3D instances and drops those whose processes have exited.</summary>
    private void SyncInstances(PerformanceCounterCategory category)
    {
        // Ordinal matching on the marker means instance names with other casing are ignored.
        HashSet<string> current = category.GetInstanceNames()
            .Where(name => name.Contains(RenderEngineMarker, StringComparison.Ordinal))
            .ToHashSet(StringComparer.Ordinal);

        // The enumeration read above is the liveness check for counters we already hold.
        foreach (string gone in _counters.Keys.Where(key => !current.Contains(key)).ToArray())
        {
            _counters[gone].Dispose();
            _counters.Remove(gone);
        }

        foreach (string instance in current)
        {
            if (_counters.ContainsKey(instance))
            {
                continue;
            }

            PerformanceCounter[] counters = [];
            try
            {
                // Only the utilization counter is kept; the other counters of the instance are
                // disposed at once.
                counters = category.GetCounters(instance);
                foreach (PerformanceCounter counter in counters)
                {
                    if (counter.CounterName != UtilizationCounter)
                    {
                        counter.Dispose();
                        continue;
                    }

                    counter.NextValue(); // Prime: the first sample of a counter is always 0.
                    _counters[instance] = counter;
                }
            }
            catch (InvalidOperationException)
            {
                // The instance closed between enumeration and reading: skip it this round, and
                // release every counter it was given.
                foreach (PerformanceCounter counter in counters)
                {
                    counter.Dispose();
                }

                _counters.Remove(instance);
            }
        }
    }

    private void DisposeCounters()
    {
        foreach (PerformanceCounter counter in _counters.Values)
        {
            counter.Dispose();
        }

        _counters.Clear();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        DisposeCounters();
        _disposed = true;
    }
}
