/*
 * Immutable record pairing a supported language value with its code, native name and flag glyph
 * strings.
 */
using GalneTro.Domain.Localization;

namespace GalneTro.Application.Localization;

public sealed record LanguageOption(SupportedLanguage Language, string Code, string NativeName, string FlagGlyph);
