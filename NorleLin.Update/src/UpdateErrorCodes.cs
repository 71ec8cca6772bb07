/*
 * Codes attached to failed update checks, so callers can distinguish causes.
 */
namespace NorleLin.Update;

public static class UpdateErrorCodes
{
    public const string NetworkUnavailable = "UPDATE_NETWORK_UNAVAILABLE";
    public const string Timeout = "UPDATE_TIMEOUT";
}
