/*
 * Keeps a most-recent-first list of folder paths in memory. The list is loaded once from a JSON
 * file at construction and the whole file is rewritten after each Add or Clear. The default
 * constructor puts the file under the user's local application data folder. I/O and access errors
 * are ignored on load and save, as is malformed JSON on load, so the list keeps working in memory
 * when storage fails.
 */
using System.Text.Json;

namespace NorleLin.UI.ViewModels;

/// <summary>Remembers the folders the user recently opened, across sessions.</summary>
public sealed class RecentFolders
{
    private const int Capacity = 8;

    private readonly string _path;
    private readonly List<string> _folders = [];

    public RecentFolders()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Renvino",
            "recent-folders.json"))
    {
    }

    public RecentFolders(string path)
    {
        _path = path ?? throw new ArgumentNullException(nameof(path));
        Load();
    }

    /// <summary>Most recent first, without folders that no longer exist.</summary>
    public IReadOnlyList<string> Items =>
        _folders.Where(Directory.Exists).ToArray();

    /// <summary>Moves <paramref name="folderPath"/> to the top of the list.</summary>
    public void Add(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return;
        }

        // Removing case-insensitive matches first means re-adding a folder moves it to the top
        // instead of duplicating it.
        _folders.RemoveAll(f => string.Equals(f, folderPath, StringComparison.OrdinalIgnoreCase));
        _folders.Insert(0, folderPath);
        // Trims from the end so only the eight newest remain; Items may show fewer because folders
        // that no longer exist are hidden, not removed.
        while (_folders.Count > Capacity)
        {
            _folders.RemoveAt(_folders.Count - 1);
        }

        Save();
    }

    /// <summary>Forgets every recent folder.</summary>
    public void Clear()
    {
        _folders.Clear();
        Save();
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path))
            {
                return;
            }

            // A JSON null document deserializes to null and leaves the list empty.
            var stored = JsonSerializer.Deserialize<string[]>(File.ReadAllText(_path));
            if (stored is not null)
            {
                _folders.AddRange(stored);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_folders));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}
