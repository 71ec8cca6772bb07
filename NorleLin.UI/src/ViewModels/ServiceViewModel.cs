using NorleLin.Core.Abstractions;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Service Windows en lecture seule.
/// </summary>
public sealed record ServiceViewModel(WindowsServiceInfo Model)
{
  /// <summary>Nom affiché.</summary>
  public string DisplayName => Model.DisplayName;

  /// <summary>Description.</summary>
  public string Description => Model.Description;

  /// <summary>État du service.</summary>
  public string State => Model.IsRunning ? "En cours" : "Arrêté";

  /// <summary>Mode de démarrage.</summary>
  public string StartMode => Model.StartMode;
}
