using System.Collections.ObjectModel;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Une liste complète et la partie visible qu'un filtre texte en garde. La fonction de
/// correspondance reçoit l'aiguille déjà en minuscules.
/// </summary>
public sealed class FilterableCollection<T>
{
    private readonly Func<T, string, bool> _matches;
    private List<T> _all = [];
    private string _needle = string.Empty;

    public FilterableCollection(Func<T, string, bool> matches) =>
        _matches = matches ?? throw new ArgumentNullException(nameof(matches));

    /// <summary>Ce que le filtre laisse voir, lié à la vue.</summary>
    public ObservableCollection<T> Visible { get; } = [];

    /// <summary>Nombre total d'éléments, filtre ignoré.</summary>
    public int TotalCount => _all.Count;

    /// <summary>Remplace tout le contenu et réapplique le filtre courant.</summary>
    public void Replace(IEnumerable<T> items)
    {
        _all = items.ToList();
        Apply();
    }

    /// <summary>Filtre sur un texte ; vide ou blanc, tout est visible.</summary>
    public void SetFilter(string? needle)
    {
        _needle = needle?.Trim().ToLowerInvariant() ?? string.Empty;
        Apply();
    }

    private void Apply()
    {
        Visible.Clear();
        foreach (var item in _all.Where(i => _needle.Length == 0 || _matches(i, _needle)))
        {
            Visible.Add(item);
        }
    }
}
