/*
 * Battery snapshot record that derives health by comparing full-charge capacity with design
 * capacity.
 */
using NorleLin.Core.Enums;

namespace NorleLin.Core.Abstractions;

public sealed record BatteryStatus(
    bool IsPresent,
    int ChargePercent,
    int? DesignCapacityMilliwattHours,
    int? FullChargeCapacityMilliwattHours,
    HealthStatus Status)
{
    /// <summary>
    /// Null unless both capacities are above zero; for example, 45000 of 50000 gives 90.0.
    /// </summary>
    public double? HealthPercent =>
        DesignCapacityMilliwattHours is > 0 && FullChargeCapacityMilliwattHours is > 0
            ? (double)FullChargeCapacityMilliwattHours.Value / DesignCapacityMilliwattHours.Value * 100.0
            : null;
}
