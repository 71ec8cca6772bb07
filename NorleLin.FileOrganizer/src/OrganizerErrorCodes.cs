namespace NorleLin.FileOrganizer;

/// <summary>Stable error codes surfaced by the file-organizer component.</summary>
public static class OrganizerErrorCodes
{
    /// <summary>The undo journal could not be written: organization aborts by precaution.</summary>
    public const string JournalUnwritable = "ORGANIZER_JOURNAL_UNWRITABLE";

    /// <summary>An undo was requested for a plan with no journal on disk.</summary>
    public const string JournalNotFound = "ORGANIZER_JOURNAL_NOT_FOUND";

    /// <summary>A journal file exists but cannot be read or parsed.</summary>
    public const string JournalCorrupt = "ORGANIZER_JOURNAL_CORRUPT";

    /// <summary>The folder to organize was not found or is not accessible.</summary>
    public const string FolderNotFound = "ORGANIZER_FOLDER_NOT_FOUND";

    /// <summary>A plan path is not absolute or escapes its root: the plan was crafted or corrupted.</summary>
    public const string InvalidPath = "ORGANIZER_INVALID_PATH";
}
