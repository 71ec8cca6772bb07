namespace NorleLin.Services.Optimization;

/// <summary>
/// Encodage des valeurs de la clé de registre «<c>StartupApproved\Run</c>» : un octet de statut suivi, pour une
/// entrée désactivée, de la date de désactivation.
/// </summary>
public static class StartupApproval
{
    private const int ValueLength = 12;

    /// <summary>Lit l'octet de statut : l'absence de valeur (ou une valeur <c>02</c>) vaut autorisée.</summary>
    public static bool IsEnabled(byte[]? value) => value is null || value.Length == 0 || (value[0] & 0x01) == 0;

    /// <summary>Octets à écrire. Le premier octet (<c>03</c>) marque l'entrée comme désactivée ; la date suit à partir du 5e octet.</summary>
    public static byte[] BuildValue(bool enabled, DateTimeOffset disabledAt)
    {
        // Always 12 bytes: the status byte, three zero bytes, then an 8-byte FILETIME at offset 4,
        // which fills the buffer exactly.
        var value = new byte[ValueLength];
        value[0] = enabled ? (byte)0x02 : (byte)0x03;
        if (!enabled)
        {
            // The timestamp is written only for a disabled entry; an enabled value keeps zeros
            // after the status byte.
            BitConverter.TryWriteBytes(value.AsSpan(4), disabledAt.UtcDateTime.ToFileTimeUtc());
        }

        return value;
    }
}
