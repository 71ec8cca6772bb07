using System.Management;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Diagnostics;

/// <summary>
/// Implémentation de <see cref="ISmartReader"/>.
/// L'état SMART est rendu par deux sources WMI distinctes : l'identité du disque et l'état
/// prédictif. Elles sont croisées au préalable.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class SmartReader : ISmartReader
{
    private readonly IPrivilegeService _privileges;
    private readonly ILogger<SmartReader> _logger;

    /// <summary>Crée le lecteur SMART.</summary>
    /// <param name="privileges">Service de privilèges d'élévation.</param>
    /// <param name="logger">Journal applicatif.</param>
    public SmartReader(IPrivilegeService privileges, ILogger<SmartReader> logger)
    {
        _privileges = privileges ?? throw new ArgumentNullException(nameof(privileges));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public Task<Result<IReadOnlyList<SmartStatus>>> ReadAsync(CancellationToken cancellationToken = default)
        => Task.Run(() =>
        {
            // This check is only made once at the start. The WMI queries that follow do not
            // observe the token.
            cancellationToken.ThrowIfCancellationRequested();
            // Disks are listed even without elevation, so every physical disk still appears in the
            // result with a reason attached.
            var disks = ReadDisks();

            // Sans élévation, l'espace de noms SMART reste fermé : on annonce alors
            // un motif explicite au lieu d'un faux « tout va bien ».
            if (!_privileges.IsElevated)
            {
                // Health stays null here so that an unknown state is never reported as healthy.
                return Result.Success<IReadOnlyList<SmartStatus>>(disks.Select(
                    disk => new SmartStatus(
                        disk.Model,
                        null,
                        TemperatureCelsius: null,
                        Message: "L'état SMART nécessite des privilèges administrateur.")).ToArray());
            }

            // If this query fails, the list is empty. Every disk then gets the "no SMART state"
            // message instead of an error.
            var predictions = ReadFailurePredictions();
            return Result.Success<IReadOnlyList<SmartStatus>>(disks.Select(
                disk => Describe(disk, predictions)).ToArray());
        }, cancellationToken);

    private static SmartStatus Describe(DiskIdentity disk, IReadOnlyList<FailurePrediction> predictions)
    {
        // The first matching instance wins. A disk with no PnP identifier never matches because
        // its empty string is rejected by Matches.
        var prediction = predictions
            .FirstOrDefault(p => SmartInstanceMatcher.Matches(p.InstanceName, disk.PnpDeviceId))
            ?.PredictFailure;
        // A predicted failure maps to health false. No prediction maps to health true. A missing
        // or non-boolean value leaves health null.
        return prediction switch
        {
            true => new SmartStatus(disk.Model, false, TemperatureCelsius: null,
                Message: "Le disque prédit une panne. Sauvegardez vos données sans attendre."),
            false => new SmartStatus(disk.Model, true, TemperatureCelsius: null,
                Message: "Le disque ne signale aucune anomalie."),
            null => new SmartStatus(disk.Model, null, TemperatureCelsius: null,
                Message: "Ce disque ne rapporte pas d'état SMART."),
        };
    }

    private List<DiskIdentity> ReadDisks()
    {
        var result = new List<DiskIdentity>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Model, PNPDeviceID FROM Win32_DiskDrive");
            using var disks = searcher.Get();
            foreach (var disk in disks.Cast<ManagementObject>())
            {
                // Each ManagementObject is disposed as the loop goes, so WMI handles are released
                // promptly.
                using (disk)
                {
                    var model = disk["Model"]?.ToString();
                    // Disks without a model are skipped entirely and never appear in the SMART
                    // list.
                    if (!string.IsNullOrEmpty(model))
                    {
                        result.Add(new DiskIdentity(model!, disk["PNPDeviceID"]?.ToString() ?? string.Empty));
                    }
                }
            }
        }
        catch (ManagementException exception)
        {
            _logger.LogDebug(exception, "Disques physiques illisibles.");
        }

        // A WMI failure yields an empty list rather than an error result.
        return result;
    }

    private List<FailurePrediction> ReadFailurePredictions()
    {
        var result = new List<FailurePrediction>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                @"\\.\root\wmi",
                "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
            using var statuses = searcher.Get();
            foreach (var status in statuses.Cast<ManagementObject>())
            {
                using (status)
                {
                    result.Add(new FailurePrediction(
                        status["InstanceName"]?.ToString() ?? string.Empty,
                        status["PredictFailure"] as bool?));
                }
            }
        }
        catch (ManagementException exception)
        {
            _logger.LogDebug(exception, "État SMART indisponible.");
        }
        catch (UnauthorizedAccessException exception)
        {
            _logger.LogDebug(exception, "Accès SMART refusé.");
        }

        return result;
    }

    /// <summary>Modèle d'un disque physique vu par <c>Win32_DiskDrive</c>.</summary>
    /// <param name="Model">Modèle commercial.</param>
    /// <param name="PnpDeviceId">Identifiant PnP, clé de corrélation avec l'état SMART.</param>
    private sealed record DiskIdentity(string Model, string PnpDeviceId);

    /// <summary>Instance SMART vue par le pilote de stockage.</summary>
    /// <param name="InstanceName">Instance du disque (suffixée de l'index du groupe).</param>
    /// <param name="PredictFailure">Prédiction de panne, <see langword="null"/> si non fournie.</param>
    private sealed record FailurePrediction(string InstanceName, bool? PredictFailure);
}
