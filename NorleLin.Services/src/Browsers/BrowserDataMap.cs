using NorleLin.Core.Models;

namespace NorleLin.Services.Browsers;

/// <summary>Libellés et conséquences, en français, de chaque catégorie de données de navigation.</summary>
public static class BrowserDataMap
{
    public static string DisplayName(BrowserDataCategory category) => category switch
    {
        BrowserDataCategory.Cache => "Cache (pages et images)",
        BrowserDataCategory.Cookies => "Cookies",
        BrowserDataCategory.History => "Historique de navigation",
        BrowserDataCategory.FormData => "Saisies de formulaires",
        BrowserDataCategory.Sessions => "Onglets et sessions",
        _ => category.ToString(),
    };

    public static string Consequence(BrowserDataCategory category) => category switch
    {
        BrowserDataCategory.Cache => "Les sites se rechargeront un peu plus lentement la première fois.",
        BrowserDataCategory.Cookies => "Vous serez déconnecté des sites où vous êtes connecté.",
        BrowserDataCategory.History => "La liste des sites visités et les suggestions de la barre d'adresse disparaissent.",
        BrowserDataCategory.FormData => "Les saisies automatiques des formulaires (adresses, recherches) sont oubliées.",
        BrowserDataCategory.Sessions => "Les onglets de la dernière session ne pourront plus être restaurés.",
        _ => string.Empty,
    };
}
