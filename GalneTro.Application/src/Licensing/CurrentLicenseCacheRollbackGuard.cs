using System.Text.Json;
using GalneTro.Domain.Licensing;

namespace GalneTro.Application.Licensing;

/// <summary>
/// Keeps the newest licence state seen (issue time, refresh counter, attestation generation) in a
/// protected watermark file. A payload older than the watermark in any of them is a rollback, such
/// as an older cache file restored over a newer one. Missing values are not compared.
/// </summary>
internal static class CurrentLicenseCacheRollbackGuard
{
    private sealed record Watermark(long? IssuedAtUnixSeconds, int? RefreshCounter, int? AttestationGeneration);

    public static bool IsRollbackDetected(LicensePayload payload)
    {
        var watermark = Load();
        if (watermark is null)
        {
            return false;
        }

        return IsOlder(payload.IssuedAtUtc?.ToUnixTimeSeconds(), watermark.IssuedAtUnixSeconds) ||
               IsOlder(payload.RefreshCounter, watermark.RefreshCounter) ||
               IsOlder(payload.AttestationGeneration, watermark.AttestationGeneration);
    }

    /// <summary>
    /// Raises the watermark to this payload; it never moves back.
    /// </summary>
    public static void Observe(LicensePayload payload)
    {
        var current = Load();
        var watermark = new Watermark(
            Max(payload.IssuedAtUtc?.ToUnixTimeSeconds(), current?.IssuedAtUnixSeconds),
            Max(payload.RefreshCounter, current?.RefreshCounter),
            Max(payload.AttestationGeneration, current?.AttestationGeneration));
        CurrentLicenseCacheProtector.SaveFile(CurrentLicenseConstants.LicenseWatermarkFilePath, JsonSerializer.Serialize(watermark));
    }

    private static Watermark? Load() =>
        CurrentLicenseCacheProtector.LoadFile(CurrentLicenseConstants.LicenseWatermarkFilePath) is { } json
            ? JsonSerializer.Deserialize<Watermark>(json)
            : null;

    private static bool IsOlder<T>(T? value, T? watermark) where T : struct, IComparable<T> =>
        value is { } v && watermark is { } w && v.CompareTo(w) < 0;

    private static T? Max<T>(T? value, T? other) where T : struct, IComparable<T> =>
        value is { } v && other is { } o ? (v.CompareTo(o) >= 0 ? v : o) : value ?? other;
}
