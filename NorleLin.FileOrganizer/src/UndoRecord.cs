namespace NorleLin.FileOrganizer;

/// <summary>
/// Déplacement annulable : d'où le fichier venait et où il a été placé.
/// </summary>
public sealed record UndoEntry(string From, string To);

/// <summary>
/// Trace d'un rangement exécuté, assez précise pour le défaire plus tard.
/// </summary>
/// <param name="PlanId">Identifiant du plan d'origine.</param>
/// <param name="RootFolder">Dossier qui a été rangé.</param>
/// <param name="CreatedAt">Date d'exécution du rangement.</param>
/// <param name="Entries">Liste des déplacements du plan, dans l'ordre d'exécution.</param>
public sealed record UndoRecord(
    Guid PlanId,
    string RootFolder,
    DateTimeOffset CreatedAt,
    IReadOnlyList<UndoEntry> Entries);
