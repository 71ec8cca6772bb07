namespace NorleLin.UI.ViewModels;

/// <summary>Une ligne d'information affichée sur la page outils.</summary>
public sealed record InfoLineViewModel(string Label, string Value);
