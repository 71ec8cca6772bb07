using NorleLin.Core.Enums;

namespace NorleLin.Core.Models;

/// <summary>A single planned move: where a file is now and where it should go.</summary>
public sealed record FileMove(
    string SourcePath,
    string DestinationPath,
    FileCategory Category,
    long SizeBytes);
