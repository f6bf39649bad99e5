/*
 * Maps a release-note type to its badge brush, ignoring case. Each of the three known types gets
 * its own fixed colour. Any other string, null or non-string value gets the fallback colour, since
 * a null from the cast matches the discard arm. Conversion is one-way.
 */
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace WelsaRio.Installer.Converters;

/// <summary>Badge colour of a release-note type.</summary>
public class ChangelogTypeToBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        new SolidColorBrush(Color.Parse((value as string)?.ToLowerInvariant() switch
        {
            "new" => "#4CAF50",
            "fix" => "#F44336",
            "improvement" => "#2196F3",
            _ => "#9E9E9E"
        }));

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
