// Stand-in for Windows performance counters (System.Diagnostics.PerformanceCounter): only
// "Processor" / "% Processor Time" / "_Total" exists, computed from /proc/stat between two NextValue
// calls. Any other category, such as "GPU Engine", is an InvalidOperationException, as on a Windows
// machine without it.
namespace System.Diagnostics;

public sealed class PerformanceCounter : IDisposable
{
    private (ulong Busy, ulong Total)? _previous;

    public PerformanceCounter(string categoryName, string counterName, string instanceName, bool readOnly)
    {
        if (categoryName != "Processor" || counterName != "% Processor Time" || instanceName != "_Total")
            throw new InvalidOperationException($"Le compteur « {categoryName}\\{counterName}({instanceName}) » n'existe pas.");
        CounterName = counterName;
    }

    public string CounterName { get; }

    /// <summary>The busy share of CPU time since the previous call; 0 on the first call.</summary>
    public float NextValue()
    {
        var current = ReadProcStat();
        var previous = _previous;
        _previous = current;
        if (previous is not { } before || current.Total <= before.Total)
            return 0;
        return (float)((current.Busy - before.Busy) * 100.0 / (current.Total - before.Total));
    }

    public void Dispose()
    {
    }

    /// <summary>The first line of /proc/stat: user nice system idle iowait irq softirq steal.</summary>
    private static (ulong Busy, ulong Total) ReadProcStat()
    {
        var fields = File.ReadLines("/proc/stat").First()
            .Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray();
        var total = fields.Aggregate(0UL, (sum, value) => sum + value);
        var idle = fields[3] + (fields.Length > 4 ? fields[4] : 0);
        return (total - idle, total);
    }
}

public sealed class PerformanceCounterCategory(string categoryName)
{
    public string[] GetInstanceNames() => categoryName == "Processor"
        ? ["_Total"]
        : throw new InvalidOperationException($"La catégorie « {categoryName} » n'existe pas.");

    public PerformanceCounter[] GetCounters(string instanceName) =>
        [new PerformanceCounter(categoryName, "% Processor Time", instanceName, readOnly: true)];
}
