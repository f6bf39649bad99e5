/*
 * Checks the brush converter's colour for each known release-note type, written in mixed case, and
 * the fallback colour for an unknown type by comparing parsed colours.
 */
using System.Globalization;
using Avalonia.Media;
using WelsaRio.Installer.Converters;

namespace WelsaRio.Installer.Tests;

public class ConverterTests
{
    [Theory]
    [InlineData("NEW", "#4CAF50")]
    [InlineData("fix", "#F44336")]
    [InlineData("Improvement", "#2196F3")]
    [InlineData("other", "#9E9E9E")]
    public void Release_note_type_gives_its_badge_colour(string type, string colour) =>
        Assert.Equal(Color.Parse(colour), ((ISolidColorBrush)new ChangelogTypeToBrushConverter()
            .Convert(type, typeof(IBrush), null, CultureInfo.InvariantCulture)!).Color);
}
