/*
 * Builds a read-only inventory of installed drivers from WMI on a worker thread and grades each
 * one through DriverStatusRules. ScanAsync first gathers the IDs of devices reporting a nonzero
 * configuration error via ReadProblemDevices. It then walks every signed-driver row, parses its
 * date with ParseDriverDate, and passes the problem flag, date, provider and today's date to the
 * rules. The list comes back sorted with non-Good drivers first, or as a failure Result when the
 * main query raises ManagementException. GetManufacturerSupportUrl is independent: it maps a
 * manufacturer string to a support page by substring lookup in SupportUrls.
 */
using System.Management;
using System.Runtime.Versioning;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.DriverScanner;

/// <summary>
/// Inventaire des pilotes via Win32_PnPSignedDriver. Liste en lecture seule.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WmiDriverScanner : IDriverScannerService
{
    private readonly ILogger<WmiDriverScanner> _logger;

    public WmiDriverScanner(ILogger<WmiDriverScanner> logger)
    {
        // A null logger fails here at construction rather than later, when the first warning is
        // logged.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<Result<IReadOnlyList<DriverInfo>>> ScanAsync(
        IProgress<ScanProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Cancellation raises OperationCanceledException, which the ManagementException handler
        // does not catch, so the task ends cancelled rather than returning a failure Result.
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var drivers = new List<DriverInfo>();
                var count = 0;

                using var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceName, Manufacturer, DriverProviderName, DriverVersion, DriverDate, DeviceClass, DeviceID FROM Win32_PnPSignedDriver");

                // Pilotes d'appareils actuellement en défaut (code de gestion de périphérique non nul).
                var problemDeviceIds = ReadProblemDevices();

                using var results = searcher.Get();
                foreach (ManagementObject mo in results)
                {
                    // Checked per row so a long enumeration can stop partway through.
                    cancellationToken.ThrowIfCancellationRequested();
                    using (mo)
                    {
                        var deviceName = mo["DeviceName"]?.ToString();
                        // Rows without a device name are dropped and do not advance the progress
                        // count.
                        if (string.IsNullOrWhiteSpace(deviceName)) continue;

                        var date = ParseDriverDate(mo["DriverDate"]?.ToString());
                        // An empty ID can never match the problem set, so such a driver is not
                        // treated as failing.
                        var deviceId = mo["DeviceID"]?.ToString() ?? string.Empty;

                        drivers.Add(new DriverInfo
                        {
                            DeviceName = deviceName,
                            Manufacturer = mo["Manufacturer"]?.ToString() ?? string.Empty,
                            Version = mo["DriverVersion"]?.ToString() ?? string.Empty,
                            Date = date,
                            DeviceClass = mo["DeviceClass"]?.ToString(),
                            Status = DriverStatusRules.Evaluate(
                                hasWindowsProblem: !string.IsNullOrEmpty(deviceId) && problemDeviceIds.Contains(deviceId),
                                date,
                                mo["DriverProviderName"]?.ToString(),
                                DateOnly.FromDateTime(DateTime.Today))
                        });

                        // Progress is reported after every 32nd kept driver; with 70 drivers it
                        // fires at 32 and 64 only, with no final report.
                        if (++count % 32 == 0)
                            progress?.Report(new ScanProgress(deviceName, count));
                    }
                }

                // Ordering on a bool puts false before true, so Failing, Outdated and Unknown
                // drivers share the first group, sorted by name only, and Good drivers follow.
                return Result.Success<IReadOnlyList<DriverInfo>>(
                    drivers.OrderBy(d => d.Status == DriverStatus.Good).ThenBy(d => d.DeviceName, StringComparer.CurrentCultureIgnoreCase).ToArray());
            }
            catch (ManagementException ex)
            {
                _logger.LogWarning(ex, "Inventaire des pilotes impossible.");
                // Only WMI errors become a failure Result; any other exception faults the task.
                return Result.Failure<IReadOnlyList<DriverInfo>>(
                    $"La liste des pilotes est indisponible : {ex.Message}");
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Site du constructeur du matériel, pour récupérer un pilote à jour à la main.
    /// </summary>
    public Uri? GetManufacturerSupportUrl(DriverInfo driver)
    {
        ArgumentNullException.ThrowIfNull(driver);

        // The keys are lowercase, so lowering the manufacturer lets an ordinal Contains match
        // regardless of case.
        var manufacturer = driver.Manufacturer.ToLowerInvariant();
        // Entries are tried in declared order and the first key found as a substring wins.
        foreach (var (key, url) in SupportUrls)
        {
            if (manufacturer.Contains(key, StringComparison.Ordinal))
                return new Uri(url);
        }
        // Reached when no key occurs in the manufacturer, including when it is empty.
        return null;
    }

    /// <summary>Identifiants des appareils actuellement en défaut de pilote (code &lt;&gt; 0).</summary>
    private HashSet<string> ReadProblemDevices()
    {
        // Case-insensitive, so IDs from the two WMI classes match even if their letter case
        // differs.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT DeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0");
            using var devices = searcher.Get();
            foreach (ManagementObject mo in devices)
            {
                using (mo)
                {
                    var id = mo["DeviceID"]?.ToString();
                    if (!string.IsNullOrEmpty(id)) result.Add(id);
                }
            }
        }
        catch (ManagementException ex)
        {
            // On failure the set stays empty, so the scan goes on with no driver marked Failing.
            _logger.LogDebug(ex, "Périphériques en défaut non déterminables.");
        }
        return result;
    }

    private static DateOnly? ParseDriverDate(string? cimDate)
    {
        // Format CIM : yyyyMMddHHmmss.mmmmmm+zzz
        if (string.IsNullOrWhiteSpace(cimDate) || cimDate.Length < 8) return null;
        // Only the first eight characters are read, so "20230115000000.000000+000" gives
        // 2023-01-15 and the time and offset are ignored; a non-date prefix gives null, which the
        // rules grade as Unknown.
        return DateOnly.TryParseExact(cimDate[..8], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// Keys must stay lowercase for the ordinal match in GetManufacturerSupportUrl.
    /// </summary>
    private static readonly (string Key, string Url)[] SupportUrls =
    [
        ("nvidia", "https://www.nvidia.com/fr-fr/geforce/drivers/"),
        ("advanced micro devices", "https://www.amd.com/fr/support"),
        ("amd", "https://www.amd.com/fr/support"),
        ("intel", "https://www.intel.fr/content/www/fr/fr/download-center/home.html"),
        ("realtek", "https://www.realtek.com/downloads"),
        ("logitech", "https://support.logi.com/hc/fr/articles/360025297893"),
        ("synaptics", "https://www.synaptics.com/products/drivers"),
        ("qualcomm", "https://www.qualcomm.com/support"),
        ("broadcom", "https://www.broadcom.com/support/download-search"),
        ("dell", "https://www.dell.com/support/home/fr-fr/drivers"),
        ("hp", "https://support.hp.com/fr-fr/drivers"),
        ("lenovo", "https://support.lenovo.com/fr/fr"),
        ("asus", "https://www.asus.com/fr/support/download-center/"),
    ];
}
