using CommunityToolkit.Mvvm.ComponentModel;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Programme inscrit au démarrage de Windows.
/// </summary>
public sealed partial class StartupEntryViewModel : ObservableObject
{
  public StartupEntryViewModel(StartupEntry model)
  {
    Model = model ?? throw new ArgumentNullException(nameof(model));
    // The flag is copied once; afterwards it can diverge from Model while the UI toggles, until
    // Apply or SyncFromModel realigns them.
    IsEnabled = model.IsEnabled;
  }

  /// <summary>Entrée sous-jacente.</summary>
  public StartupEntry Model { get; private set; }

  /// <summary>Nom du programme.</summary>
  public string Name => Model.Name;

  /// <summary>Commande de lancement.</summary>
  public string Command => Model.Command;

  /// <summary>Emplacement de l'entrée.</summary>
  public string LocationLabel => Model.Location switch
  {
    StartupLocation.CurrentUserRegistry => "Cet utilisateur",
    StartupLocation.LocalMachineRegistry => "Tous les utilisateurs",
    StartupLocation.StartupFolder => "Dossier Démarrage",
    _ => "Inconnue",
  };

  /// <summary>Indique s'il s'agit d'une entrée système sensible.</summary>
  public bool IsSystemCritical => Model.IsSystemCritical;

  /// <summary>Message affiché sous le nom du programme pour les entrées sensibles.</summary>
  public string Warning => Model.IsSystemCritical
    ? "Composant probablement nécessaire au bon fonctionnement du matériel ou de la sécurité."
    : string.Empty;

  /// <summary>Indique si le programme démarre automatiquement.</summary>
  [ObservableProperty]
  public partial bool IsEnabled { get; set; }

  /// <summary>Met à jour le modèle après un changement confirmé par le système.</summary>
  public void Apply(bool enabled)
  {
    // Model is replaced with a copy so Model.IsEnabled records the last confirmed state that
    // SyncFromModel falls back to.
    Model = Model with { IsEnabled = enabled };
    // Set after the model so both agree when the property change notification fires.
    IsEnabled = enabled;
  }

  /// <summary>Rétablit l'indicateur depuis le modèle.</summary>
  public void SyncFromModel() => IsEnabled = Model.IsEnabled;
}
