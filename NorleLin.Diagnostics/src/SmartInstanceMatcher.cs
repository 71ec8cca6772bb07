namespace NorleLin.Diagnostics;

/// <summary>
/// Met en correspondance un disque physique avec l'instance SMART qui lui correspond.
/// Les deux sources viennent de WMI mais n'utilisent pas la même forme d'identifiant :
/// pour le même disque,
/// <c>Win32_DiskDrive.PNPDeviceID</c> vaut
/// <c>SWHITE1TB\8&amp;2A6C7953&amp;0&amp;000000</c>,
/// alors que <c>MSStorageDriver_FailurePredictStatus.InstanceName</c> vaut la même chose
/// suffixée par <c>_0</c>. Une comparaison d'égalité directe ne correspond donc jamais, ce
/// qui privait silencieusement l'utilisateur de l'état SMART.
/// </summary>
/// <remarks>
/// Le suffixe numérique identifie l'instance parmi d'éventuelles copies multiples du même
/// matériel ; il est sans objet ici, puisqu'un disque physique ne compte qu'une instance.
/// </remarks>
public static class SmartInstanceMatcher
{
    /// <summary>
    /// Indique si une instance SMART correspond au disque désigné par son identifiant PnP.
    /// </summary>
    /// <param name="instanceName">Identifiant fourni par <c>MSStorageDriver_FailurePredictStatus</c>.</param>
    /// <param name="pnpDeviceId">Identifiant fourni par <c>Win32_DiskDrive.PNPDeviceID</c>.</param>
    /// <returns><see langword="true"/> si l'instance décrit bien ce disque.</returns>
    public static bool Matches(string instanceName, string pnpDeviceId)
    {
        // Blank input on either side never matches. This matters because both readers replace a
        // missing identifier with an empty string.
        if (string.IsNullOrWhiteSpace(instanceName) || string.IsNullOrWhiteSpace(pnpDeviceId))
        {
            return false;
        }

        // Only the instance side is trimmed. The PnP identifier is compared exactly as given,
        // ignoring case.
        return string.Equals(TrimCollectionSuffix(instanceName), pnpDeviceId, StringComparison.OrdinalIgnoreCase);
    }

    private static string TrimCollectionSuffix(string instanceName)
    {
        // Only the last underscore counts. For example, "A_B_0" trims to "A_B", while "A_B_x"
        // stays whole because "x" is not a digit.
        var separator = instanceName.LastIndexOf('_');
        // Aucun suffixe, séparateur initial ou suffixe non numérique : on laisse l'identifiant intact.
        if (separator <= 0 || separator == instanceName.Length - 1)
        {
            return instanceName;
        }

        var suffix = instanceName.AsSpan(separator + 1);
        foreach (var character in suffix)
        {
            if (!char.IsAsciiDigit(character))
            {
                return instanceName;
            }
        }

        return instanceName[..separator];
    }
}
