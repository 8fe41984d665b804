/*
 * Checks that a chosen UI language survives a save and load through the settings store. It also
 * checks that every supported language has its own complete text bundle whose {n} placeholders
 * match the English ones, and that a corrupt settings file gives English.
 */
using System.Text.RegularExpressions;
using GalneTro.Application.Localization;
using GalneTro.Desktop.WinUI.Helpers;
using GalneTro.Domain.Localization;

namespace GalneTro.Tests;

public sealed class LanguageTests
{
    public LanguageTests() => TestAppState.Reset();

    [Fact]
    public void SavedLanguageIsLoadedAgainWithItsTexts()
    {
        CurrentUiSettingsStore.SaveLanguage(SupportedLanguage.German);

        var language = CurrentUiSettingsStore.LoadLanguage();

        Assert.Equal(SupportedLanguage.German, language);
        Assert.Equal("Archiv erstellen", ShellTextCatalog.For(language).CreateArchiveButton);
        Assert.Equal(("de", "Deutsch"), (StaticLanguageCatalog.GetByLanguage(language).Code, StaticLanguageCatalog.GetByLanguage(language).NativeName));
    }

    [Fact]
    public void EveryLanguageHasAFullBundleWithTheEnglishPlaceholders()
    {
        var options = new StaticLanguageCatalog().GetSupportedLanguages();
        // Assert.Equal compares the sequences in order, so the catalog must list its options in
        // the enum's value order.
        Assert.Equal(Enum.GetValues<SupportedLanguage>(), options.Select(option => option.Language));
        // Every string property of ShellTextBundle is read by reflection, so a new string property
        // must be filled in for every language.
        var fields = typeof(ShellTextBundle).GetProperties().Where(property => property.PropertyType == typeof(string)).ToArray();
        var english = ShellTextCatalog.For(SupportedLanguage.English);

        foreach (var option in options)
        {
            var bundle = ShellTextCatalog.For(option.Language);
            // A non-English language that returns the very English instance has fallen back, which
            // fails here.
            Assert.True(option.Language == SupportedLanguage.English || !ReferenceEquals(bundle, english), $"{option.Code} falls back to English");
            foreach (var field in fields)
            {
                var text = (string)field.GetValue(bundle)!;
                Assert.False(string.IsNullOrWhiteSpace(text), $"{option.Code}.{field.Name} is empty");
                // The placeholders are sorted, so their order may differ between languages: "{1}
                // of {0}" and "{0} / {1}" both give ["{0}", "{1}"]. Duplicates are kept, so "{0}
                // {0}" does not match "{0}".
                Assert.Equal(Placeholders((string)field.GetValue(english)!), Placeholders(text));
            }
        }
    }

    [Fact]
    public void UnreadableSettingsFallBackToEnglish()
    {
        CurrentUiSettingsStore.SaveLanguage(SupportedLanguage.French);
        // Single needs exactly one file in the folder. Reset emptied it, so the only file is the
        // one SaveLanguage just wrote.
        var settingsFile = Directory.GetFiles(GalneTro.Application.Licensing.CurrentLicenseConstants.AppStateDirectory).Single();
        File.WriteAllText(settingsFile, "{ not json");

        Assert.Equal(SupportedLanguage.English, CurrentUiSettingsStore.LoadLanguage());
    }

    /// <summary>
    /// Matches numbered placeholders such as {0} or {12}, but not named ones such as {name}.
    /// </summary>
    private static string[] Placeholders(string text) => Regex.Matches(text, @"\{\d+\}").Select(match => match.Value).Order().ToArray();
}
