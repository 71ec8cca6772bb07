/*
 * Wraps a category, display texts and a directory-resolving delegate as a cleaning target
 * provider; the delegate runs on every GetTargetDirectories call, so folders are resolved when a
 * scan runs, not at construction.
 */
using NorleLin.Core.Abstractions;
using NorleLin.Core.Enums;

namespace NorleLin.Services.Cleaning;

/// <summary>
/// Fournisseur de cibles construit à partir d'une fonction de résolution des dossiers.
/// </summary>
public sealed class CleaningTargetProvider : ICleaningTargetProvider
{
    private readonly Func<IReadOnlyList<string>> _resolveDirectories;

    public CleaningTargetProvider(
        CleaningCategory category,
        string displayName,
        string description,
        Func<IReadOnlyList<string>> resolveDirectories)
    {
        Category = category;
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
        Description = description ?? throw new ArgumentNullException(nameof(description));
        // Category is an enum and is not checked; the three reference arguments are required.
        _resolveDirectories = resolveDirectories ?? throw new ArgumentNullException(nameof(resolveDirectories));
    }

    /// <inheritdoc />
    public CleaningCategory Category { get; }

    /// <inheritdoc />
    public string DisplayName { get; }

    /// <inheritdoc />
    public string Description { get; }

    /// <inheritdoc />
    public IReadOnlyList<string> GetTargetDirectories() => _resolveDirectories();
}
