using System.Text.Json;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorleLin.Tests;

/// <summary>
/// Writes the registry and WMI repositories that the Windows stand-ins read, and points their
/// environment variables at them for the life of the test.
/// </summary>
public sealed class WindowsHost : IDisposable
{
    public WindowsHost(object? registry = null, object? wmi = null)
    {
        RegistryPath = Write("registry.json", registry ?? new { });
        WmiPath = Write("wmi.json", wmi ?? new { });
        Environment.SetEnvironmentVariable("NORLELIN_REGISTRY", RegistryPath);
        Environment.SetEnvironmentVariable("NORLELIN_WMI", WmiPath);
    }

    public TempFolder Folder { get; } = new();

    public string RegistryPath { get; }

    public string WmiPath { get; }

    public JsonDocument ReadRegistry() => JsonDocument.Parse(File.ReadAllText(RegistryPath));

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NORLELIN_REGISTRY", null);
        Environment.SetEnvironmentVariable("NORLELIN_WMI", null);
        Folder.Dispose();
    }

    private string Write(string name, object content) =>
        Folder.File(name, text: JsonSerializer.Serialize(content));
}

/// <summary>A privilege service whose answer the test chooses.</summary>
public sealed class FixedPrivileges(bool elevated) : IPrivilegeService
{
    public bool IsElevated => elevated;

    public Result EnsureElevated(string operation) =>
        elevated ? Result.Success() : Result.Failure(operation + " : administrateur requis.", "PRIVILEGE_ELEVATION_REQUIRED");
}
