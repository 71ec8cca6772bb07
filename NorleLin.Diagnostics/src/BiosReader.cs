/*
 * Gathers the BIOS vendor, version and release date, the motherboard maker and model, the firmware
 * mode, the Secure Boot state and a support link, all in one background task. BIOS data comes from
 * Win32_BIOS and board data from Win32_BaseBoard. A WMI failure on the BIOS query is the only one
 * turned into a failed result; the board query catches its own error and falls back to empty
 * strings. Firmware mode and Secure Boot are both read from the same SecureBoot state registry
 * key. The support link comes from matching the board maker first, then the BIOS maker, against a
 * fixed table of lowercase name fragments.
 */
using System.Globalization;
using System.Management;
using System.Runtime.Versioning;
using System.Security;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace NorleLin.Diagnostics;

/// <summary>
/// Reads BIOS and motherboard information through WMI and the firmware environment.
/// </summary>
/// <remarks>WMI and registry access can block; the scan runs off the UI thread.</remarks>
[SupportedOSPlatform("windows")]
public sealed class BiosReader : IBiosReader
{
    /// <summary>
    /// Order matters, because the first fragment found inside the lowercased name wins. Matching is
    /// by substring, so a short fragment also matches inside longer names.
    /// </summary>
    private static readonly (string Fragment, string Url)[] SupportUrls =
    [
        ("asus", "https://www.asus.com/fr/support/download-center/"),
        ("asustek", "https://www.asus.com/fr/support/download-center/"),
        ("msi", "https://fr.msi.com/support"),
        ("micro-star", "https://fr.msi.com/support"),
        ("gigabyte", "https://www.gigabyte.com/fr/Support"),
        ("asrock", "https://www.asrock.com/support/"),
        ("dell", "https://www.dell.com/support/home/fr-fr/drivers"),
        ("hp", "https://support.hp.com/fr-fr/drivers"),
        ("hewlett", "https://support.hp.com/fr-fr/drivers"),
        ("lenovo", "https://support.lenovo.com/fr/fr"),
        ("acer", "https://www.acer.com/fr-fr/support"),
        ("intel", "https://www.intel.fr/content/www/fr/fr/download-center/home.html"),
        ("american megatrends", "https://www.ami.com/support/"),
    ];

    private readonly ILogger<BiosReader> _logger;

    /// <summary>Initializes a BIOS reader.</summary>
    /// <param name="logger">The logger for this component.</param>
    public BiosReader(ILogger<BiosReader> logger) =>
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <inheritdoc />
    public Task<Result<BiosInfo>> ReadAsync(CancellationToken cancellationToken = default) =>
        Task.Run(
            () =>
            {
                // Cancellation is checked only once, before the queries begin.
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    (string manufacturer, string version, DateOnly? releaseDate) = ReadBios();
                    (string boardManufacturer, string boardProduct) = ReadBaseBoard();

                    // The board maker is passed before the BIOS maker, so a link found for the
                    // board takes precedence.
                    BiosInfo info = new()
                    {
                        Manufacturer = manufacturer,
                        Version = version,
                        ReleaseDate = releaseDate,
                        BoardManufacturer = boardManufacturer,
                        BoardProduct = boardProduct,
                        Mode = ReadFirmwareMode(),
                        SecureBootEnabled = ReadSecureBoot(),
                        SupportUrl = FindSupportUrl(boardManufacturer, manufacturer)
                    };
                    return Result.Success(info);
                }
                catch (ManagementException exception)
                {
                    _logger.LogWarning(exception, "Informations BIOS indisponibles.");
                    return Result.Failure<BiosInfo>(
                        "Les informations du BIOS sont indisponibles : " + exception.Message
                    );
                }
            },
            cancellationToken
        );

    /// <summary>
    /// Only the first Win32_BIOS instance is read. Missing text properties become empty strings,
    /// and an unreadable date becomes null.
    /// </summary>
    private (string Manufacturer, string Version, DateOnly? ReleaseDate) ReadBios()
    {
        using ManagementObjectSearcher searcher = new("SELECT Manufacturer, SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS");
        using ManagementObjectCollection results = searcher.Get();
        foreach (ManagementObject bios in results)
        {
            using (bios)
            {
                return (
                    bios["Manufacturer"]?.ToString() ?? string.Empty,
                    bios["SMBIOSBIOSVersion"]?.ToString() ?? string.Empty,
                    ParseCimDate(bios["ReleaseDate"]?.ToString())
                );
            }
        }

        // Reached only when WMI returns no BIOS instance at all.
        return (string.Empty, string.Empty, null);
    }

    /// <summary>
    /// Unlike ReadBios, a WMI error here is logged and swallowed, and empty strings are returned so
    /// the rest of the report still succeeds.
    /// </summary>
    private (string Manufacturer, string Product) ReadBaseBoard()
    {
        try
        {
            using ManagementObjectSearcher searcher = new("SELECT Manufacturer, Product FROM Win32_BaseBoard");
            using ManagementObjectCollection results = searcher.Get();
            foreach (ManagementObject board in results)
            {
                using (board)
                {
                    return (
                        board["Manufacturer"]?.ToString() ?? string.Empty,
                        board["Product"]?.ToString() ?? string.Empty
                    );
                }
            }
        }
        catch (ManagementException exception)
        {
            _logger.LogDebug(exception, "Carte mère illisible.");
        }

        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// Secure Boot and the EFI BIOS-mode registry key exist only under UEFI firmware, so the
    /// registry alone distinguishes the two modes.
    /// </summary>
    private static string ReadFirmwareMode()
    {
        using RegistryKey? efiKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
        // Only the key's presence is tested; none of its values are read here.
        return efiKey is not null ? "UEFI" : "BIOS hérité (Legacy)";
    }

    /// <summary>
    /// Returns true only when the value is an int equal to 1; 0 or any other int gives false. A
    /// missing key, a missing value, a non-int value or denied access gives null.
    /// </summary>
    private static bool? ReadSecureBoot()
    {
        try
        {
            using RegistryKey? state = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecureBoot\State");
            return state?.GetValue("UEFISecureBootEnabled") is int flag ? flag == 1 : null;
        }
        catch (Exception exception) when (exception is SecurityException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries the names in argument order and, within each name, the fragments in table order,
    /// skipping blank names. A name with no matching fragment falls through to the next name; null
    /// means nothing matched.
    /// </summary>
    private static Uri? FindSupportUrl(params string[] manufacturers)
    {
        foreach (string manufacturer in manufacturers)
        {
            if (string.IsNullOrWhiteSpace(manufacturer))
            {
                continue;
            }

            // Lowercased with the invariant culture because the table fragments are lowercase and
            // the comparison is ordinal.
            string normalized = manufacturer.ToLowerInvariant();
            foreach ((string fragment, string url) in SupportUrls)
            {
                if (normalized.Contains(fragment, StringComparison.Ordinal))
                {
                    return new Uri(url);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// CIM datetime strings start with the year, month and day packed into eight digits. Only those
    /// first eight characters are parsed, so the time and offset parts are ignored. Null, text
    /// shorter than eight characters, or digits that do not form a valid date all give null.
    /// </summary>
    private static DateOnly? ParseCimDate(string? cimDate)
    {
        if (cimDate is null || cimDate.Length < 8)
        {
            return null;
        }

        return DateOnly.TryParseExact(
            cimDate[..8],
            "yyyyMMdd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out DateOnly parsed)
            ? parsed
            : null;
    }
}
