using System.Text.Json;
using NorleLin.Core.Abstractions;
using NorleLin.Core.Results;
using Microsoft.Extensions.Logging;

namespace NorleLin.Security;

/// <summary>
/// Historique local des opérations effectuées : un seul fichier JSON dans
/// <c>%LOCALAPPDATA%\Renvino</c>. Rien ne quitte la machine.
/// </summary>
public sealed class FileAuditLog : IAuditLog, IHistoryReader
{
    private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = true };

    private readonly string _path;
    private readonly ILogger<FileAuditLog> _logger;
    /// <summary>
    /// Serialises the read-modify-write sequence within one instance only. Two instances on the
    /// same file do not coordinate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileAuditLog(ILogger<FileAuditLog> logger)
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Renvino"), logger)
    {
    }

    public FileAuditLog(string directory, ILogger<FileAuditLog> logger)
    {
        ArgumentNullException.ThrowIfNull(directory);
        _path = Path.Combine(directory, "history.json");
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    /// <remarks>A history that cannot be written is logged and never fails the operation it records.</remarks>
    public async Task WriteAsync(string operation, string details, CancellationToken cancellationToken = default)
    {
        // If cancellation hits while waiting, WaitAsync throws before the try, so Release is never
        // called for a gate that was not taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The whole file is reread and rewritten on every entry, and entries are never
            // trimmed, so each write costs more as the history grows.
            var entries = await LoadAsync(cancellationToken).ConfigureAwait(false);
            // Local time keeps its offset. DateTimeOffset ordering compares instants, so ReadAsync
            // still sorts correctly across offset changes.
            entries.Add(new HistoryEntry(DateTimeOffset.Now, operation, details));
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A file that no longer parses makes every later write stop at LoadAsync and leaves
            // the file untouched; ClearAsync removes it.
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(entries, SerializerOptions), cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(exception, "Historique non écrit pour « {Operation} ».", operation);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Result<IReadOnlyList<HistoryEntry>>> ReadAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var entries = await LoadAsync(cancellationToken).ConfigureAwait(false);
            return Result.Success<IReadOnlyList<HistoryEntry>>(entries.OrderByDescending(e => e.Timestamp).ToArray());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            _logger.LogWarning(exception, "Historique illisible.");
            return Result.Failure<IReadOnlyList<HistoryEntry>>("L'historique est illisible : " + exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<Result> ClearAsync(CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Deleting a file that does not exist does not throw, so clearing an empty history
            // succeeds.
            File.Delete(_path);
            return Result.Success();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Result.Failure("Impossible d'effacer l'historique : " + exception.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>No file yet means an empty history.</summary>
    private async Task<List<HistoryEntry>> LoadAsync(CancellationToken cancellationToken)
    {
        if (!File.Exists(_path))
        {
            return [];
        }

        var json = await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false);
        // A file that holds JSON null deserializes to null and becomes an empty list.
        return JsonSerializer.Deserialize<List<HistoryEntry>>(json, SerializerOptions) ?? [];
    }
}
