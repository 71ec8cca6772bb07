/*
 * Reports the battery's charge, its designed and full-charge capacities, and a health grade, using
 * WMI queries run as one background task. The charge is read first from Win32_Battery. When no
 * battery reports a charge, the result is a successful status marked absent, and the capacity
 * queries are skipped. The two capacities come from classes in the root\wmi namespace; a failure
 * there is only logged and leaves that capacity null. The status record is first built with a
 * placeholder grade, then copied with the grade derived from its HealthPercent, so the grade
 * always matches the percentage.
 */
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Diagnostics;

/// <summary>
/// Reads battery state of health through Windows battery reporting classes.
/// </summary>
/// <remarks>WMI/CIM queries can block; the scan is executed off the UI thread.</remarks>
[SupportedOSPlatform("windows")]
public sealed class BatteryReader : IBatteryReader
{
    private readonly ILogger<BatteryReader> _logger;

    /// <summary>Initializes a battery reader.</summary>
    /// <param name="logger">The logger for this component.</param>
    public BatteryReader(ILogger<BatteryReader> logger) =>
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <inheritdoc />
    public Task<Result<BatteryStatus>> ReadAsync(CancellationToken cancellationToken = default) =>
        Task.Run(
            () =>
            {
                // Cancellation is checked once, before any query starts; after the WMI calls
                // begin, this task does not observe the token again.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    // A null charge is the only signal for "no battery"; the capacities are never
                    // consulted for that decision.
                    int? chargePercent = ReadChargePercent();
                    if (chargePercent is null)
                    {
                        // A missing battery is a success, not a failure: the status has zero
                        // charge, no capacities and NotApplicable as its grade.
                        return Result.Success(
                            new BatteryStatus(false, 0, null, null, HealthStatus.NotApplicable)
                        );
                    }

                    // ReadSingleValue catches its own ManagementException, so a missing capacity
                    // class yields null here instead of failing the whole read.
                    int? designedCapacity = ReadSingleValue(
                        "BatteryStaticData",
                        "DesignedCapacity"
                    );
                    int? fullCapacity = ReadSingleValue(
                        "BatteryFullChargedCapacity",
                        "FullChargedCapacity"
                    );

                    // Built with a placeholder grade because HealthPercent belongs to the record,
                    // and the record needs both capacities before the grade can be computed.
                    BatteryStatus draft = new(
                        true,
                        chargePercent.Value,
                        designedCapacity,
                        fullCapacity,
                        HealthStatus.NotApplicable
                    );
                    // For example, a HealthPercent of 72 grades Warning, and a null percentage
                    // grades NotApplicable.
                    return Result.Success(draft with { Status = EvaluateHealth(draft.HealthPercent) });
                }
                catch (ManagementException exception)
                {
                    // Only the charge query's WMI errors arrive here, because the capacity queries
                    // handle their own.
                    _logger.LogWarning(exception, "État de la batterie indisponible.");
                    return Result.Failure<BatteryStatus>(
                        "L'état de la batterie est indisponible : " + exception.Message
                    );
                }
            },
            cancellationToken
        );

    /// <summary>
    /// Returns the first battery instance whose charge is non-null, so with several batteries only
    /// that one's charge is used; null means no instance reported a charge.
    /// </summary>
    private static int? ReadChargePercent()
    {
        using ManagementObjectSearcher searcher = new("SELECT EstimatedChargeRemaining FROM Win32_Battery");
        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementObject battery in results)
        {
            // Each enumerated object is disposed as soon as it has been inspected, including the
            // one whose value is returned.
            using (battery)
            {
                if (battery["EstimatedChargeRemaining"] is not null)
                {
                    return Convert.ToInt32(
                        battery["EstimatedChargeRemaining"],
                        CultureInfo.InvariantCulture
                    );
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Queries root\wmi for one property and returns the first non-null value as an int. The class
    /// and property names are spliced into the query text, so callers pass fixed identifiers.
    /// </summary>
    private int? ReadSingleValue(string className, string propertyName)
    {
        try
        {
            using ManagementObjectSearcher searcher = new(@"\\.\root\wmi", $"SELECT {propertyName} FROM {className}");
            using ManagementObjectCollection results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                using (obj)
                {
                    if (obj[propertyName] is not null)
                    {
                        return Convert.ToInt32(obj[propertyName], CultureInfo.InvariantCulture);
                    }
                }
            }
        }
        catch (ManagementException exception)
        {
            // Logged only at debug level, because an absent capacity merely leaves that field
            // null.
            _logger.LogDebug(exception, "Capacité « {Property} » indisponible.", propertyName);
        }
        return null;
    }

    /// <summary>
    /// The thresholds are exclusive upper bounds: 59.9 is Critical, 60 up to 79.9 is Warning, and
    /// 80 or more is Healthy.
    /// </summary>
    private static HealthStatus EvaluateHealth(double? healthPercent) => healthPercent switch
    {
        null => HealthStatus.NotApplicable,
        < 60 => HealthStatus.Critical,
        < 80 => HealthStatus.Warning,
        _ => HealthStatus.Healthy
    };
}
