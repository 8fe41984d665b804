using System.Text.Json;
using GalneTro.Application.Contracts;
using GalneTro.Application.Licensing;
using GalneTro.Application.Localization;
using GalneTro.Domain.Localization;

namespace GalneTro.Desktop.WinUI.Helpers;

/// <summary>
/// The interface language, saved as its code in ui-settings.json in the app-state folder. English
/// when there is no file or it cannot be read. Plain C#, so it also runs off Windows.
/// </summary>
internal static class CurrentUiSettingsStore
{
    private static readonly ILocalizationCatalog Catalog = new StaticLanguageCatalog();

    private static string SettingsFilePath => Path.Combine(CurrentLicenseConstants.AppStateDirectory, "ui-settings.json");

    private sealed record UiSettings(string? Language);

    public static SupportedLanguage LoadLanguage()
    {
        try
        {
            var code = JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(SettingsFilePath))?.Language;
            return Catalog.GetSupportedLanguages().FirstOrDefault(option => option.Code == code)?.Language ?? SupportedLanguage.English;
        }
        catch
        {
            return SupportedLanguage.English;
        }
    }

    public static void SaveLanguage(SupportedLanguage language)
    {
        Directory.CreateDirectory(CurrentLicenseConstants.AppStateDirectory);
        File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(new UiSettings(StaticLanguageCatalog.GetByLanguage(language).Code)));
    }
}
