using GalneTro.Domain.Licensing;
using GalneTro.Domain.Localization;
using GalneTro.Domain.Runtime;

namespace GalneTro.Application.Shell;

public static class ShellBootstrapFactory
{
    /// <summary>
    /// Each call builds a new state: English interface, create mode selected, and an unlicensed
    /// snapshot with no payload that asks for activation.
    /// </summary>
    public static ShellBootstrapState CreateDefault() => new(
        BuildInfo: AppBuildInfo.Current,
        CurrentLanguage: SupportedLanguage.English,
        LicenseSnapshot: new LicenseSnapshot(
            Status: LicenseStatus.Unlicensed,
            Payload: null,
            StatusText: "Activation required",
            ValidityText: "No active license",
            null),
        IsCreateModeSelected: true);
}

/// <summary>
/// Starting state of the main window before any user choice or license check.
/// </summary>
public sealed record ShellBootstrapState(
    AppBuildInfo BuildInfo,
    SupportedLanguage CurrentLanguage,
    LicenseSnapshot LicenseSnapshot,
    bool IsCreateModeSelected);
