using CommunityToolkit.Mvvm.ComponentModel;
using NorleLin.Core.Abstractions;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Fiche S.M.A.R.T. d'un disque (un <see cref="SmartStatus"/> du Core
/// enrichi pour la vue).
/// </summary>
public sealed record SmartViewModel(SmartStatus Model)
{
    /// <summary>Modèle du disque.</summary>
    public string ModelName => Model.Model;

    /// <summary>Détail machine (température, etc.).</summary>
    public string Detail => Model.Message;

    /// <summary>
    /// Statut dérivé de la santé prédite : sain = Sain,
    /// <c>null</c> (indéterminable) = Inconnu, panne prédite = Critique.
    /// </summary>
    public Core.Enums.HealthStatus Status => Model.IsHealthy switch
    {
        true => Core.Enums.HealthStatus.Healthy,
        null => Core.Enums.HealthStatus.Unknown,
        _ => Core.Enums.HealthStatus.Critical,
    };

    /// <summary>Glyphe d'état.</summary>
    public string Glyph => Model.IsHealthy switch
    {
        true => "",
        null => "",
        _ => "",
    };

    /// <summary>Libellé de l'état pour l'accessibilité.</summary>
    public string StatusLabel => Model.IsHealthy switch
    {
        true => "Sain",
        null => "Indéterminable",
        _ => "Panne prédite",
    };
}
