/*
 * Holds the state of the settings screen: theme choice, update check, privilege text and the
 * locally stored history. The privilege text is read once from IsElevated at construction and is
 * not refreshed later. An update check stores the download URL that OpenDownloadPage later opens,
 * so opening does nothing until a successful check has supplied a URL. History stays at
 * "Chargement…" until RefreshHistory runs. A new SelectedTheme takes effect only when a caller
 * passes a root element to ApplyTheme.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.UI.Xaml;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Paramètres : thème, mise à jour, droits d'exécution, historique.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly IUpdateService _updates;
    private readonly IPrivilegeService _privileges;
    private readonly IHistoryReader _history;
    /// <summary>
    /// Each successful check overwrites this URL, possibly with null. A failed or cancelled check
    /// leaves the previous value in place.
    /// </summary>
    private Uri? _downloadUrl;

    public SettingsViewModel(
        IUpdateService updates,
        IPrivilegeService privileges,
        IHistoryReader history)
    {
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _privileges = privileges ?? throw new ArgumentNullException(nameof(privileges));
        _history = history ?? throw new ArgumentNullException(nameof(history));

        HistorySummary = "Chargement…";
        CurrentVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
        UpdateStatus = "Renvino ne contacte aucun serveur tant que vous ne le demandez pas.";

        PrivilegeStatus = _privileges.IsElevated
            ? "Renvino s'exécute avec des privilèges administrateur."
            : "Renvino s'exécute en utilisateur standard. Les réparations Windows demanderont votre accord au cas par cas.";
    }

    public ObservableCollection<HistoryEntryViewModel> History { get; } = new();

    [ObservableProperty]
    private string? historySummary;

    [ObservableProperty]
    private string? currentVersion;

    [ObservableProperty]
    private string? updateStatus;

    [ObservableProperty]
    private bool isUpdateAvailable;

    /// <summary>
    /// A change to IsBusy re-evaluates the CanExecute of CheckForUpdatesCommand against IsIdle, so
    /// the command is disabled while a check is running and checks cannot overlap.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsIdle))]
    [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
    private bool isBusy;

    /// <summary>0 = Système, 1 = Clair, 2 = Sombre.</summary>
    [ObservableProperty]
    private int selectedTheme;

    [ObservableProperty]
    private string? privilegeStatus;

    public bool IsIdle => !IsBusy;

    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task CheckForUpdatesAsync(CancellationToken cancellationToken)
    {
        IsBusy = true;
        UpdateStatus = "Vérification…";

        try
        {
            // The token comes from the generated async command, and its cancellation ends up in
            // the OperationCanceledException handler below.
            var result = await _updates.CheckAsync(cancellationToken);

            if (result.IsFailure)
            {
                UpdateStatus = result.Error;
                return;
            }

            var info = result.Value;

            _downloadUrl = info.DownloadUrl;
            IsUpdateAvailable = info.IsUpdateAvailable;

            UpdateStatus = info.IsUpdateAvailable
                ? $"Version {info.LatestVersion} disponible. Vous utilisez la {info.CurrentVersion}."
                : $"Renvino est à jour (version {info.CurrentVersion}).";
        }
        catch (OperationCanceledException)
        {
            UpdateStatus = "Vérification annulée.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void OpenDownloadPage()
    {
        if (_downloadUrl is null)
        {
            return;
        }

        // UseShellExecute set to true lets the shell open the URL with its default handler instead
        // of trying to start it as an executable file.
        var startInfo = new System.Diagnostics.ProcessStartInfo(_downloadUrl.ToString())
        {
            UseShellExecute = true,
        };

        // Process.Start can return null when no new process is started. The handle is disposed at
        // once because the process is not tracked.
        System.Diagnostics.Process.Start(startInfo)?.Dispose();
    }

    [RelayCommand]
    private async Task RefreshHistoryAsync(CancellationToken cancellationToken)
    {
        // The list is cleared before reading, so after a failed read it stays empty and the
        // summary shows the error.
        History.Clear();

        var result = await _history.ReadAsync(cancellationToken);

        if (result.IsFailure)
        {
            HistorySummary = result.Error;
            return;
        }

        foreach (var entry in result.Value)
        {
            History.Add(new HistoryEntryViewModel(entry));
        }

        HistorySummary = History.Count == 0
            ? "Aucune opération enregistrée."
            : $"{History.Count} opérations enregistrées sur cette machine.";
    }

    [RelayCommand]
    private async Task ClearHistoryAsync(CancellationToken cancellationToken)
    {
        var result = await _history.ClearAsync(cancellationToken);

        if (result.IsFailure)
        {
            HistorySummary = result.Error;
            return;
        }

        // The displayed entries are removed only after the store has been cleared successfully. On
        // failure they stay visible next to the error.
        History.Clear();
        HistorySummary = "Historique effacé.";
    }

    /// <summary>Applique le thème retenu à la fenêtre.</summary>
    public void ApplyTheme(FrameworkElement root)
    {
        ArgumentNullException.ThrowIfNull(root);

        // A value of 1 maps to light and 2 maps to dark. Any other value, including 0 or an
        // out-of-range number, follows the system theme.
        root.RequestedTheme = SelectedTheme switch
        {
            1 => ElementTheme.Light,
            2 => ElementTheme.Dark,
            _ => ElementTheme.Default,
        };
    }
}
