using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cysator.Licensing;

/// <summary>
/// Checks a signed licence token offline. The token is <c>base64url(payload JSON) "."
/// base64url(signature)</c>; the signature is ECDSA P-256 with SHA-256 over the payload bytes, in
/// IEEE P1363 form (r‖s), checked against a SubjectPublicKeyInfo public key. The payload carries
/// <c>license_id</c>, <c>device_hash</c>, <c>issued_at</c>, <c>valid_until</c>,
/// <c>offline_grace_days</c> and optionally <c>updates_until</c>.
/// </summary>
public static class LicenseEvaluator
{
    /// <summary>How far the clock may run behind the last reading or the issue time before it counts as set back.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(10);

    public static LicenseSnapshot Evaluate(
        string? token,
        string deviceHash,
        DateTimeOffset utcNow,
        DateTimeOffset? lastSeenUtc,
        byte[] publicKey,
        bool fromOnlineRefresh,
        string? email)
    {
        if (string.IsNullOrWhiteSpace(token))
            return LicenseSnapshot.Demo("Brak licencji — wersja demo.");

        using var key = ImportKey(publicKey);
        if (key is null)
            return LicenseSnapshot.Demo("Ta wersja programu nie ma klucza do sprawdzenia licencji — wersja demo.");

        if (!TrySplit(token.Trim(), out var payloadBytes, out var signature))
            return LicenseSnapshot.Demo("Zapisany token licencji jest uszkodzony — wersja demo.");

        if (!key.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            return LicenseSnapshot.Demo("Podpis licencji jest nieprawidłowy — wersja demo.");

        // Parsed only after the signature holds, so every field below comes from the vendor.
        var fields = TryParse(payloadBytes);
        if (fields is null)
            return LicenseSnapshot.Demo("Zapisany token licencji jest uszkodzony — wersja demo.");

        if (!string.Equals(fields.DeviceHash!.Trim(), deviceHash?.Trim(), StringComparison.OrdinalIgnoreCase))
            return LicenseSnapshot.Demo("Licencja jest przypisana do innego komputera — wersja demo.");

        var payload = new LicensePayload(fields.LicenseId!.Trim(), fields.UpdatesUntil);
        // The latest clock reading only moves forward; a clock set back leaves it where it was.
        var observed = lastSeenUtc is { } seen && seen > utcNow ? seen : utcNow;

        if ((lastSeenUtc is { } last && utcNow < last - ClockTolerance) || utcNow < fields.IssuedAt!.Value - ClockTolerance)
            return new LicenseSnapshot(LicenseState.Expired,
                "Zegar komputera jest cofnięty — tryb tylko odczyt. Ustaw poprawną datę i godzinę.",
                payload, observed, email);

        var validUntil = fields.ValidUntil!.Value;
        if (utcNow > validUntil)
            return new LicenseSnapshot(LicenseState.Expired,
                $"Licencja wygasła {validUntil:yyyy-MM-dd} — tryb tylko odczyt.",
                payload, observed, email);

        // The grace period runs from the token's issue, because every online activation or refresh
        // issues a new token.
        var graceDays = fields.OfflineGraceDays!.Value;
        var offlineUntil = fields.IssuedAt.Value.AddDays(graceDays);
        if (utcNow > offlineUntil)
            return new LicenseSnapshot(LicenseState.Expired,
                $"Minął czas pracy offline ({graceDays} dni) — tryb tylko odczyt. Połącz się z internetem i aktywuj stanowisko ponownie.",
                payload, observed, email);

        return fromOnlineRefresh
            ? new LicenseSnapshot(LicenseState.Active,
                $"Licencja ważna do {validUntil:yyyy-MM-dd}.",
                payload, observed, email)
            : new LicenseSnapshot(LicenseState.OfflineOk,
                $"Licencja ważna do {validUntil:yyyy-MM-dd}; praca offline do {offlineUntil:yyyy-MM-dd}.",
                payload, observed, email);
    }

    /// <summary>Null when the bytes are not a usable EC public key (including no bytes at all).</summary>
    private static ECDsa? ImportKey(byte[]? publicKey)
    {
        if (publicKey is null || publicKey.Length == 0)
            return null;
        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            return key;
        }
        catch (CryptographicException)
        {
            key.Dispose();
            return null;
        }
    }

    private static bool TrySplit(string token, out byte[] payload, out byte[] signature)
    {
        payload = signature = [];
        var parts = token.Split('.');
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            return false;
        try
        {
            payload = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Null unless every required field is present and the grace period is not negative.</summary>
    private static TokenFields? TryParse(byte[] payloadBytes)
    {
        try
        {
            var fields = JsonSerializer.Deserialize<TokenFields>(payloadBytes);
            return fields is { IssuedAt: not null, ValidUntil: not null, OfflineGraceDays: >= 0 }
                   && !string.IsNullOrWhiteSpace(fields.LicenseId)
                   && !string.IsNullOrWhiteSpace(fields.DeviceHash)
                ? fields
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class TokenFields
    {
        [JsonPropertyName("license_id")] public string? LicenseId { get; set; }
        [JsonPropertyName("device_hash")] public string? DeviceHash { get; set; }
        [JsonPropertyName("issued_at")] public DateTimeOffset? IssuedAt { get; set; }
        [JsonPropertyName("valid_until")] public DateTimeOffset? ValidUntil { get; set; }
        [JsonPropertyName("updates_until")] public DateTimeOffset? UpdatesUntil { get; set; }
        [JsonPropertyName("offline_grace_days")] public int? OfflineGraceDays { get; set; }
    }
}
