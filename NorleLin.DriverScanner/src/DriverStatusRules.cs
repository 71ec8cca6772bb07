using NorleLin.Core.Enums;

namespace NorleLin.DriverScanner;

/// <summary>
/// Calcule l'état d'un pilote à partir de ses données brutes. Pur, testable et
/// réutilisable hors WMI.
/// </summary>
public static class DriverStatusRules
{
    // Seuil d'âge au-delà duquel un pilote est jugé vétuste (quatre ans).
    public static readonly TimeSpan StaleThreshold = TimeSpan.FromDays(365 * 4);

    // Les pilotes livrés avec Windows (audio, HID, réseau génériques…) portent
    // cette date constante du ROM de base ; on ne la prend pas pour vétuste.
    public static readonly DateOnly MicrosoftInboxDriverDate = new(2006, 6, 21);

    // Dates antérieures à 1990 : donnée aberrante, ne pas évaluer.
    public static readonly DateOnly ImplausibleDriverDate = new(1990, 1, 1);

    /// <summary>
    /// Order matters. A Windows problem wins over any date, and a missing date gives Unknown before
    /// the provider is looked at. The inbox date passes the 1990 test in any case.
    /// </summary>
    public static DriverStatus Evaluate(
        bool hasWindowsProblem,
        DateOnly? date,
        string? providerName,
        DateOnly today)
    {
        if (hasWindowsProblem)
            return DriverStatus.Failing;

        if (date is null)
            return DriverStatus.Unknown;

        // Pilotes livrés avec Windows ou fournis par Microsoft : toujours à jour.
        if (IsMicrosoftProvided(providerName) || date == MicrosoftInboxDriverDate)
            return DriverStatus.Good;

        if (date < ImplausibleDriverDate)
            return DriverStatus.Unknown;

        // The threshold is 1460 days, with no leap days counted. For example, 2020-01-01 against
        // 2024-01-02 is 1462 days, so the driver is Outdated.
        if ((today.ToDateTime(TimeOnly.MinValue) - date.Value.ToDateTime(TimeOnly.MinValue)) > StaleThreshold)
            return DriverStatus.Outdated;

        return DriverStatus.Good;
    }

    /// <summary>
    /// This is a substring match, so any provider name containing "microsoft" in any case counts.
    /// </summary>
    private static bool IsMicrosoftProvided(string? providerName)
        => providerName is not null
           && providerName.Contains("microsoft", StringComparison.OrdinalIgnoreCase);
}
