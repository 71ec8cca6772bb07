/*
 * Lists installed drivers without changing them. ScanCommand reads DriverInfo records from
 * IDriverScannerService, pairs each with its manufacturer support URL, and loads them into a
 * FilterableCollection whose visible part follows SearchText. The status line counts failing and
 * outdated drivers. OpenSupportPage hands a row's URL to the shell, and DriverViewModel turns each
 * DriverStatus into a health level, glyph and French label.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;
using NorleLin.Core.Models;

namespace NorleLin.UI.ViewModels;

/// <summary>Inventaire des pilotes, en lecture seule : état, recherche et site du fabricant.</summary>
public sealed partial class DriversViewModel : ObservableObject
{
    private readonly IDriverScannerService _scanner;

    public DriversViewModel(IDriverScannerService scanner)
    {
        _scanner = scanner ?? throw new ArgumentNullException(nameof(scanner));
        StatusMessage = "Analysez pour lister les pilotes installés.";
        SearchText = string.Empty;
    }

    /// <summary>
    /// The needle arrives already trimmed and lower-cased, so only the fields are lowered here
    /// (invariant culture, ordinal compare). For example, typing " NVI" matches a manufacturer of
    /// "NVIDIA".
    /// </summary>
    public FilterableCollection<DriverViewModel> Drivers { get; } = new((driver, needle) =>
        driver.DeviceName.ToLowerInvariant().Contains(needle, StringComparison.Ordinal) ||
        driver.Manufacturer.ToLowerInvariant().Contains(needle, StringComparison.Ordinal));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(ScanCommand))]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    public partial string StatusMessage { get; set; }

    [ObservableProperty]
    public partial string SearchText { get; set; }

    public bool IsIdle => !IsBusy;

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task ScanAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        StatusMessage = "Analyse des pilotes…";
        try
        {
            // Only the token is passed, and every other scan parameter keeps its default.
            var result = await _scanner.ScanAsync(cancellationToken: cancellationToken);
            if (result.IsFailure)
            {
                StatusMessage = result.Error;
                return;
            }

            // Replace re-applies the current filter, so text typed before a scan still filters the
            // new list. Each support URL is looked up once here, not on each display.
            Drivers.Replace(result.Value.Select(d => new DriverViewModel(d, _scanner.GetManufacturerSupportUrl(d))));
            var failing = result.Value.Count(d => d.Status == DriverStatus.Failing);
            var outdated = result.Value.Count(d => d.Status == DriverStatus.Outdated);
            // TotalCount ignores the filter. For example, 120 drivers with 2 failing and 5
            // outdated give "120 pilotes · 2 en défaut · 5 anciens."
            StatusMessage = $"{Drivers.TotalCount} pilotes · {failing} en défaut · {outdated} anciens.";
        }
        catch (OperationCanceledException)
        {
            StatusMessage = "Analyse annulée.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Ouvre le site de support du fabricant, où télécharger un pilote à la main.</summary>
    [RelayCommand]
    private static void OpenSupportPage(DriverViewModel? driver)
    {
        if (driver?.SupportUrl is null)
        {
            return;
        }

        // UseShellExecute makes the OS open the URL in the default browser. Start may return null.
        // Dispose only releases the process handle and does not close the browser.
        Process.Start(new ProcessStartInfo(driver.SupportUrl.ToString()) { UseShellExecute = true })?.Dispose();
    }

    partial void OnSearchTextChanged(string value) => Drivers.SetFilter(value);
}

/// <summary>Un pilote, pré-formaté pour la liste.</summary>
public sealed record DriverViewModel(DriverInfo Model, Uri? SupportUrl)
{
    public string DeviceName => Model.DeviceName;

    public string Manufacturer => Model.Manufacturer;

    public string Version => Model.Version;

    /// <summary>
    /// "d" is the current culture's short date. A missing date shows "Date inconnue".
    /// </summary>
    public string Date => Model.Date?.ToString("d") ?? "Date inconnue";

    public bool HasSupportUrl => SupportUrl is not null;

    /// <summary>
    /// Any status outside the three known values maps to Unknown, matching the "Inconnu" label
    /// below.
    /// </summary>
    public HealthStatus Status => Model.Status switch
    {
        DriverStatus.Good => HealthStatus.Healthy,
        DriverStatus.Outdated => HealthStatus.Warning,
        DriverStatus.Failing => HealthStatus.Critical,
        _ => HealthStatus.Unknown,
    };

    public string Glyph => HomeViewModel.GlyphFor(Status);

    public string StatusLabel => Model.Status switch
    {
        DriverStatus.Good => "À jour",
        DriverStatus.Outdated => "Ancien",
        DriverStatus.Failing => "En défaut",
        _ => "Inconnu",
    };
}
