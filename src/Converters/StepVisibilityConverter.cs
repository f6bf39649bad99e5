using System.Globalization;
using Avalonia.Data.Converters;

namespace WelsaRio.Installer.Converters;

/// <summary>True when the current step equals the step given as parameter.</summary>
public class StepVisibilityConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is int step && int.TryParse(parameter as string, out var wanted) && step == wanted;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
