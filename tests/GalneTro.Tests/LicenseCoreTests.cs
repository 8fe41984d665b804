/*
 * Checks that the licence core accepts only a token signed by the vendor key. A token signed with
 * a freshly made RSA key and stored in the cache still reads as activation required. Without a
 * verified token, no operation grant and no workflow session is given. The last test runs the
 * policy methods of CurrentLicenseWorkflowService over snapshots built in memory and pins the
 * action each licence state leads to.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using GalneTro.Application.Licensing;
using GalneTro.Domain.Licensing;
using GalneTro.Interop.Licensing;

namespace GalneTro.Tests;

/// <summary>
/// The licence check through the first commit's own code: only the vendor's key signs a token
/// that verifies, and without one nothing issues a grant or opens a workflow session.
/// </summary>
public sealed class LicenseCoreTests
{
    public LicenseCoreTests() => TestAppState.Reset();

    /// <summary>
    /// A token in the stand-in's form, signed by a key made here, which is not the vendor's.
    /// </summary>
    private static string ForgeToken(DateTimeOffset issuedAt)
    {
        // The payload uses this machine's hardware ID and a fresh issue time, so the signature is
        // the only thing wrong with the token.
        var payloadJson = $$"""{"plan":"pro","hardwareId":"{{CurrentLicenseHardwareIdProvider.GetHardwareId()}}","issuedAt":"{{issuedAt:O}}","requestNonce":"n"}""";
        // The token is "payload.signature" in unpadded Base64Url. The signature covers the UTF-8
        // bytes of the encoded payload string, not the raw JSON.
        var encodedPayload = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payloadJson));
        // A new key is made on each call, so it never matches the vendor's.
        using var otherKey = RSA.Create(2048);
        var signature = otherKey.SignData(Encoding.UTF8.GetBytes(encodedPayload), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return encodedPayload + "." + Base64Url.EncodeToString(signature);
    }

    /// <summary>
    /// The payload is a Pro payload issued at the given time, or absent when issuedAt is null.
    /// </summary>
    private static LicenseSnapshot Snapshot(LicenseStatus status, DateTimeOffset? issuedAt, string? accessCode) =>
        new(status, issuedAt is null ? null : new LicensePayload(LicensePlan.Pro, "HW", issuedAt, null, null, null, null, null, null, "t"), "s", "v", accessCode);

    [Fact]
    public void CacheHoldingATokenSignedByAnotherKeyReadsAsActivationRequired()
    {
        var token = ForgeToken(DateTimeOffset.UtcNow);
        var payload = new LicensePayload(LicensePlan.Pro, CurrentLicenseHardwareIdProvider.GetHardwareId(), DateTimeOffset.UtcNow, null, "n", null, null, null, null, token);
        // The forged token sits in an otherwise complete cache entry.
        CurrentLicenseCacheStore.Save(token, payload, "CODE", "http://127.0.0.1:1", null, null, "secret");

        var snapshot = CurrentLicenseCacheReader.Load();

        // The cache reader does not throw for a bad signature. It drops the payload and reports
        // Unlicensed.
        Assert.Equal((LicenseStatus.Unlicensed, "Activation required", null), (snapshot.Status, snapshot.StatusText, snapshot.Payload));
        // The native reader, by contrast, throws with the signature message.
        Assert.Equal("The license token signature is not valid.",
            Assert.Throws<InvalidOperationException>(() => NativeLicenseTokenReader.TryReadVerifiedPayload(token)).Message);
    }

    [Fact]
    public void GrantsAndWorkflowSessionsAreRefusedWithoutAVerifiedToken()
    {
        // Nothing is cached at this point. The expected message ends with the action text passed
        // as the first argument.
        Assert.Equal("An active license is required to create an archive.",
            Assert.Throws<InvalidOperationException>(() => CurrentLicenseArchiveAuthorization.IssueOperationGrant(
                "create an archive", CurrentLicenseOperationGrantKinds.ArchivePackagePaths, "B")).Message);

        var token = ForgeToken(DateTimeOffset.UtcNow);
        var payload = new LicensePayload(LicensePlan.Pro, "HW", DateTimeOffset.UtcNow, null, null, null, null, null, null, token);
        // Even with the forged token cached, the workflow scope and the extract grant are both
        // refused.
        CurrentLicenseCacheStore.Save(token, payload, "CODE", "http://127.0.0.1:1", null, null, "secret");
        Assert.Equal("An active license is required to open an archive.",
            Assert.Throws<InvalidOperationException>(() => CurrentLicenseArchiveAuthorization.OpenWorkflowScope(
                "open an archive", CurrentLicenseWorkflowKinds.ArchiveInspect, "B")).Message);
        Assert.Equal("An active license is required to extract an archive.",
            Assert.Throws<InvalidOperationException>(() => CurrentLicenseArchiveAuthorization.IssueOperationGrant(
                "extract an archive", CurrentLicenseOperationGrantKinds.ArchiveExtractZip, "B")).Message);
        // A session ID that was never opened is refused, both for a grant and for closing.
        Assert.Throws<InvalidOperationException>(() => NativeLicenseTokenReader.TryIssueWorkflowOperationGrant("not-a-session", "archive.extract.zip", "B"));
        Assert.Throws<InvalidOperationException>(() => NativeLicenseTokenReader.CloseWorkflowSession("not-a-session"));
    }

    [Fact]
    public void PoliciesFollowTheLicenceState()
    {
        var workflow = new CurrentLicenseWorkflowService();
        var now = DateTimeOffset.UtcNow;
        var unlicensed = Snapshot(LicenseStatus.Unlicensed, null, null);
        var expired = Snapshot(LicenseStatus.Expired, now.AddHours(-1), "CODE");
        // An Invalid status issued seven hours ago is the case that RequiresRefresh reports as
        // true.
        var refreshRequired = Snapshot(LicenseStatus.Invalid, now.AddHours(-7), "CODE");
        var active = Snapshot(LicenseStatus.Active, now.AddMinutes(-5), "CODE");

        var archiveUnlicensed = workflow.ClassifyArchiveActionPolicy(unlicensed, false);
        Assert.True(archiveUnlicensed is { ShouldShowActivation: true, ShouldAllow: false, ShouldForceRefresh: false });
        Assert.True(workflow.ClassifyArchiveActionPolicy(active, false) is { ShouldAllow: true, ShouldShowActivation: false });
        // With the second argument true, the policy ignores the action even though the licence is
        // active.
        Assert.True(workflow.ClassifyArchiveActionPolicy(active, true) is { ShouldIgnore: true, ShouldAllow: false });
        Assert.True(workflow.ClassifyArchiveActionPolicy(refreshRequired, false) is { ShouldForceRefresh: true, ShouldAllow: false });
        // For an expired licence, clicking the licence action forces a refresh instead of showing
        // activation.
        Assert.True(workflow.ClassifyLicenseActionClickPolicy(expired, false) is { ShouldForceRefresh: true, ShouldShowActivation: false });
        Assert.True(workflow.ClassifyLicenseActionClickPolicy(unlicensed, false) is { ShouldShowActivation: true });
        // An active licence forces a refresh at startup and uses the startup sync snapshot.
        // Unlicensed does not force a refresh.
        Assert.True(workflow.ClassifyStartupPolicy(active) is { ShouldForceStartupRefresh: true, ShouldUseStartupSyncSnapshot: true });
        Assert.False(workflow.ClassifyStartupPolicy(unlicensed).ShouldForceStartupRefresh);

        Assert.True(workflow.RequiresRefresh(refreshRequired));
        Assert.False(workflow.RequiresRefresh(active));
        // A forced foreground refresh is skipped when the last refresh was one minute ago, but not
        // when the time is MinValue.
        Assert.True(workflow.ShouldSkipForcedForegroundRefresh(active, now.AddMinutes(-1)));
        Assert.False(workflow.ShouldSkipForcedForegroundRefresh(active, DateTimeOffset.MinValue));
        Assert.Equal(CurrentLicenseConstants.RefreshIntervalSeconds, workflow.GetBackgroundRefreshIntervalSeconds(active));
        // A background refresh runs now only for an active licence with both flags false. Setting
        // the first flag stops it, and an unlicensed snapshot never runs it.
        Assert.True(workflow.ShouldRunBackgroundRefreshNow(active, false, false));
        Assert.False(workflow.ShouldRunBackgroundRefreshNow(active, true, false));
        Assert.False(workflow.ShouldRunBackgroundRefreshNow(unlicensed, false, false));
    }
}
