using System;
using NorleLin.Core.Enums;

namespace NorleLin.Core.Abstractions;

/// <param name="Name">File name including extension.</param>
/// <param name="Path">Absolute path to the file.</param>
/// <param name="SizeBytes">File size in bytes.</param>
/// <param name="ModifiedAt">Last-write timestamp.</param>
/// <param name="Category">Classification bucket.</param>
public sealed record FileEntry(
    string Name,
    string Path,
    long SizeBytes,
    DateTimeOffset ModifiedAt,
    FileCategory Category);
