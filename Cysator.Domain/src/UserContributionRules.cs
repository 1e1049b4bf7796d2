/*
 * Validates region fields and assembles an anonymous upload of user-edited material prices, KT
 * labour norms and overhead rates. UserContributionRegions checks voivodeship and locality text.
 * UserContributionConsentEditor uses those checks to build a new consent with a canonical
 * voivodeship, a trimmed locality and a contributor id that is kept when it is already valid.
 * UserContributionBuilder.Build turns each request input into a preview row, deduplicates rows by
 * key, and writes the selected eligible rows into a JSON payload with a cap for each kind. The
 * payload must then pass UserContributionAnonymity and a UTF-8 size limit, and the result carries
 * the rows together with either the payload or a refusal message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Cysator.Domain;

/// <summary>
/// Checks voivodeship and locality bez sieci. Wspólny wykaz tenderowy nie jest
/// polskim urzędowym słownikiem miejscowości, więc lokalizacja pozostaje wolna,
/// ale musi być krótką nazwą miejscowości — bez cyfr, adresów ani identyfikatorów.
/// </summary>
public static class UserContributionRegions
{
    /// <summary>
    /// Compares the folded input with the folded form of every known voivodeship name, so input
    /// that differs only in ways folding removes still matches. Null, empty or whitespace input is
    /// rejected before any folding is done.
    /// </summary>
    public static bool IsVoivodeship(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var folded = KnrSearchText.Fold(name);
        return TenderRegionCodes.AllVoivodeshipNames.Any(
            candidate => KnrSearchText.Fold(candidate) == folded);
    }

    /// <summary>Returns a canonical Polish name or null.</summary>
    public static string? CanonicalVoivodeship(string? name)
    {
        // Because this guard already found a match, the First call below cannot throw. It returns
        // the list's own spelling rather than the caller's spelling.
        if (!IsVoivodeship(name)) return null;
        var folded = KnrSearchText.Fold(name!);
        return TenderRegionCodes.AllVoivodeshipNames.First(
            candidate => KnrSearchText.Fold(candidate) == folded);
    }

    /// <summary>
    /// Returns true only for a trimmed text of 1 to 40 characters that has no digit and none of the
    /// listed punctuation marks. Its folded form must split into one to three words, and none of
    /// them may be an address keyword. For example, "Wola 12" fails at the digit check, before any
    /// splitting is done.
    /// </summary>
    public static bool IsLocality(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var trimmed = name.Trim();
        if (trimmed.Length is < 1 or > 40) return false;
        if (trimmed.Any(ch => char.IsDigit(ch)
                              || ch is ',' or '.' or '/' or ';' or '@' or '\\'))
            return false;

        // Any run of characters outside a–z in the folded text acts as a word separator. Empty
        // fragments from leading or trailing separators are dropped, so they are not counted as
        // words.
        var words = StreetToken().Split(KnrSearchText.Fold(trimmed))
            .Where(part => part.Length > 0)
            .ToArray();
        // Pole adresu (ulica/al./os./pl.) jest osobowe niezależnie od reszty nazwy,
        // np. „Ul. Przykład 7 m 3”, „Al. Jerozolimskie”, „Osiedle Zachód 5/2”.
        if (words.Any(word => word is "ul" or "ulica" or "aleja" or "osiedle" or "plac"))
            return false;
        // A name that folds to four or more words is rejected, even when it is under 40
        // characters.
        return words.Length is >= 1 and <= 3;
    }

    private static Regex StreetToken() => StreetTokenPattern;

    /// <summary>
    /// This pattern is built once and shared by every call. It matches runs of characters that are
    /// not lowercase ASCII letters.
    /// </summary>
    private static readonly Regex StreetTokenPattern = new("[^a-z]+", RegexOptions.CultureInvariant);
}

/// <summary>
/// Produces the consent object stored when a user turns contribution on.
/// </summary>
public static class UserContributionConsentEditor
{
    /// <summary>
    /// Blank voivodeship or locality is accepted and stored as null. A non-blank value that fails
    /// validation returns false with a Polish error message, and no new consent is built.
    /// </summary>
    public static bool TryGrant(
        UserContributionConsent current,
        DateTimeOffset at,
        string? voivodeship,
        string? locality,
        out UserContributionConsent consent,
        out string error)
    {
        ArgumentNullException.ThrowIfNull(current);
        // Both out values are set before any early return, so on failure the caller gets back the
        // unchanged current consent.
        consent = current;
        error = string.Empty;

        string? canonicalVoivodeship = null;
        if (!string.IsNullOrWhiteSpace(voivodeship))
        {
            canonicalVoivodeship = UserContributionRegions.CanonicalVoivodeship(voivodeship);
            if (canonicalVoivodeship is null)
            {
                error = "Województwo musi być jednym z 16 województw.";
                return false;
            }
        }

        string? trimmedLocality = null;
        if (!string.IsNullOrWhiteSpace(locality))
        {
            if (!UserContributionRegions.IsLocality(locality))
            {
                error = "Miejscowość może mieć tylko litery, spację i łącznik (bez numeru, NIP i adresu).";
                return false;
            }

            trimmedLocality = locality.Trim();
        }

        // The existing contributor id is reused when UserContributionIds.IsValid accepts it, so
        // granting consent again keeps the same id in payloads. Otherwise
        // UserContributionIds.Create supplies a new one.
        var contributorId = UserContributionIds.IsValid(current.ContributorId)
            ? current.ContributorId!
            : UserContributionIds.Create();
        // A new instance is created rather than changing current. The first argument is true, the
        // grant time comes from the caller, the voivodeship is the canonical spelling and the
        // locality is trimmed.
        consent = new UserContributionConsent(
            true,
            at,
            null,
            contributorId,
            canonicalVoivodeship,
            trimmedLocality);
        return true;
    }
}

/// <summary>
/// This constructor only rejects null strings. Range checks on type, name, unit and value are done
/// later by UserContributionBuilder.TryPriceRow. Edited becomes the row's default suggestion.
/// </summary>
public sealed class UserContributionPriceInput
{
    public UserContributionPriceInput(string resourceType, string name, string unit, decimal value, bool edited)
    {
        ArgumentNullException.ThrowIfNull(resourceType);
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(unit);
        ResourceType = resourceType;
        Name = name;
        Unit = unit;
        Value = value;
        Edited = edited;
    }

    public string ResourceType { get; }
    public string Name { get; }
    public string Unit { get; }
    public decimal Value { get; }
    public bool Edited { get; }
}

/// <summary>
/// Only nulls are rejected here. The code format, a positive norm and the unit are checked later by
/// TryNormRow.
/// </summary>
public sealed class UserContributionNormInput
{
    public UserContributionNormInput(string ktCode, string unit, decimal labourNorm, bool edited)
    {
        ArgumentNullException.ThrowIfNull(ktCode);
        ArgumentNullException.ThrowIfNull(unit);
        KtCode = ktCode;
        Unit = unit;
        LabourNorm = labourNorm;
        Edited = edited;
    }

    public string KtCode { get; }
    public string Unit { get; }
    public decimal LabourNorm { get; }
    public bool Edited { get; }
}

/// <summary>
/// Only a null code is rejected here. The code and the 0–100 percent range are checked later by
/// TryRateRow.
/// </summary>
public sealed class UserContributionRateInput
{
    public UserContributionRateInput(string code, decimal percent, bool edited)
    {
        ArgumentNullException.ThrowIfNull(code);
        Code = code;
        Percent = percent;
        Edited = edited;
    }

    public string Code { get; }
    public decimal Percent { get; }
    public bool Edited { get; }
}

public sealed class UserContributionRequest
{
    /// <summary>
    /// A negative skippedPublisherNorms throws. Otherwise the count is passed through unchanged
    /// into the build result for display.
    /// </summary>
    public UserContributionRequest(
        DateOnly observedOn,
        IReadOnlyList<UserContributionPriceInput> prices,
        IReadOnlyList<UserContributionNormInput> norms,
        IReadOnlyList<UserContributionRateInput> rates,
        int skippedPublisherNorms)
    {
        ArgumentNullException.ThrowIfNull(prices);
        ArgumentNullException.ThrowIfNull(norms);
        ArgumentNullException.ThrowIfNull(rates);
        if (skippedPublisherNorms < 0)
            throw new ArgumentOutOfRangeException(nameof(skippedPublisherNorms));
        ObservedOn = observedOn;
        // ToArray copies each list, so later changes to the caller's lists do not affect this
        // request.
        Prices = prices.ToArray();
        Norms = norms.ToArray();
        Rates = rates.ToArray();
        SkippedPublisherNorms = skippedPublisherNorms;
    }

    public DateOnly ObservedOn { get; }
    public IReadOnlyList<UserContributionPriceInput> Prices { get; }
    public IReadOnlyList<UserContributionNormInput> Norms { get; }
    public IReadOnlyList<UserContributionRateInput> Rates { get; }
    public int SkippedPublisherNorms { get; }
}

/// <summary>
/// Describes one candidate value shown to the user. Eligible says whether it may be sent at all,
/// and Suggested says whether it is preselected.
/// </summary>
public sealed class UserContributionPreviewRow
{
    public UserContributionPreviewRow(
        string key,
        string kind,
        string label,
        string unit,
        decimal value,
        bool eligible,
        bool suggested,
        string reason)
    {
        // The key is the identity Build uses for deduplication and for matching selectedKeys, so
        // it must not be blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(reason);
        Key = key;
        Kind = kind;
        Label = label;
        Unit = unit;
        Value = value;
        Eligible = eligible;
        Suggested = suggested;
        Reason = reason;
    }

    public string Key { get; }
    public string Kind { get; }
    public string Label { get; }
    public string Unit { get; }
    public decimal Value { get; }
    public bool Eligible { get; }
    public bool Suggested { get; }
    public string Reason { get; }
}

public sealed class UserContributionBuildResult
{
    public UserContributionBuildResult(
        bool consentActive,
        string? refusal,
        IReadOnlyList<UserContributionPreviewRow> rows,
        string? payloadJson,
        int skippedPublisherNorms,
        int omittedByLimit)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ConsentActive = consentActive;
        Refusal = refusal;
        Rows = rows.ToArray();
        PayloadJson = payloadJson;
        SkippedPublisherNorms = skippedPublisherNorms;
        OmittedByLimit = omittedByLimit;
    }

    public bool ConsentActive { get; }
    public string? Refusal { get; }
    public IReadOnlyList<UserContributionPreviewRow> Rows { get; }
    public string? PayloadJson { get; }
    public int SkippedPublisherNorms { get; }
    public int OmittedByLimit { get; }
    /// <summary>
    /// This count is worked out on every access from Rows. It matches the payload size only under
    /// active consent, where Build rewrites Suggested to the actual selection.
    /// </summary>
    public int IncludedCount => Rows.Count(row => row.Eligible && row.Suggested);
}

/// <summary>
/// The Kind constants are the first segment of every row key. This means price, norm and rate keys
/// can never collide with each other.
/// </summary>
public static class UserContributionBuilder
{
    public const string KindPrice = "price";
    public const string KindNorm = "norm";
    public const string KindRate = "rate";

    /// <param name="blockPricesWithoutSnapshot">
    /// Włączony wspólny cennik bez lokalnej kopii — ceny nie są wysyłane, jak przy wyłączonym źródle.
    /// </param>
    public static UserContributionBuildResult Build(
        UserContributionConsent consent,
        UserContributionRequest request,
        SharedPriceListSnapshot? shared,
        IReadOnlySet<string>? selectedKeys,
        bool blockPricesWithoutSnapshot = false)
    {
        ArgumentNullException.ThrowIfNull(consent);
        ArgumentNullException.ThrowIfNull(request);

        // Without active consent the selection is an empty set, so nothing is selected and no
        // payload entries are built. Rows are still returned for preview. A null selectedKeys
        // means each row's own Suggested flag decides.
        var selection = consent.IsActive
            ? selectedKeys
            : new HashSet<string>(StringComparer.Ordinal);
        var rows = new List<UserContributionPreviewRow>();
        var prices = new JsonArray();
        var norms = new JsonArray();
        var rates = new JsonArray();
        var omittedByLimit = 0;
        // Only the first row with a given key is kept. A later input that normalizes to the same
        // type, name, unit and rounded value is dropped and does not appear in the preview rows.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var price in request.Prices)
        {
            // When TryPriceRow returns false the input is dropped silently, and no preview row is
            // created for it.
            if (!TryPriceRow(price, shared, blockPricesWithoutSnapshot, out var row) || !seen.Add(row.Key)) continue;
            var selected = selection is null ? row.Suggested : selection.Contains(row.Key);
            if (selected && row.Eligible)
            {
                // Once MaxPrices entries are written, each further selected eligible price is
                // counted in omittedByLimit. The continue also skips rows.Add, so that row is
                // missing from the preview.
                if (prices.Count >= UserContributionLimits.MaxPrices)
                {
                    omittedByLimit++;
                    continue;
                }

                // This reads back the key format built in TryPriceRow,
                // "price|type|name|unit|value". Index 1 is the resource type and index 2 is the
                // normalized name.
                var parts = row.Key.Split('|', StringSplitOptions.None);
                prices.Add(new JsonObject
                {
                    ["type"] = parts[1],
                    ["name_normalized"] = parts[2],
                    ["unit"] = row.Unit,
                    [KindPrice] = row.Value,
                });
            }

            // Under active consent an eligible row is recreated with Suggested set to whether it was
            // selected, so IncludedCount, which requires Eligible and Suggested, counts exactly the
            // rows that are in the payload. Without consent rows keep their suggestion.
            rows.Add(consent.IsActive && row.Eligible
                ? new UserContributionPreviewRow(row.Key, row.Kind, row.Label, row.Unit, row.Value, true, selected, row.Reason)
                : row);
        }

        foreach (var norm in request.Norms)
        {
            if (!TryNormRow(norm, out var row) || !seen.Add(row.Key)) continue;
            var selected = selection is null ? row.Suggested : selection.Contains(row.Key);
            if (selected && row.Eligible)
            {
                if (norms.Count >= UserContributionLimits.MaxNorms)
                {
                    omittedByLimit++;
                    continue;
                }

                // For norms the row label is the trimmed KT code, so it is written as kt_code.
                norms.Add(new JsonObject
                {
                    ["kt_code"] = row.Label,
                    ["unit"] = row.Unit,
                    ["labour_norm"] = row.Value,
                });
            }

            rows.Add(consent.IsActive && row.Eligible
                ? new UserContributionPreviewRow(row.Key, row.Kind, row.Label, row.Unit, row.Value, true, selected, row.Reason)
                : row);
        }

        foreach (var rate in request.Rates)
        {
            if (!TryRateRow(rate, out var row) || !seen.Add(row.Key)) continue;
            var selected = selection is null ? row.Suggested : selection.Contains(row.Key);
            if (selected && row.Eligible)
            {
                if (rates.Count >= UserContributionLimits.MaxRates)
                {
                    omittedByLimit++;
                    continue;
                }

                // For rates the label holds the code, which is either "Kp" or "Z".
                rates.Add(new JsonObject
                {
                    ["code"] = row.Label,
                    ["percent"] = row.Value,
                });
            }

            rows.Add(consent.IsActive && row.Eligible
                ? new UserContributionPreviewRow(row.Key, row.Kind, row.Label, row.Unit, row.Value, true, selected, row.Reason)
                : row);
        }

        string? payload = null;
        string? refusal = null;
        var skipped = request.SkippedPublisherNorms;

        // Rows are still returned so the user can preview what would be sent. The message differs
        // depending on whether consent was ever revoked.
        if (!consent.IsActive)
        {
            refusal = consent.RevokedAt is null
                ? "Wkład jest wyłączony. Włącz zgodę, jeśli chcesz wysyłać swoje ceny."
                : "Zgoda wycofana — program nie wysyła wkładu.";
            return new UserContributionBuildResult(false, refusal, rows, null, skipped, omittedByLimit);
        }

        // With active consent but nothing selected, the result keeps ConsentActive true and has no
        // payload.
        if (prices.Count + norms.Count + rates.Count == 0)
        {
            refusal = "Brak wartości do wysłania. Wspólny cennik bez Twojej zmiany oraz nakłady katalogów wydawców nie wychodzą.";
        }
        else
        {
            var document = new JsonObject
            {
                ["contributor_id"] = consent.ContributorId,
                ["observed_on"] = request.ObservedOn.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ["prices"] = prices,
                ["norms"] = norms,
                ["rates"] = rates,
            };
            // Region fields are added only when the consent has them, because the anonymity
            // whitelist allows them to be absent.
            if (consent.Voivodeship is not null) document["voivodeship"] = consent.Voivodeship;
            if (consent.Locality is not null) document["locality"] = consent.Locality;
            payload = document.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false });
            // The serialized string is parsed again and checked, so every field that reaches the
            // wire passes the whitelist and the forbidden-content scan.
            if (!UserContributionAnonymity.TryAccept(payload, out var anonymityError))
                return new UserContributionBuildResult(true, anonymityError, rows, null, skipped, omittedByLimit);
            // The limit is measured in UTF-8 bytes, not characters, so Polish letters count as
            // more than one byte each.
            if (EncodingUtf8Length(payload) > UserContributionLimits.MaxPayloadBytes)
                return new UserContributionBuildResult(true, "Paczka przekracza limit rozmiaru. Wyślij mniejszy zestaw.", rows, null, skipped, omittedByLimit);
        }

        return new UserContributionBuildResult(true, refusal, rows, payload, skipped, omittedByLimit);
    }

    /// <summary>
    /// Returns false when the input should not appear at all. Returns true with an ineligible row
    /// when the price is shown but never sent, and with an eligible row otherwise.
    /// </summary>
    private static bool TryPriceRow(
        UserContributionPriceInput price,
        SharedPriceListSnapshot? shared,
        bool blockPricesWithoutSnapshot,
        out UserContributionPreviewRow row)
    {
        row = null!;
        var type = CysatorStoredPreviewRules.RmsType(price.ResourceType);
        // Rejects an unknown resource type, a zero or negative price, and names containing an
        // e-mail sign, a .cysator reference or a long run of digits.
        if (type.Length == 0 || price.Value <= 0 || LooksIdentifying(price.Name))
            return false;

        var name = MaterialNameKey.Name(price.Name);
        var unit = MaterialNameKey.Unit(price.Unit);
        // Normalized units must be 1 to 16 characters long, and the same bound is used for norms.
        if (name.Length == 0 || unit.Length is < 1 or > 16)
            return false;

        // Rounding to four places away from zero means 12.34565 becomes 12.3457. That rounded
        // value goes into the key and is used for the shared-list comparison.
        var value = decimal.Round(price.Value, 4, MidpointRounding.AwayFromZero);
        var key = $"price|{type}|{name}|{unit}|{value.ToString(CultureInfo.InvariantCulture)}";
        // With this flag set and no snapshot, prices cannot be compared, so every valid price is
        // shown as ineligible and unselected.
        if (blockPricesWithoutSnapshot && shared is null)
        {
            row = new UserContributionPreviewRow(
                key,
                KindPrice,
                name,
                unit,
                value,
                false,
                false,
                "Pominięta — wspólny cennik jest włączony, ale nie ma lokalnej kopii do porównania.");
            return true;
        }
        // A price equal to the shared list entry is shown but not eligible. Its label is
        // "type|name" instead of the bare name.
        if (MatchesSharedBase(shared, type, price.Name, price.Unit, value))
        {
            row = new UserContributionPreviewRow(key, KindPrice, $"{type}|{name}", unit, value, false, false,
                "Pominięta — taka sama jak we wspólnym cenniku.");
            return true;
        }

        // Only prices flagged Edited are preselected. Others stay eligible but wait for the user
        // to confirm them.
        var suggested = price.Edited;
        row = new UserContributionPreviewRow(
            key,
            KindPrice,
            name,
            unit,
            value,
            true,
            suggested,
            suggested
                ? "Twoja cena — różni się od ceny katalogowej albo od wspólnego cennika."
                : "Do potwierdzenia — w pliku nie widać Twojej zmiany.");
        return true;
    }

    /// <summary>
    /// The code must pass KtNormCatalog.IsCode, the norm must be positive, and the unit must not
    /// look identifying. A failure drops the input with no row.
    /// </summary>
    private static bool TryNormRow(UserContributionNormInput norm, out UserContributionPreviewRow row)
    {
        row = null!;
        if (!KtNormCatalog.IsCode(norm.KtCode) || norm.LabourNorm <= 0 || LooksIdentifying(norm.Unit))
            return false;

        var unit = MaterialNameKey.Unit(norm.Unit);
        if (unit.Length is < 1 or > 16) return false;

        var value = decimal.Round(norm.LabourNorm, 4, MidpointRounding.AwayFromZero);
        // The code is trimmed before it is used in the key and the label, so codes that differ
        // only by surrounding spaces deduplicate together.
        var code = norm.KtCode.Trim();
        row = new UserContributionPreviewRow(
            $"norm|{code}|{unit}|{value.ToString(CultureInfo.InvariantCulture)}",
            KindNorm,
            code,
            unit,
            value,
            true,
            norm.Edited,
            norm.Edited
                ? "Norma robocizny KT zmieniona względem katalogu pozycji."
                : "Do potwierdzenia — norma KT bez śladu zmiany.");
        return true;
    }

    private static bool TryRateRow(UserContributionRateInput rate, out UserContributionPreviewRow row)
    {
        row = null!;
        var code = rate.Code.Trim();
        // Only the exact trimmed codes "Kp" and "Z" are accepted, and the check is case-sensitive.
        // The percent range includes both 0 and 100.
        if ((code is not "Kp" and not "Z") || rate.Percent < 0 || rate.Percent > 100) return false;
        // Rates are rounded to two places, so 7.125 becomes 7.13.
        var value = decimal.Round(rate.Percent, 2, MidpointRounding.AwayFromZero);
        row = new UserContributionPreviewRow(
            $"rate|{code}|{value.ToString(CultureInfo.InvariantCulture)}",
            KindRate,
            code,
            "%",
            value,
            true,
            rate.Edited,
            rate.Edited
                ? "Stawka wpisana przez Ciebie."
                : "Do potwierdzenia — stawka z pliku, bez śladu zmiany.");
        return true;
    }

    /// <summary>
    /// Returns true when any shared entry with the same normalized type and name has a net price
    /// equal to the local value once that value is converted to the entry's unit. Entries with no
    /// net price are skipped.
    /// </summary>
    private static bool MatchesSharedBase(
        SharedPriceListSnapshot? shared,
        string type,
        string rawName,
        string rawUnit,
        decimal value)
    {
        if (shared is null) return false;
        var name = MaterialNameKey.Name(rawName);
        foreach (var entry in shared.Entries)
        {
            var item = entry.Item;
            if (!string.Equals(CysatorStoredPreviewRules.RmsType(item.Type), type, StringComparison.Ordinal)
                || !string.Equals(MaterialNameKey.Name(item.Name), name, StringComparison.Ordinal)
                || item.NetPrice is not { } basePrice)
                continue;

            var rawUnitKey = MaterialNameKey.Unit(rawUnit);
            var baseUnit = MaterialNameKey.Unit(item.Unit);
            // An entry whose units cannot be converted, or whose factor is not positive, is
            // skipped rather than treated as a mismatch.
            if (!TenderUnitConvert.TryFactor(rawUnitKey, baseUnit, out var factor) || factor <= 0) continue;
            // Lokalny wiersz → jednostka bazowa wspólnego cennika.
            var normalizedValue = decimal.Round(value / factor, 4, MidpointRounding.AwayFromZero);
            var normalizedBase = decimal.Round(basePrice, 4, MidpointRounding.AwayFromZero);
            // If TryFactor yields 1000, a local value of 2500 becomes 2.5000 and matches a base
            // net price of 2.5.
            if (normalizedValue == normalizedBase) return true;
        }

        return false;
    }

    /// <summary>
    /// Null or whitespace text is treated as not identifying. This helper is also used by
    /// UserContributionAnonymity for string values in the payload.
    /// </summary>
    internal static bool LooksIdentifying(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var folded = KnrSearchText.Fold(text);
        // Matching happens on folded text, so an address sign or the .cysator file extension is caught
        // whatever its case.
        if (folded.Contains('@', StringComparison.Ordinal) || folded.Contains(".cysator", StringComparison.Ordinal))
            return true;
        // Every non-digit character in the folded text resets the count. Only an unbroken run of
        // ten or more digits is flagged, and the method returns as soon as the tenth digit is
        // reached.
        var digits = 0;
        foreach (var ch in folded)
        {
            if (char.IsDigit(ch))
            {
                digits++;
                if (digits >= 10) return true;
            }
            else
            {
                digits = 0;
            }
        }

        return false;
    }

    private static int EncodingUtf8Length(string text) => System.Text.Encoding.UTF8.GetByteCount(text);
}

/// <summary>Checks a payload against the allowed top-level fields and forbidden keys.</summary>
public static class UserContributionAnonymity
{
    /// <summary>
    /// These keys are compared ignoring case at every nesting level. This means a key called "name"
    /// anywhere in the payload is rejected, while "name_normalized" is allowed.
    /// </summary>
    private static readonly string[] ForbiddenKeys =
    {
        "file_name", "filename", "source_file_name", "nip", "investor", "inwestor",
        "address", "adres", "email", "name", "contracting_authority", "notice_url", "ocid",
    };

    /// <summary>
    /// Returns false with a Polish message when the text is not JSON, is not an object, has a
    /// top-level key outside the allowed set, or contains forbidden content.
    /// </summary>
    public static bool TryAccept(string? payloadJson, out string error)
    {
        error = string.Empty;
        JsonNode? root;
        try
        {
            // Malformed JSON throws JsonException, which is caught below and turned into a
            // refusal.
            root = JsonNode.Parse(payloadJson!);
        }
        catch (System.Text.Json.JsonException)
        {
            error = "Paczka wkładu nie jest JSON.";
            return false;
        }

        if (root is not JsonObject body)
        {
            error = "Paczka wkładu musi być obiektem.";
            return false;
        }

        // The allowed set is matched exactly and is case-sensitive, unlike the forbidden-key scan.
        foreach (var key in body.Select(pair => pair.Key))
        {
            // Whitelist (jedyne dozwolone pola), nie denylist.
            if (key is not ("contributor_id" or "voivodeship" or "observed_on" or "locality"
                or "prices" or "norms" or "rates"))
            {
                error = "Paczka zawiera pole spoza umowy anonimizacji.";
                return false;
            }
        }

        // The scan starts with no parent key, so only strings directly under contributor_id get
        // the id-format rule.
        if (ContainsForbidden(body, parentKey: null))
        {
            error = "Paczka zawiera dane, których nie wolno wysłać (nazwa pliku, NIP, adres albo e-mail).";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Walks the whole tree and returns true at the first forbidden key or identifying string.
    /// Array items inherit the key of the array that holds them.
    /// </summary>
    private static bool ContainsForbidden(JsonNode node, string? parentKey = null)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach (var pair in obj)
                {
                    // Keys are checked before values, so a forbidden key is rejected whatever its
                    // value is.
                    if (ForbiddenKeys.Contains(pair.Key, StringComparer.OrdinalIgnoreCase)) return true;
                    if (pair.Value is not null && ContainsForbidden(pair.Value, pair.Key)) return true;
                }

                return false;
            case JsonArray array:
                foreach (var item in array)
                {
                    // Null array items are skipped.
                    if (item is not null && ContainsForbidden(item, parentKey)) return true;
                }

                return false;
            case JsonValue value when value.TryGetValue<string>(out var text):
                // Id wkładu sprawdzany jest formatem, nie blokadą ciągu 10 cyfr.
                if (string.Equals(parentKey, "contributor_id", StringComparison.Ordinal))
                    return !UserContributionIds.IsValid(text);
                // Any other string, such as a unit or a normalized name inside a row, is rejected
                // when LooksIdentifying flags it.
                return UserContributionBuilder.LooksIdentifying(text);
            // Values that are not strings, such as the numeric prices and percents, reach this
            // case and pass.
            default:
                return false;
        }
    }
}
