/*
 * Immutable record pairing a repair kind with its display text, elevation and reboot needs, and
 * typical duration.
 */
using NorleLin.Core.Enums;

namespace NorleLin.Core.Abstractions;

public sealed record RepairOperationDescription(
    RepairOperationKind Kind,
    string Title,
    string Explanation,
    bool RequiresElevation,
    bool RequiresReboot,
    TimeSpan TypicalDuration);
