// Stand-in for the Windows registry (Microsoft.Win32.Registry): keys and values come from the JSON
// file named by NORLELIN_REGISTRY, {"HKEY_LOCAL_MACHINE": {"Key\\Path": {"Value": ...}}}; no
// variable or no file is an empty registry. A string reads as a string, a number as an int (DWORD),
// an array of numbers as byte[]. SetValue writes the file back. Names compare without case.
using System.Text.Json;
using System.Text.Json.Nodes;
using NorleLin.Stubs.Windows;

namespace Microsoft.Win32;

public enum RegistryValueKind { Unknown = 0, String = 1, ExpandString = 2, Binary = 3, DWord = 4, MultiString = 7, QWord = 11 }

public static class Registry
{
    public static RegistryKey LocalMachine => new(RegistryFile.Load(), "HKEY_LOCAL_MACHINE", string.Empty);

    public static RegistryKey CurrentUser => new(RegistryFile.Load(), "HKEY_CURRENT_USER", string.Empty);
}

public sealed class RegistryKey : IDisposable
{
    private readonly RegistryFile _file;
    private readonly string _hive;
    private readonly string _path;

    internal RegistryKey(RegistryFile file, string hive, string path)
    {
        _file = file;
        _hive = hive;
        _path = path;
    }

    public RegistryKey? OpenSubKey(string name) =>
        _file.Exists(_hive, Combine(name)) ? new RegistryKey(_file, _hive, Combine(name)) : null;

    public RegistryKey? CreateSubKey(string subkey, bool writable)
    {
        _file.Values(_hive, Combine(subkey), create: true);
        _file.Save();
        return new RegistryKey(_file, _hive, Combine(subkey));
    }

    public object? GetValue(string? name)
    {
        var node = _file.Values(_hive, _path, create: false)?[name ?? string.Empty];
        return node?.GetValueKind() switch
        {
            JsonValueKind.String => node.GetValue<string>(),
            JsonValueKind.Number => node.GetValue<int>(),
            JsonValueKind.Array => node.AsArray().Select(b => b!.GetValue<byte>()).ToArray(),
            _ => null,
        };
    }

    public void SetValue(string? name, object value, RegistryValueKind valueKind)
    {
        var values = _file.Values(_hive, _path, create: true)!;
        values[name ?? string.Empty] = value switch
        {
            byte[] bytes => new JsonArray(bytes.Select(b => (JsonNode?)JsonValue.Create(b)).ToArray()),
            int number => JsonValue.Create(number),
            _ => JsonValue.Create(value.ToString()),
        };
        _file.Save();
    }

    public string[] GetValueNames() =>
        _file.Values(_hive, _path, create: false)?.Select(p => p.Key).ToArray() ?? [];

    public string[] GetSubKeyNames() => _file.SubKeyNames(_hive, _path);

    public void Dispose()
    {
    }

    private string Combine(string name) => _path.Length == 0 ? name.Trim('\\') : _path + "\\" + name.Trim('\\');
}

/// <summary>The JSON file behind the registry, read anew for each hive access.</summary>
internal sealed class RegistryFile : JsonStandInFile
{
    private RegistryFile() : base("NORLELIN_REGISTRY")
    {
    }

    public static RegistryFile Load() => new();

    /// <summary>A key exists when it is listed, or when a listed key lies below it.</summary>
    public bool Exists(string hive, string path) =>
        Keys(hive).Any(key => key.Equals(path, StringComparison.OrdinalIgnoreCase)
                              || key.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase));

    public JsonObject? Values(string hive, string path, bool create)
    {
        if (Root[hive] is not JsonObject keys)
        {
            if (!create) return null;
            Root[hive] = keys = NewObject();
        }

        if (keys[path] is JsonObject values) return values;
        if (!create) return null;
        keys[path] = values = NewObject();
        return values;
    }

    public string[] SubKeyNames(string hive, string path)
    {
        var prefix = path.Length == 0 ? string.Empty : path + "\\";
        return Keys(hive)
            .Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && key.Length > prefix.Length)
            .Select(key => key[prefix.Length..].Split('\\')[0])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private IEnumerable<string> Keys(string hive) =>
        Root[hive] is JsonObject keys ? keys.Select(k => k.Key) : [];
}
