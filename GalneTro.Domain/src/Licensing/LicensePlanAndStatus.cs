namespace GalneTro.Domain.Licensing;

/// <summary>
/// Commercial plans known by the application domain.
/// </summary>
public enum LicensePlan
{
    /// <summary>
    /// Zero makes an unset plan read as Unknown.
    /// </summary>
    Unknown = 0,
    Pro = 1,
}

/// <summary>
/// High-level result of local license validation.
/// </summary>
public enum LicenseStatus
{
    /// <summary>
    /// Zero makes an unset status read as Unlicensed.
    /// </summary>
    Unlicensed = 0,
    Active = 1,
    Expired = 2,
    Invalid = 3,
    DeviceMismatch = 4,
}
