/*
 * Maps a HealthStatus value to a theme brush from the application resources, for colouring
 * integrity probe cards. Conversion is one-way, since ConvertBack always throws.
 */
using NorleLin.Core.Enums;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;

namespace NorleLin.UI.Converters;

/// <summary>
/// Traduit un <see cref="HealthStatus"/> en pinceau thématique pour la
/// coloration des cartes de la sonde d'intégrité.
/// </summary>
public sealed class HealthStatusToBrushConverter : IValueConverter
{
    /// <inheritdoc />
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null, any non-HealthStatus input and any enum value not listed here all end on the
        // neutral brush key, so the view always gets some colour.
        var key = value is HealthStatus status
            ? status switch
            {
                HealthStatus.Healthy => "SystemFillColorSuccessBrush",
                HealthStatus.Warning => "SystemFillColorCautionBrush",
                HealthStatus.Critical => "SystemFillColorCriticalBrush",
                _ => "SystemFillColorNeutralBrush",
            }
            : "SystemFillColorNeutralBrush";

        // When the looked-up resource is not a Brush, the cast yields null and the primary text
        // fill resource is returned instead, without a cast.
        return Application.Current.Resources[key] as Brush
            ?? Application.Current.Resources["TextFillColorPrimaryBrush"];
    }

    /// <inheritdoc />
    public object ConvertBack(object value, Type targetType, object parameter, string language) =>
        throw new NotSupportedException("Un pinceau ne se retraduit pas en statut de santé.");
}
