namespace GalneTro.Domain.Localization;

/// <summary>
/// Languages supported by the shipped UI.
/// </summary>
public enum SupportedLanguage
{
    /// <summary>
    /// English is zero, so an unset language falls back to English.
    /// </summary>
    English = 0,
    Russian = 1,
    Spanish = 2,
    German = 3,
    French = 4,
}
