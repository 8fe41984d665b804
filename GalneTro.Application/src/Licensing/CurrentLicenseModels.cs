/*
 * Request and result records passed through license activation.
 */
using GalneTro.Domain.Licensing;

namespace GalneTro.Application.Licensing;

public sealed record ActivateLicenseRequest(string AccessCode);

public sealed record LicenseActivationResult(LicenseSnapshot Snapshot, bool RequiresUiRefresh);
