using GalneTro.Application.Contracts;
using GalneTro.Domain.Localization;

namespace GalneTro.Application.Localization;

/// <summary>
/// The shipped interface languages, in the order the language menu lists them.
/// </summary>
public sealed class StaticLanguageCatalog : ILocalizationCatalog
{
    private static readonly LanguageOption[] Languages =
    [
        new(SupportedLanguage.English, "en", "English", "🇬🇧"),
        new(SupportedLanguage.Russian, "ru", "Русский", "🇷🇺"),
        new(SupportedLanguage.Spanish, "es", "Español", "🇪🇸"),
        new(SupportedLanguage.German, "de", "Deutsch", "🇩🇪"),
        new(SupportedLanguage.French, "fr", "Français", "🇫🇷"),
    ];

    public IReadOnlyList<LanguageOption> GetSupportedLanguages() => Languages;

    /// <summary>
    /// A value outside the enum gives the English option.
    /// </summary>
    public static LanguageOption GetByLanguage(SupportedLanguage language) =>
        Languages.FirstOrDefault(option => option.Language == language) ?? Languages[0];
}
