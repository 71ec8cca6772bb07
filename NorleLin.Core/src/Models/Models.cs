namespace NorleLin.Core.Models;

/// <summary>
/// Узел дерева файловой системы, представляющий файл или директорию.
/// </summary>
public sealed record StorageNode
{
    /// <summary>
    /// Абсолютный путь к файлу или директории.
    /// </summary>
    public required string Path { get; init; }

    /// <summary>
    /// Имя файла или директории (последний сегмент пути).
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Размер занимаемого пространства в байтах.
    /// </summary>
    public long SizeBytes { get; init; }

    /// <summary>
    /// true, если узел является директорией.
    /// </summary>
    public bool IsDirectory { get; init; }

    /// <summary>
    /// Дочерние узлы (для директорий).
    /// </summary>
    public IReadOnlyList<StorageNode> Children { get; init; } = Array.Empty<StorageNode>();

    /// <summary>
    /// Время последнего доступа к объекту.
    /// </summary>
    public DateTimeOffset? LastAccessed { get; init; }
}

/// <summary>
/// Группа файлов, содержащих одинаковое содержимое.
/// </summary>
public sealed record DuplicateGroup(
    string ContentHash,
    long SizeBytes,
    IReadOnlyList<string> Paths)
{
    /// <summary>
    /// Суммарный объём памяти, который можно освободить,
    /// если оставить только одну копию файла и удалить остальные.
    /// </summary>
    public long ReclaimableBytes =>
        SizeBytes * Math.Max(0, Paths.Count - 1);
}

/// <summary>
/// Результат анализа файловой структуры.
/// </summary>
public sealed record StorageAnalysisResult
{
    /// <summary>
    /// Корневой путь, с которого начался анализ.
    /// </summary>
    public required string RootPath { get; init; }

    /// <summary>
    /// Корневой узел дерева файловой структуры.
    /// </summary>
    public StorageNode? Tree { get; init; }

    /// <summary>
    /// Найденные крупнейшие файлы.
    /// </summary>
    public IReadOnlyList<StorageNode> LargestFiles { get; init; } =
        Array.Empty<StorageNode>();

    /// <summary>
    /// Найденные группы дубликатов.
    /// </summary>
    public IReadOnlyList<DuplicateGroup> Duplicates { get; init; } =
        Array.Empty<DuplicateGroup>();

    /// <summary>
    /// Длительность выполнения анализа.
    /// </summary>
    public TimeSpan Duration { get; init; }
}

/// <summary>
/// Информация о логическом диске.
/// </summary>
public sealed record DiskInfo
{
    /// <summary>
    /// Корневой путь диска, например <c>C:\</c>.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Модель диска.
    /// </summary>
    public string Model { get; init; } = string.Empty;

    /// <summary>
    /// Тип носителя информации.
    /// </summary>
    public Enums.StorageMediaType MediaType { get; init; }

    /// <summary>
    /// Объём диска в байтах.
    /// </summary>
    public long TotalBytes { get; init; }

    /// <summary>
    /// Объём свободного пространства в байтах.
    /// </summary>
    public long FreeBytes { get; init; }

    /// <summary>
    /// Используемый объём в байтах.
    /// </summary>
    public long UsedBytes =>
        TotalBytes - FreeBytes;

    /// <summary>
    /// Процент занятого места на диске.
    /// </summary>
    public double UsedPercent =>
        TotalBytes > 0
            ? (double)UsedBytes / TotalBytes * 100
            : 0;
}
