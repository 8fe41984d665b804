/*
 * Tests the on-disk licence cache: a save and load round trip through its protected payload,
 * migration of a plain version-2 file, and refusal of damaged or unknown files. It also tests the
 * rollback guard, which compares a payload with the newest one observed, and the default shell
 * state.
 */
using System.Text.Json;
using GalneTro.Application.Licensing;
using GalneTro.Application.Shell;
using GalneTro.Domain.Licensing;
using GalneTro.Domain.Localization;

namespace GalneTro.Tests;

public sealed class LicenseCacheTests
{
    /// <summary>
    /// The payload is issued one minute in the past, so a test can move IssuedAtUtc earlier. The 3
    /// and the 2 are the baselines that RefreshCounter values of 4 or 2 and an
    /// AttestationGeneration of 1 are compared against.
    /// </summary>
    private static readonly LicensePayload Payload = new(
        LicensePlan.Pro, "HW", DateTimeOffset.UtcNow.AddMinutes(-1), null, "nonce", 3, null, null, 2, "token");

    public LicenseCacheTests() => TestAppState.Reset();

    [Fact]
    public void SavedCacheLoadsBackOnlyWhileItsProtectedPayloadIsIntact()
    {
        CurrentLicenseCacheStore.Save("token", Payload, "CODE-1", "http://127.0.0.1:1", "session", 3, "secret");

        var document = CurrentLicenseCacheStore.LoadDocument();
        // The plan goes in as the enum value Pro and comes back as the string "pro".
        Assert.Equal(("token", "CODE-1", 3, "pro"), (document!.Token, document.AccessCode, document.RefreshCounter, document.Payload!.Plan));
        // The last Save argument is kept in the attestation store, not in the cache document.
        Assert.Equal("secret", CurrentLicenseAttestationStore.Load());
        var onDisk = File.ReadAllText(CurrentLicenseConstants.LicenseFilePath);
        // The access code is not written to the file as plain text.
        Assert.DoesNotContain("CODE-1", onDisk);

        var tampered = JsonSerializer.Deserialize<CurrentLicenseCacheDocument>(onDisk, new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        var bytes = Convert.FromBase64String(tampered.ProtectedPayload!);
        // Flipping the lowest bit of the last byte of the protected payload is enough to make the
        // whole load return null, rather than a partly read cache.
        bytes[^1] ^= 1;
        tampered.ProtectedPayload = Convert.ToBase64String(bytes);
        File.WriteAllText(CurrentLicenseConstants.LicenseFilePath, JsonSerializer.Serialize(tampered));
        Assert.Null(CurrentLicenseCacheStore.LoadDocument());
    }

    [Fact]
    public void LegacyCacheIsMigratedToTheProtectedFormAndUnknownVersionsAreIgnored()
    {
        Directory.CreateDirectory(CurrentLicenseConstants.AppStateDirectory);
        // A version-2 cache is plain JSON with its token and access code visible and a loopback
        // server URL.
        File.WriteAllText(CurrentLicenseConstants.LicenseFilePath, """{"cacheVersion":2,"token":"legacy","accessCode":"OLD","serverUrl":"http://127.0.0.1:8787"}""");

        var migrated = CurrentLicenseCacheStore.LoadDocument();

        // Loading upgrades the file to version 3 and replaces the stored loopback URL with the
        // vendor's HTTPS URL.
        Assert.Equal((3, "legacy", "https://license.vendor.example"), (migrated!.CacheVersion, migrated.Token, migrated.ServerUrl));
        // The migrated file is written back in protected form, so the token no longer appears as
        // plain text.
        Assert.DoesNotContain("legacy", File.ReadAllText(CurrentLicenseConstants.LicenseFilePath));
        // A second load reads the already migrated form and gives the same token.
        Assert.Equal("legacy", CurrentLicenseCacheStore.LoadDocument()!.Token);

        // A version-2 file without a token cannot be migrated and loads as null. An unknown
        // version such as 7 also gives null.
        File.WriteAllText(CurrentLicenseConstants.LicenseFilePath, """{"cacheVersion":2,"accessCode":"OLD"}""");
        Assert.Null(CurrentLicenseCacheStore.LoadDocument());
        File.WriteAllText(CurrentLicenseConstants.LicenseFilePath, """{"cacheVersion":7,"token":"x"}""");
        Assert.Null(CurrentLicenseCacheStore.LoadDocument());
    }

    [Fact]
    public void RollbackGuardRejectsAPayloadOlderThanTheNewestSeen()
    {
        // Observe records this payload as the newest one seen, and the next checks are measured
        // against it.
        CurrentLicenseCacheRollbackGuard.Observe(Payload);

        Assert.False(CurrentLicenseCacheRollbackGuard.IsRollbackDetected(Payload));
        // A higher refresh counter is not a rollback, even with no issue time to compare.
        Assert.False(CurrentLicenseCacheRollbackGuard.IsRollbackDetected(Payload with { RefreshCounter = 4, IssuedAtUtc = null }));
        // A lower counter, an earlier issue time or a lower attestation generation each count as a
        // rollback on their own.
        Assert.True(CurrentLicenseCacheRollbackGuard.IsRollbackDetected(Payload with { RefreshCounter = 2 }));
        Assert.True(CurrentLicenseCacheRollbackGuard.IsRollbackDetected(Payload with { IssuedAtUtc = Payload.IssuedAtUtc!.Value.AddHours(-1) }));
        Assert.True(CurrentLicenseCacheRollbackGuard.IsRollbackDetected(Payload with { AttestationGeneration = 1 }));
    }

    [Fact]
    public void DefaultShellStateIsEnglishCreateModeAndUnlicensed()
    {
        var state = ShellBootstrapFactory.CreateDefault();

        Assert.Equal(SupportedLanguage.English, state.CurrentLanguage);
        Assert.True(state.IsCreateModeSelected);
        Assert.Equal((LicenseStatus.Unlicensed, "Activation required", "No active license"),
            (state.LicenseSnapshot.Status, state.LicenseSnapshot.StatusText, state.LicenseSnapshot.ValidityText));
    }
}
