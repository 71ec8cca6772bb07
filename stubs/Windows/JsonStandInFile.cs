// Shared by the registry and WMI stand-ins: the JSON file that an environment variable names.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorleLin.Stubs.Windows;

/// <summary>
/// The JSON file named by an environment variable, read anew for each use; no variable or no file
/// is an empty object. Property names compare without case, as Windows compares its names.
/// </summary>
internal abstract class JsonStandInFile
{
    private static readonly JsonNodeOptions Options = new() { PropertyNameCaseInsensitive = true };

    protected JsonStandInFile(string variable)
    {
        FilePath = Environment.GetEnvironmentVariable(variable);
        Root = !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath)
            ? JsonNode.Parse(File.ReadAllText(FilePath), Options)!.AsObject()
            : NewObject();
    }

    protected string? FilePath { get; }

    protected JsonObject Root { get; }

    protected static JsonObject NewObject() => new(Options);

    /// <summary>Writes the file back; without a file there is nothing to keep.</summary>
    public void Save()
    {
        if (!string.IsNullOrEmpty(FilePath))
        {
            File.WriteAllText(FilePath, Root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
