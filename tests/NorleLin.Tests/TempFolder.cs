namespace NorleLin.Tests;

/// <summary>A fresh folder under the temp directory, removed with the test.</summary>
public sealed class TempFolder : IDisposable
{
    public TempFolder() => Directory.CreateDirectory(Path);

    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "norlelin-" + Guid.NewGuid().ToString("N"));

    /// <summary>Writes a file of the given size (or text) under the folder and returns its path.</summary>
    public string File(string relative, int size = 0, string? text = null)
    {
        var full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        if (text is not null)
            System.IO.File.WriteAllText(full, text);
        else
            System.IO.File.WriteAllBytes(full, Enumerable.Range(0, size).Select(i => (byte)(i % 251)).ToArray());
        return full;
    }

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
