namespace NorleLin.Core.Errors;

/// <summary>
/// Error codes returned by more than one part. Callers match these values, so they stay stable.
/// </summary>
public static class ErrorCodes
{
    /// <summary>The operation needs administrator rights that the process does not have.</summary>
    public const string PrivilegeElevationRequired = "PRIVILEGE_ELEVATION_REQUIRED";
}
