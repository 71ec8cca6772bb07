using NorleLin.Core.Abstractions;
using NorleLin.Core.Errors;
using NorleLin.Core.Results;

namespace NorleLin.Security;

/// <summary>
/// Indique si le processus tourne avec des privilèges administrateur, et refuse poliment les
/// opérations qui en ont besoin quand ce n'est pas le cas.
/// </summary>
public sealed class PrivilegeService : IPrivilegeService
{
    /// <inheritdoc />
    public bool IsElevated => Environment.IsPrivilegedProcess;

    /// <inheritdoc />
    public Result EnsureElevated(string operation) => IsElevated
        ? Result.Success()
        : Result.Failure(
            $"« {operation} » nécessite des privilèges administrateur. Relancez l'application en tant qu'administrateur.",
            ErrorCodes.PrivilegeElevationRequired);
}
