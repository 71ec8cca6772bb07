namespace NorleLin.Core.Abstractions;

/// <summary>What a storage analysis or duplicate search covers.</summary>
public enum StorageScanScope
{
    /// <summary>The personal folders, under one aggregated node with no root path.</summary>
    Quick,

    /// <summary>One volume, system areas (Windows, Program Files) excluded.</summary>
    Volume,

    /// <summary>One volume, system areas included.</summary>
    VolumeIncludingSystem,

    /// <summary>A folder the user chose; nothing in it is excluded.</summary>
    Folder,
}
