/*
 * Upper-cases a release-note type with the invariant culture to make its badge text, e.g. "fix"
 * becomes "FIX". Any null or non-string value gives null, and converting back throws.
 */
using System.Globalization;
using Avalonia.Data.Converters;

namespace WelsaRio.Installer.Converters;

/// <summary>Badge label of a release-note type.</summary>
public class ChangelogTypeToLabelConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value as string)?.ToUpperInvariant();

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
