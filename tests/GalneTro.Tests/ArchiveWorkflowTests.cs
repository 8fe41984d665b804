/*
 * Checks the archive workflow service with an empty app-state folder: the licence gate on create,
 * open and extract, the 15-character password floor and TOTP verification. Each test starts with
 * no cached licence file left over from another test.
 */
using GalneTro.Application.Archives;

namespace GalneTro.Tests;

/// <summary>
/// Create, open and extract through CurrentArchiveWorkflowService: without an active licence each stops at the
/// licence check, whatever its inputs.
/// </summary>
public sealed class ArchiveWorkflowTests
{
    private readonly CurrentArchiveWorkflowService _workflow = new();

    /// <summary>
    /// xUnit builds a new instance for every test, so this Reset clears the app-state directory
    /// before each one.
    /// </summary>
    public ArchiveWorkflowTests() => TestAppState.Reset();

    [Fact]
    public async Task CreateInspectAndUnlockRequireAnActiveLicense()
    {
        var folder = TestAppState.NewFolder();
        var source = Path.Combine(folder, "a.txt");
        File.WriteAllText(source, "a");
        var archive = Path.Combine(folder, "a.a2f");

        // Create fails at the licence check, so the archive file is never written. Inspect and
        // unlock then get a path that does not exist, yet each still fails with the licence
        // message.
        var create = await Assert.ThrowsAsync<InvalidOperationException>(() => _workflow.CreateAsync(
            new CreateArchiveRequest([source], archive, "a long enough password", false, null, null, null, false)));
        var inspect = await Assert.ThrowsAsync<InvalidOperationException>(() => _workflow.InspectAsync(new InspectArchiveRequest(archive)));
        var unlock = await Assert.ThrowsAsync<InvalidOperationException>(() => _workflow.UnlockAsync(
            new UnlockArchiveRequest(archive, Path.Combine(folder, "out"), "a long enough password", null, null, null)));

        Assert.Equal("An active license is required to create an archive.", create.Message);
        Assert.Equal("An active license is required to open an archive.", inspect.Message);
        Assert.Equal("An active license is required to extract an archive.", unlock.Message);
        // A refused create leaves no partial archive behind.
        Assert.False(File.Exists(archive));
    }

    [Fact]
    public void PasswordPolicyStartsAtFifteenCharacters()
    {
        // Fourteen characters fail with this message. Fifteen pass, and the call on the next line
        // passes the test just by not throwing.
        Assert.Equal("The archive password must be at least 15 characters long.",
            Assert.Throws<InvalidOperationException>(() => CurrentPasswordPolicy.Validate(new string('x', 14))).Message);
        CurrentPasswordPolicy.Validate(new string('x', 15));
    }

    [Fact]
    public void GeneratedTotpSecretVerifiesTheCodeOfNowOnly()
    {
        var secret = CurrentTotpService.GenerateSecret();
        // The expected code comes from TestTotp, not from the service, so this checks the service
        // against a separate RFC 6238 computation.
        var code = TestTotp.CodeNow(secret);

        // 32 Base32 characters carry 32 × 5 = 160 bits.
        Assert.Matches("^[A-Z2-7]{32}$", secret);
        Assert.True(CurrentTotpService.Verify(secret, code));
        // Adding one modulo 1,000,000 gives a different six-digit code for the same secret, e.g.
        // "999999" becomes "000000".
        Assert.False(CurrentTotpService.Verify(secret, ((int.Parse(code) + 1) % 1_000_000).ToString("D6")));
        // A second generated secret is all but sure to differ, so the first secret's code must
        // fail against it.
        Assert.False(CurrentTotpService.Verify(CurrentTotpService.GenerateSecret(), code));
    }
}
