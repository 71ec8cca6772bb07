using NorleLin.Core.Enums;
using NorleLin.Core.Models;

namespace NorleLin.UI.ViewModels;

/// <summary>
/// Représente un disque dans la liste d'accueil. Les propriétés sont
/// pré-formatées pour que le XAML reste déclaratif, sans convertisseur.
/// </summary>
public sealed class DiskViewModel
{
  public DiskViewModel(DiskInfo disk)
  {
    // A null disk throws here rather than at binding time.
    ArgumentNullException.ThrowIfNull(disk);

    Name = disk.Name;
    // Copied as given, without clamping.
    UsedPercent = disk.UsedPercent;
    Detail = ByteFormatter.Format(disk.FreeBytes) + " libres sur " + ByteFormatter.Format(disk.TotalBytes);
    // Unrecognised media types give an empty label, which the view can show as nothing.
    MediaLabel = disk.MediaType switch
    {
      StorageMediaType.SolidState => "SSD",
      StorageMediaType.HardDiskDrive => "HDD",
      StorageMediaType.Removable => "Amovible",
      _ => string.Empty
    };
  }

  public string Name { get; }

  /// <summary>Pourcentage d'espace occupé.</summary>
  public double UsedPercent { get; }

  /// <summary>Espace libre et capacité totale, pré-formatés pour l'affichage.</summary>
  public string Detail { get; }

  /// <summary>Étiquette du type de support, vide si elle n'est pas déterminée.</summary>
  public string MediaLabel { get; }
}
