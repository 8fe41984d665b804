/*
 * Central licensing settings and server-address rules. Fixed values cover the verification key,
 * the cache format, token age limits and the per-user state files. ResolveServerUrl picks a
 * license server from an environment override, then a cached address, then the build default, and
 * passes each through EnsureTrustedServerUrl. That check admits loopback addresses freely. Any
 * other address needs HTTPS, a host from the build's trusted list and at least one configured
 * certificate pin, and only its scheme and authority are returned.
 */
using System.Linq;
using GalneTro.Domain.Runtime;

namespace GalneTro.Application.Licensing;

internal static class CurrentLicenseConstants
{
    private const string PublicKeyModulusHex = "cf3048c1e881059d90fec4be8c4e67cb613a6cbf61080169cdb415a728f5b5e6fbfe5ee1300d27d5d6b4c5a4bcaa219e5a939dd70f444e4ce415cd406d83f8858f93af50015bf2279cd41ee161ba3303966294f3652b0d5f960de684f5b8278930d41655153d5df64f96e3e431592cb029a79a66e595ee348a6a1b927b37d045c3861c53463a81b783484870818d8719a974cdf1de18a4eba83c7fa89bc6cd7f24aa8fa25ca57a41f4181699311a55fe885ae42c5ba4595f74814e06d780541550c7ff80d365c984b14db9ca43f0bd48f7e16e8df265798eb8e7eec26bd775f3db3d451b6c971f33215c0d4728f5658d54d4439bd37a0d70ba98627706590cc9";
    /// <summary>
    /// A const, so the build configuration value is fixed into this assembly at compile time. An
    /// empty value makes GetDefaultServerUrl fall back to the local admin address.
    /// </summary>
    private const string DefaultLicenseApiUrl = CurrentLicenseBuildConfig.DefaultServerUrl;
    /// <summary>
    /// Parsed once when the class is first used. An empty list means no non-loopback host passes
    /// IsTrustedProductionHost.
    /// </summary>
    private static readonly string[] TrustedProductionHosts = ParseTrustedHosts(CurrentLicenseBuildConfig.TrustedProductionHosts);
    /// <summary>
    /// Build-time pins, used only when GALNETRO_LICENSE_TLS_PIN_SHA256 yields no valid pin.
    /// </summary>
    private static readonly string[] TrustedProductionSpkiPinsSha256 = ParsePins(CurrentLicenseBuildConfig.TrustedProductionSpkiPinsSha256);

    private const string LocalAdminApiUrl = "http://127.0.0.1:4000";
    private const string LegacyLocalLicenseApiUrl = "http://127.0.0.1:8787";
    private const string LegacyLocalLicenseApiLocalhostUrl = "http://localhost:8787";

    public const int CacheVersion = 3;
    public const int RefreshIntervalSeconds = 30 * 60;
    public const int MaxTokenAgeSeconds = 6 * 60 * 60;
    public const int MaxTokenFutureSkewSeconds = 5 * 60;
    public static string DefaultServerUrl => GetDefaultServerUrl();
    public static string ProductVersion => AppBuildInfo.Current.ProductVersion;
    /// <summary>
    /// The hex is decoded on every read, so each caller gets its own array.
    /// </summary>
    public static byte[] PublicKeyModulus => Convert.FromHexString(PublicKeyModulusHex);
    /// <summary>
    /// Each read creates a new array, so one caller changing the result does not affect another.
    /// </summary>
    public static byte[] PublicKeyExponent => [0x01, 0x00, 0x01];
    public static string AppStateDirectory
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // If ApplicationData resolves to an empty string, the user profile folder is used as
            // the root instead.
            if (string.IsNullOrWhiteSpace(root))
            {
                root = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }

            return Path.Combine(root, "GalneTro");
        }
    }
    public static string LicenseFilePath => Path.Combine(AppStateDirectory, "license.json");
    public static string LicenseWatermarkFilePath => Path.Combine(AppStateDirectory, "license.watermark");
    public static string LicenseAttestationFilePath => Path.Combine(AppStateDirectory, "license.attestation");

    /// <summary>
    /// True when a token has no issue time, claims an issue time more than five minutes ahead of
    /// now, or is older than six hours. With now at 12:00, an issue time of 05:59 is 6h01m old and
    /// returns true. An issue time of 12:04 is within the skew and returns false, and exactly 06:00
    /// also returns false because the age test is strictly greater.
    /// </summary>
    public static bool RequiresTokenRefresh(DateTimeOffset? issuedAtUtc, DateTimeOffset? nowUtc = null)
    {
        if (issuedAtUtc is null)
        {
            return true;
        }

        var now = nowUtc ?? DateTimeOffset.UtcNow;
        if (issuedAtUtc.Value > now.AddSeconds(MaxTokenFutureSkewSeconds))
        {
            return true;
        }

        return (now - issuedAtUtc.Value).TotalSeconds > MaxTokenAgeSeconds;
    }

    /// <summary>
    /// The environment variable wins and is validated strictly, so a bad value throws instead of
    /// falling back. An unusable cached address is dropped silently and the default is used.
    /// </summary>
    public static string ResolveServerUrl(string? cachedServerUrl = null)
    {
        var envServerUrl = Environment.GetEnvironmentVariable("GALNETRO_LICENSE_API_URL");
        if (!string.IsNullOrWhiteSpace(envServerUrl))
        {
            return EnsureTrustedServerUrl(envServerUrl);
        }

        return NormalizeCachedServerUrl(cachedServerUrl) ?? EnsureTrustedServerUrl(DefaultServerUrl);
    }

    public static string EnsureTrustedServerUrl(string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            throw new InvalidOperationException("License server URL is missing.");
        }

        if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("License server URL is invalid.");
        }

        if (!string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidOperationException("License server URL must not contain query or fragment.");
        }

        if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/")
        {
            throw new InvalidOperationException("License server URL must not contain a custom path.");
        }

        // Loopback addresses skip the HTTPS, host-list and pin checks and may use plain HTTP.
        if (IsTrustedLoopbackHost(uri))
        {
            return uri.GetLeftPart(UriPartial.Authority);
        }

        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("License server must use HTTPS outside local development.");
        }

        if (!IsTrustedProductionHost(uri.Host))
        {
            throw new InvalidOperationException("License server host is not trusted.");
        }

        // Only the presence of a pin, from the environment or the build, is checked here. The pin
        // values are not compared.
        if (GetTrustedLicenseServerCertificatePins().Count == 0)
        {
            throw new InvalidOperationException("License server certificate pin is not configured.");
        }

        return uri.GetLeftPart(UriPartial.Authority);
    }

    public static IReadOnlyList<string> GetTrustedLicenseServerCertificatePins()
    {
        // Any valid environment pin replaces the whole build list instead of adding to it.
        var envPins = ParsePins(Environment.GetEnvironmentVariable("GALNETRO_LICENSE_TLS_PIN_SHA256"));
        return envPins.Length == 0 ? TrustedProductionSpkiPinsSha256 : envPins;
    }

    /// <summary>
    /// A lighter test than EnsureTrustedServerUrl: it ignores path, query, fragment and pin
    /// configuration, and returns false instead of throwing.
    /// </summary>
    public static bool IsTrustedLicenseServer(Uri? uri)
    {
        if (uri is null)
        {
            return false;
        }

        return IsTrustedLoopbackHost(uri) ||
               (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) &&
                IsTrustedProductionHost(uri.Host));
    }

    private static string? NormalizeCachedServerUrl(string? cachedServerUrl)
    {
        if (string.IsNullOrWhiteSpace(cachedServerUrl))
        {
            return null;
        }

        var normalized = cachedServerUrl.Trim().TrimEnd('/');
        return normalized switch
        {
            LegacyLocalLicenseApiUrl => DefaultServerUrl,
            LegacyLocalLicenseApiLocalhostUrl => DefaultServerUrl,
            _ => TryNormalizeTrustedServerUrl(normalized)
        };
    }

    /// <summary>
    /// Any validation failure becomes null, so ResolveServerUrl falls back to the default.
    /// </summary>
    private static string? TryNormalizeTrustedServerUrl(string serverUrl)
    {
        try
        {
            return EnsureTrustedServerUrl(serverUrl);
        }
        catch
        {
            return null;
        }
    }

    public static bool IsTrustedLoopbackHost(Uri uri)
    {
        if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The explicit name checks add to Uri.IsLoopback, and 'localhost' matches in any letter
        // case.
        return uri.IsLoopback ||
               string.Equals(uri.Host, "127.0.0.1", StringComparison.Ordinal) ||
               string.Equals(uri.Host, "localhost", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsTrustedProductionHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }

        // A host matches a trusted entry exactly or as a subdomain, ignoring case. The leading dot
        // stops 'xlic.test' from matching the entry 'lic.test', while 'a.lic.test' does match.
        return TrustedProductionHosts.Any(trustedHost =>
            string.Equals(host, trustedHost, StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith($".{trustedHost}", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetDefaultServerUrl()
    {
        var buildServerUrl = DefaultLicenseApiUrl;
        if (string.IsNullOrWhiteSpace(buildServerUrl))
        {
            // With no build URL, the default is the local admin API, which passes as loopback
            // without pins.
            return LocalAdminApiUrl;
        }

        return EnsureTrustedServerUrl(buildServerUrl);
    }

    private static string[] ParseTrustedHosts(string hosts)
    {
        if (string.IsNullOrWhiteSpace(hosts))
        {
            return [];
        }

        // Entries are split on semicolons, commas, line breaks or spaces. Surrounding dots are
        // stripped and names are lower-cased, so 'Lic.Test.' becomes 'lic.test'. Entries over 255
        // characters, or holding anything but letters, digits, '-' and '.', are dropped without
        // error, and duplicates are removed.
        return hosts
            .Split([';', ',', '\r', '\n', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(host => host.Trim().Trim('.').ToLowerInvariant())
            .Where(host => host.Length is > 0 and <= 255 && host.All(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string[] ParsePins(string? pins)
    {
        if (string.IsNullOrWhiteSpace(pins))
        {
            return [];
        }

        // Only 64-character hexadecimal entries, the length of a SHA-256 digest in hex, are kept.
        // Entries are upper-cased first, so pins differing only in case merge into one, and
        // malformed entries vanish silently.
        return pins
            .Split([';', ',', '\r', '\n', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(pin => pin.ToUpperInvariant())
            .Where(pin => pin.Length == 64 && pin.All(Uri.IsHexDigit))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
