/*
 * Runs activation and refresh against a LicenseServerStandIn on a free loopback port.
 * GALNETRO_LICENSE_API_URL is set for each test and cleared in Dispose. Each test resets app
 * state, starts its own server and reads its RequestCount to see whether the workflow called it.
 * The server answers 403 with a JSON error, so the tests pin how that refusal, an unreachable port
 * and a plain-HTTP remote URL are reported.
 */
using System.Net;
using System.Net.Sockets;
using GalneTro.Application.Licensing;
using GalneTro.Domain.Licensing;
using GalneTro.Interop.Licensing;
using GalneTro.LicenseServer;

namespace GalneTro.Tests;

/// <summary>
/// Activation, refresh and the cached state through CurrentLicenseWorkflowService against the licence-server stand-in, which
/// refuses every request; the app is pointed at it through GALNETRO_LICENSE_API_URL.
/// </summary>
public sealed class LicenseWorkflowTests : IDisposable
{
    private const string ServerUrlVariable = "GALNETRO_LICENSE_API_URL";
    private readonly CurrentLicenseWorkflowService _workflow = new();

    public LicenseWorkflowTests() => TestAppState.Reset();

    /// <summary>
    /// xUnit calls Dispose after each test. Clearing the variable keeps the next test from
    /// inheriting a URL for a server that has been disposed.
    /// </summary>
    public void Dispose() => Environment.SetEnvironmentVariable(ServerUrlVariable, null);

    private static int FreeLoopbackPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static LicenseServerStandIn StartServer()
    {
        var port = FreeLoopbackPort();
        Environment.SetEnvironmentVariable(ServerUrlVariable, $"http://127.0.0.1:{port}");
        return new LicenseServerStandIn(port);
    }

    [Fact]
    public async Task ActivationIsRefusedAndTheRefusalIsShownAsTheServerWordsIt()
    {
        using var server = StartServer();

        // The 403 reaches the caller as an HttpRequestException that carries its status code.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _workflow.ActivateAsync(new ActivateLicenseRequest("ACCESS-CODE")));

        Assert.Equal(HttpStatusCode.Forbidden, error.StatusCode);
        // NormalizeServerError gives the text from the JSON body's message field, not a generic
        // message.
        Assert.Equal(LicenseServerStandIn.RefusalMessage, _workflow.NormalizeServerError(error));
        // A refused activation leaves nothing cached.
        Assert.Equal(LicenseStatus.Unlicensed, _workflow.Load().Status);
    }

    [Fact]
    public async Task RefreshWithNothingCachedReturnsTheUnlicensedSnapshotWithoutARequest()
    {
        using var server = StartServer();

        var snapshot = await _workflow.RefreshAsync(force: true);

        Assert.Equal((LicenseStatus.Unlicensed, "Activation required"), (snapshot.Status, snapshot.StatusText));
        // With no cached access code, the refresh returns at once and sends no request.
        Assert.Equal(0, server.RequestCount);
    }

    [Fact]
    public async Task RefreshWithACachedAccessCodeIsRefusedAndHandledAsTheCoreClassifiesIt()
    {
        using var server = StartServer();
        var payload = new LicensePayload(LicensePlan.Pro, "HW", DateTimeOffset.UtcNow, null, null, 1, null, null, null, "cached-token");
        CurrentLicenseCacheStore.Save("cached-token", payload, "ACCESS-CODE", $"http://127.0.0.1:1", "session", 1, "secret");

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => _workflow.RefreshAsync(force: true));

        Assert.Equal(1, server.RequestCount);
        // The error text is classified first, and those two flags then go into the refresh-failure
        // handling.
        var classification = NativeLicenseTokenReader.TryClassifyServerError(error.Message)!;
        var handling = NativeLicenseTokenReader.TryClassifyRefreshFailureHandling(
            "challenge", true, classification.IsRecoverableRefreshFailure, classification.IsTerminalLicenseFailure)!;
        // The handling asks for the cache to be cleared, and RefreshAsync has already removed it.
        Assert.True(handling.ShouldClearCache);
        Assert.Null(CurrentLicenseCacheStore.LoadDocument());
    }

    [Fact]
    public async Task UnreachableServerGivesTheNetworkMessageAndAnUntrustedUrlIsRefused()
    {
        // Nothing listens on this port, so the connection fails. The error is normalized to the
        // network message.
        Environment.SetEnvironmentVariable(ServerUrlVariable, $"http://127.0.0.1:{FreeLoopbackPort()}");
        var unreachable = await Assert.ThrowsAnyAsync<Exception>(() => _workflow.ActivateAsync(new ActivateLicenseRequest("ACCESS-CODE")));
        Assert.Equal("The license server could not be reached. Check the connection and try again.", _workflow.NormalizeServerError(unreachable));

        // A plain-HTTP URL for a host that is not loopback is refused with
        // InvalidOperationException.
        Environment.SetEnvironmentVariable(ServerUrlVariable, "http://license.vendor.example");
        var untrusted = await Assert.ThrowsAsync<InvalidOperationException>(() => _workflow.ActivateAsync(new ActivateLicenseRequest("ACCESS-CODE")));
        Assert.Equal("License server must use HTTPS outside local development.", untrusted.Message);
    }
}
