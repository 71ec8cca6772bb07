using NorleLin.Core.Abstractions;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Application installée pour la consultation.
/// </summary>
public sealed record InstalledAppViewModel(InstalledApp Model)
{
  /// <summary>Nom de l'application.</summary>
  public string Name => Model.Name;

  /// <summary>Éditeur.</summary>
  public string Publisher => Model.Publisher;

  /// <summary>Taille lisible.</summary>
  public string Size => Model.SizeBytes is { } size ? ByteFormatter.Format(size) : "Taille inconnue";

  /// <summary>Date d'installation lisible.</summary>
  public string InstalledOn => Model.InstalledOn?.ToString("d") ?? "—";
}
