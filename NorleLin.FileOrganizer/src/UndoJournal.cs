/*
 * Stores undo records for organization plans as one indented JSON file per plan id in a single
 * directory, and writes, reads, lists and deletes them. I/O and access errors are caught and
 * returned as Result failures, with an organizer error code where one applies; null arguments and
 * cancellation still throw. All per-plan operations locate their file through PathFor, while
 * ListAsync scans every .json file in the directory.
 */
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorleLin.Core.Errors;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.FileOrganizer;

/// <summary>
/// Persists the undo journal of performed organization operations: one JSON file per plan,
/// fsync'ed before the first move is executed, so a crash mid-execution stays reversible.
/// The directory defaults to %LOCALAPPDATA%\Renvino\undo\;
/// the constructor takes an explicit directory for tests and headless usage.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class UndoJournal
{
    /// <summary>
    /// The same options serve serialization and deserialization; Never makes null-valued properties
    /// appear in the file instead of being omitted.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    private readonly string _directory;
    private readonly ILogger<UndoJournal> _logger;

    public UndoJournal(ILogger<UndoJournal> logger) : this(DefaultDirectory(), logger)
    {
    }

    public UndoJournal(string directory, ILogger<UndoJournal> logger)
    {
        // Only null is rejected here; the directory need not exist until WriteAsync creates it.
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>The default undo-journal directory: <c>%LOCALAPPDATA%\Renvino\undo\</c>.</summary>
    public static string DefaultDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvino", "undo");

    /// <summary>Writes (or overwrites) a plan's journal with a synchronous flush to disk.</summary>
    public async Task<Result> WriteAsync(UndoRecord record, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(record);

        try
        {
            // A no-op when the directory already exists, so repeated writes are harmless.
            Directory.CreateDirectory(_directory);
            var path = PathFor(record.PlanId);
            var json = JsonSerializer.Serialize(record, SerializerOptions);

            // WriteThrough + explicit Flush(true): the entry is on durable storage before the
            // first move starts — the crash-recovery guarantee of the undo journal.
            await using var stream = new FileStream(
                path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, FileOptions.WriteThrough);
            // Declared after the stream, so it is disposed first and its remaining buffer reaches
            // the stream before the stream closes.
            await using var writer = new StreamWriter(stream);
            await writer.WriteAsync(json.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Must precede the disk flush: text still held in the StreamWriter buffer would not be
            // covered by Flush(true).
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            // Asks the operating system to push its cached bytes to the device, beyond the
            // WriteThrough option set on open.
            stream.Flush(flushToDisk: true);

            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Écriture du journal d'annulation impossible.");
            return Result.Failure(
                $"Impossible d'écrire le journal d'annulation : {ex.Message}. Le rangement est annulé par précaution.",
                OrganizerErrorCodes.JournalUnwritable);
        }
    }

    /// <summary>Reads one plan's journal, or returns a failure when it doesn't exist.</summary>
    public async Task<Result<UndoRecord>> ReadAsync(Guid planId, CancellationToken cancellationToken = default)
    {
        var path = PathFor(planId);
        try
        {
            // If the file vanishes between this check and the read, the resulting
            // FileNotFoundException is an IOException and yields JournalCorrupt rather than
            // JournalNotFound.
            if (!File.Exists(path))
            {
                return Result.Failure<UndoRecord>(
                    "Cette opération n'est plus annulable : son journal est introuvable.",
                    OrganizerErrorCodes.JournalNotFound);
            }

            var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
            var record = JsonSerializer.Deserialize<UndoRecord>(json, SerializerOptions);
            // A file containing the JSON literal null deserializes to null and is reported as
            // corrupt.
            return record is null
                ? Result.Failure<UndoRecord>("Le journal d'annulation est illisible.", OrganizerErrorCodes.JournalCorrupt)
                : Result.Success(record);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogError(ex, "Lecture du journal {PlanId} impossible.", planId);
            return Result.Failure<UndoRecord>(
                $"Le journal d'annulation est illisible : {ex.Message}", OrganizerErrorCodes.JournalCorrupt);
        }
    }

    /// <summary>Lists all journals, most recent first; corrupt files are skipped, not fatal.</summary>
    public async Task<Result<IReadOnlyList<UndoRecord>>> ListAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!Directory.Exists(_directory))
            {
                // A missing directory means nothing was ever written, so it is an empty history,
                // not an error.
                return Result.Success<IReadOnlyList<UndoRecord>>([]);
            }

            var records = new List<UndoRecord>();
            foreach (var file in Directory.EnumerateFiles(_directory, "*.json"))
            {
                // Cancellation throws OperationCanceledException, which neither catch block
                // handles, so it reaches the caller.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var json = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                    var record = JsonSerializer.Deserialize<UndoRecord>(json, SerializerOptions);
                    if (record is not null)
                    {
                        records.Add(record);
                    }
                }
                catch (JsonException ex)
                {
                    _logger.LogWarning(ex, "Journal « {File} » ignoré : illisible.", file);
                }
            }

            // The sort is stable, so records with equal CreatedAt keep directory enumeration
            // order; ToArray detaches the result from the working list.
            return Result.Success<IReadOnlyList<UndoRecord>>(records.OrderByDescending(r => r.CreatedAt).ToArray());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Liste des journaux d'annulation impossible.");
            // No error code is attached, unlike the read and write failures.
            return Result.Failure<IReadOnlyList<UndoRecord>>("Historique illisible : " + ex.Message, null);
        }
    }

    /// <summary>Deletes a plan's journal (once it is committed or successfully reverted).</summary>
    public Result Delete(Guid planId)
    {
        try
        {
            var path = PathFor(planId);
            // Deleting an absent journal still succeeds, so calling Delete twice for one plan
            // returns success both times.
            if (File.Exists(path))
            {
                File.Delete(path);
            }

            return Result.Success();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Suppression du journal {PlanId} impossible.", planId);
            return Result.Failure("Impossible de supprimer le journal : " + ex.Message, null);
        }
    }

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens or braces, so each plan maps
    /// to exactly one file name of 37 characters including the .json extension.
    /// </summary>
    private string PathFor(Guid planId) => Path.Combine(_directory, $"{planId:N}.json");
}
