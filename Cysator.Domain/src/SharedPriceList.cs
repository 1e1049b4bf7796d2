/*
 * Domain types for a remotely published shared price list. SharedPriceListSettings.TryCreate
 * checks the URL and key and wraps the outcome in a SharedPriceListResult; the same result type
 * also carries a fetched snapshot or a failure code. SharedPriceListSnapshot stamps items that
 * lack a source quarter with the snapshot's own quarter and exposes the plain items.
 * OverlayLocalOnShared then combines those items with local items by DedupKey.
 * SharedPriceObservation holds one observed price with its source details and converts it into a
 * PriceObservation whose provenance text is built from the fields that are not blank.
 */
namespace Cysator.Domain;

public static class SharedPriceListMerge
{
    /// <summary>
    /// Keys are compared ordinally, and the last item written for a key wins. Shared items go in
    /// first and local items overwrite them: shared A, B plus local B' gives A and B'. Duplicate
    /// keys inside the shared list also collapse to the last one.
    /// </summary>
    public static IReadOnlyList<PriceListItem> OverlayLocalOnShared(
        IReadOnlyList<PriceListItem> shared,
        IReadOnlyList<PriceListItem> local)
    {
        ArgumentNullException.ThrowIfNull(shared);
        ArgumentNullException.ThrowIfNull(local);
        var byKey = new Dictionary<string, PriceListItem>(StringComparer.Ordinal);
        foreach (var item in shared)
        {
            byKey[item.DedupKey] = item;
        }

        foreach (var item in local)
        {
            byKey[item.DedupKey] = item;
        }

        return byKey.Values.ToArray();
    }
}

public sealed class SharedPriceListSettings
{
    public const int SchemaVersionV1 = 1;

    /// <summary>
    /// Blank values become null; the URL is trimmed and loses trailing slashes. The URL scheme and
    /// the key kind are not checked here, only in TryCreate.
    /// </summary>
    public SharedPriceListSettings(string? supabaseUrl, string? anonKey)
    {
        SupabaseUrl = string.IsNullOrWhiteSpace(supabaseUrl) ? null : supabaseUrl.Trim().TrimEnd('/');
        AnonKey = string.IsNullOrWhiteSpace(anonKey) ? null : anonKey.Trim();
    }

    public string? SupabaseUrl { get; }

    public string? AnonKey { get; }

    /// <summary>
    /// Both values must be present; the Disabled instance has both null, so it is never enabled.
    /// </summary>
    public bool IsEnabled => SupabaseUrl is not null && AnonKey is not null;

    /// <summary>
    /// The checks run in order: a blank URL or key gives the disabled result; a URL that is not
    /// absolute or not HTTPS fails with SHARED_PRICE_URL; a key that looks like a service-role key
    /// fails with SHARED_PRICE_SECRET. On success the result carries Settings but no Snapshot, so
    /// its Succeeded is false and callers must read Settings instead.
    /// </summary>
    public static SharedPriceListResult TryCreate(string? supabaseUrl, string? anonKey)
    {
        if (string.IsNullOrWhiteSpace(supabaseUrl) || string.IsNullOrWhiteSpace(anonKey))
        {
            return SharedPriceListResult.DisabledResult();
        }

        if (!Uri.TryCreate(supabaseUrl.Trim(), UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return SharedPriceListResult.Failed("SHARED_PRICE_URL", "URL wspólnego cennika musi być HTTPS.", false);
        }

        if (SharedPriceListSecrets.LooksLikeServiceRoleKey(anonKey))
        {
            return SharedPriceListResult.Failed("SHARED_PRICE_SECRET", "Klucz service_role jest zabroniony w kliencie.", false);
        }

        var baseUrl = uri.GetLeftPart(UriPartial.Authority);
        if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath != "/")
        {
            baseUrl += uri.AbsolutePath.TrimEnd('/');
        }

        return SharedPriceListResult.OkSettings(new SharedPriceListSettings(baseUrl, anonKey));
    }

    public static SharedPriceListSettings Disabled { get; } = new(null, null);
}

public sealed class SharedPriceListSnapshot
{
    /// <summary>
    /// Entries without a SourceQuarter are wrapped again with the snapshot's quarter and keep their
    /// SourcePeriodId; entries that already have one are kept as they are. After this, every entry
    /// has a quarter. ItemsForMerge is built once, in the same order as Entries.
    /// </summary>
    public SharedPriceListSnapshot(
        PriceListQuarter quarter,
        DateTimeOffset publishedAt,
        IReadOnlyList<SharedPriceListItem> entries)
    {
        ArgumentNullException.ThrowIfNull(quarter);
        ArgumentNullException.ThrowIfNull(entries);
        Quarter = quarter;
        PublishedAt = publishedAt;
        var normalized = new SharedPriceListItem[entries.Count];
        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            normalized[i] = entry.SourceQuarter is null
                ? new SharedPriceListItem(entry.Item, quarter, entry.SourcePeriodId)
                : entry;
        }

        Entries = normalized;
        ItemsForMerge = Entries.Select(e => e.Item).ToArray();
    }

    public PriceListQuarter Quarter { get; }

    public DateTimeOffset PublishedAt { get; }

    public IReadOnlyList<SharedPriceListItem> Entries { get; }

    public IReadOnlyList<PriceListItem> ItemsForMerge { get; }

    /// <summary>
    /// Distinct quarter labels are collected from the entries. If there are none, or only the
    /// snapshot's own label, the plain label is returned. Otherwise the other labels are sorted in
    /// descending ordinal order and joined with ", ". With own label Q and others A and B this
    /// gives "Q (także B, A)"; when no entry carries Q it gives "Q (pozycje z B, A)".
    /// </summary>
    public string CoverageLabel
    {
        get
        {
            var labels = Entries
                .Select(entry => entry.SourceQuarter?.Label ?? Quarter.Label)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (labels.Length == 0 || (labels.Length == 1 && string.Equals(labels[0], Quarter.Label, StringComparison.Ordinal)))
            {
                return Quarter.Label;
            }

            var sources = labels
                .Where(label => !string.Equals(label, Quarter.Label, StringComparison.Ordinal))
                .OrderByDescending(label => label, StringComparer.Ordinal)
                .ToArray();
            var sourceText = string.Join(", ", sources);
            return labels.Contains(Quarter.Label, StringComparer.Ordinal)
                ? $"{Quarter.Label} (także {sourceText})"
                : $"{Quarter.Label} (pozycje z {sourceText})";
        }
    }
}

public sealed class SharedPriceListItem
{
    /// <summary>
    /// A blank sourcePeriodId is stored as null; any other value is trimmed.
    /// </summary>
    public SharedPriceListItem(PriceListItem item, PriceListQuarter? sourceQuarter = null, string? sourcePeriodId = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
        SourceQuarter = sourceQuarter;
        SourcePeriodId = string.IsNullOrWhiteSpace(sourcePeriodId) ? null : sourcePeriodId.Trim();
    }

    public PriceListItem Item { get; }

    public PriceListQuarter? SourceQuarter { get; }

    public string? SourcePeriodId { get; }
}

public sealed class SharedPriceObservation
{
    public SharedPriceObservation(
        decimal price,
        string sourceUnit,
        decimal unitFactor,
        PriceObservationKind kind,
        string? contractingAuthority,
        string? voivodeship,
        string? ocid,
        string? noticeId,
        string? noticeUrl,
        string? sourceFileName,
        string? sourceSha256,
        DateTimeOffset observedAt,
        DateTimeOffset? fetchedAt)
    {
        ArgumentNullException.ThrowIfNull(sourceUnit);
        // A zero or negative unitFactor throws; the price itself is not range-checked.
        if (unitFactor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(unitFactor));
        }

        Price = price;
        SourceUnit = sourceUnit;
        UnitFactor = unitFactor;
        Kind = kind;
        ContractingAuthority = contractingAuthority;
        Voivodeship = voivodeship;
        Ocid = ocid;
        NoticeId = noticeId;
        NoticeUrl = noticeUrl;
        SourceFileName = sourceFileName;
        SourceSha256 = sourceSha256;
        ObservedAt = observedAt;
        FetchedAt = fetchedAt;
    }

    public decimal Price { get; }

    public string SourceUnit { get; }

    public decimal UnitFactor { get; }

    public PriceObservationKind Kind { get; }

    public string? ContractingAuthority { get; }

    public string? Voivodeship { get; }

    public string? Ocid { get; }

    public string? NoticeId { get; }

    public string? NoticeUrl { get; }

    public string? SourceFileName { get; }

    public string? SourceSha256 { get; }

    public DateTimeOffset ObservedAt { get; }

    public DateTimeOffset? FetchedAt { get; }

    /// <summary>
    /// Only the contracting authority is passed on as its own value; the region, identifiers, file
    /// and URL reach the PriceObservation only inside the provenance text.
    /// </summary>
    public PriceObservation ToPriceObservation()
        => new(Price, SourceUnit, UnitFactor, ContractingAuthority, ObservedAt, Kind, FormatProvenance());

    /// <summary>
    /// Builds "key=value" parts in a fixed order (ocid, notice, woj, plik, sha256, url, pobrano),
    /// with values trimmed, blank fields skipped and parts joined by "; ". FetchedAt is written as
    /// yyyy-MM-dd in its own offset. For example, Ocid " x1 " and Voivodeship "mazowieckie" give
    /// "ocid=x1; woj=mazowieckie". With nothing set the result is "wspólny cennik".
    /// </summary>
    public string FormatProvenance()
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(Ocid))
        {
            parts.Add($"ocid={Ocid.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(NoticeId))
        {
            parts.Add($"notice={NoticeId.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(Voivodeship))
        {
            parts.Add($"woj={Voivodeship.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(SourceFileName))
        {
            parts.Add($"plik={SourceFileName.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(SourceSha256))
        {
            parts.Add($"sha256={SourceSha256.Trim()}");
        }

        if (!string.IsNullOrWhiteSpace(NoticeUrl))
        {
            parts.Add($"url={NoticeUrl.Trim()}");
        }

        if (FetchedAt is { } fetched)
        {
            parts.Add($"pobrano={fetched.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)}");
        }

        return parts.Count == 0 ? "wspólny cennik" : string.Join("; ", parts);
    }
}

public sealed class SharedPriceListResult
{
    private SharedPriceListResult(
        SharedPriceListSnapshot? snapshot,
        SharedPriceListSettings? settings,
        bool usedCache,
        string? failureCode,
        string? failureReason)
    {
        Snapshot = snapshot;
        Settings = settings;
        UsedCache = usedCache;
        FailureCode = failureCode;
        FailureReason = failureReason;
    }

    /// <summary>
    /// Success needs a snapshot, so both OkSettings and DisabledResult report false here. The
    /// disabled case is recognised only by its exact failure code string.
    /// </summary>
    public bool Succeeded => FailureCode is null && Snapshot is not null;

    public bool IsDisabled => FailureCode == "SHARED_PRICE_DISABLED";

    public bool UsedCache { get; }

    public SharedPriceListSnapshot? Snapshot { get; }

    public SharedPriceListSettings? Settings { get; }

    public string? FailureCode { get; }

    public string? FailureReason { get; }

    public static SharedPriceListResult Ok(SharedPriceListSnapshot snapshot, bool usedCache = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        return new SharedPriceListResult(snapshot, null, usedCache, null, null);
    }

    public static SharedPriceListResult OkSettings(SharedPriceListSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return new SharedPriceListResult(null, settings, usedCache: false, null, null);
    }

    public static SharedPriceListResult DisabledResult()
        => new(null, SharedPriceListSettings.Disabled, usedCache: false, "SHARED_PRICE_DISABLED", "Wspólny cennik wyłączony (brak URL albo klucza anon).");

    /// <summary>
    /// Settings stays null on failure; usedCache is stored exactly as passed in.
    /// </summary>
    public static SharedPriceListResult Failed(string failureCode, string failureReason, bool usedCache = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(failureCode);
        ArgumentException.ThrowIfNullOrWhiteSpace(failureReason);
        return new SharedPriceListResult(null, null, usedCache, failureCode, failureReason);
    }
}

public static class SharedPriceListSecrets
{
    /// <summary>
    /// Returns true when the trimmed key starts with "sb_secret_" or contains "service_role"
    /// (ignoring case). It also returns true when the key reads as a JWT whose role claim is
    /// anything other than exactly "anon" or "authenticated". A blank key, or a token whose role
    /// cannot be read, gives false.
    /// </summary>
    public static bool LooksLikeServiceRoleKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        var trimmedKey = key.Trim();
        if (trimmedKey.StartsWith("sb_secret_", StringComparison.OrdinalIgnoreCase) ||
            trimmedKey.Contains("service_role", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var role = TryReadJwtRole(trimmedKey);
        return role is not null && !string.Equals(role, "anon", StringComparison.Ordinal) &&
               !string.Equals(role, "authenticated", StringComparison.Ordinal);
    }

    /// <summary>
    /// The token is split on '.' and needs at least two parts. The second part is decoded as
    /// base64url JSON and its "role" property is read. Format, JSON and argument errors give null,
    /// as does a payload with no "role" property.
    /// </summary>
    internal static string? TryReadJwtRole(string token)
    {
        var parts = token.Split('.');
        if (parts.Length < 2)
        {
            return null;
        }

        try
        {
            var payload = DecodeBase64Url(parts[1]);
            using var doc = System.Text.Json.JsonDocument.Parse(payload);
            return doc.RootElement.TryGetProperty("role", out var role) ? role.GetString() : null;
        }
        catch (Exception ex) when (ex is FormatException or System.Text.Json.JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts base64url to standard base64 by swapping '-' for '+' and '_' for '/', then pads to
    /// a multiple of four: a length of 3 gets "=" and a length of 2 gets "==". A length with
    /// remainder 1 is left unpadded, so FromBase64String throws a FormatException, which
    /// TryReadJwtRole catches.
    /// </summary>
    private static string DecodeBase64Url(string value)
    {
        var s = value.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2:
                s += "==";
                break;
            case 3:
                s += "=";
                break;
        }

        return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
    }
}
