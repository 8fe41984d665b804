/*
 * Sends licence requests prepared by the native core as JSON POSTs through one shared client and
 * hands the response text back to the core for parsing. The certificate callback applies the
 * platform checks to every host, then the loopback exemption or the pin check.
 */
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GalneTro.Interop.Licensing;

namespace GalneTro.Application.Licensing;

/// <summary>
/// Posts the request bodies the core prepares to the licence server. A production host must
/// present a certificate whose public key matches a pinned SHA-256; a loopback host needs no pin. A
/// non-success answer throws HttpRequestException carrying the server's parsed message and status.
/// </summary>
internal static class CurrentLicenseApiClient
{
    public const string ActivatePath = "/api/license/activate";
    public const string RefreshChallengePath = "/api/license/refresh/challenge";
    public const string RefreshPath = "/api/license/refresh";

    /// <summary>
    /// Created once per process, with a 30-second timeout and the pinning callback applied to every
    /// request.
    /// </summary>
    private static readonly HttpClient Http = CreateHttpClient();

    public static async Task<NativeLicenseTokenReader.TokenResponse> RequestTokenAsync(
        string serverUrl,
        string path,
        NativeLicenseTokenReader.PreparedRequest request,
        CancellationToken cancellationToken)
    {
        var content = await PostJsonAsync(BuildRequestUrl(serverUrl, path), request, cancellationToken).ConfigureAwait(false);
        return NativeLicenseTokenReader.TryParseTokenResponse(content) ?? throw CoreUnavailable();
    }

    public static async Task<NativeLicenseTokenReader.RefreshChallenge> RequestRefreshChallengeAsync(
        string serverUrl,
        NativeLicenseTokenReader.PreparedRequest request,
        CancellationToken cancellationToken)
    {
        var content = await PostJsonAsync(BuildRequestUrl(serverUrl, RefreshChallengePath), request, cancellationToken).ConfigureAwait(false);
        return NativeLicenseTokenReader.TryParseRefreshChallengeResponse(content) ?? throw CoreUnavailable();
    }

    /// <summary>
    /// Each path starts with a slash, so it replaces any path already on the base URL. The base URL
    /// must pass the trust check before the Uri is built.
    /// </summary>
    private static Uri BuildRequestUrl(string serverUrl, string path) =>
        new(new Uri(CurrentLicenseConstants.EnsureTrustedServerUrl(serverUrl)), path);

    private static async Task<string> PostJsonAsync(Uri url, NativeLicenseTokenReader.PreparedRequest request, CancellationToken cancellationToken)
    {
        using var body = new StringContent(request.Body.GetRawText(), Encoding.UTF8, "application/json");
        using var response = await Http.PostAsync(url, body, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check so that an error response can be parsed as
        // well.
        var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            return content;
        }

        // An error body the core cannot parse throws CoreUnavailable instead of
        // HttpRequestException.
        var error = NativeLicenseTokenReader.TryParseServerError(content) ?? throw CoreUnavailable();
        throw new HttpRequestException(error.Message, null, response.StatusCode);
    }

    private static HttpClient CreateHttpClient() =>
        new(new HttpClientHandler { ServerCertificateCustomValidationCallback = ValidateServerCertificate })
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

    private static bool ValidateServerCertificate(
        HttpRequestMessage request,
        X509Certificate2? certificate,
        X509Chain? chain,
        SslPolicyErrors errors)
    {
        // Any platform TLS error, including a chain or name mismatch, rejects the connection, even
        // for loopback.
        if (errors != SslPolicyErrors.None || certificate is null || request.RequestUri is null)
        {
            return false;
        }

        if (CurrentLicenseConstants.IsTrustedLoopbackHost(request.RequestUri))
        {
            return true;
        }

        // The pin is uppercase hex of SHA-256 over the certificate's DER SubjectPublicKeyInfo. It
        // is compared case-insensitively, and only for a host that also counts as the trusted
        // licence server.
        var pin = Convert.ToHexString(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));
        return CurrentLicenseConstants.IsTrustedLicenseServer(request.RequestUri) &&
               CurrentLicenseConstants.GetTrustedLicenseServerCertificatePins().Contains(pin, StringComparer.OrdinalIgnoreCase);
    }

    private static InvalidOperationException CoreUnavailable() => new("Rust license core is required in GalneTro.");
}
