/*
 * Pairs a culture name used for lookups with its display name.
 */
namespace WelsaRio.Installer.ViewModels;

public record LanguageOption(string CultureName, string DisplayName);
