using System.Globalization;

namespace Cysator.Desktop.Updates;

/// <summary>The manifest key carrying the exact UTC <c>released_at</c> timestamp in Velopack notes.</summary>
public static class UpdateEntitlement
{
    public const string ReleasedAtPrefix = "released-at:";

    /// <summary>
    /// Reads the exact UTC <c>released_at</c> timestamp from Velopack release notes. Missing or
    /// malformed values stay unknown.
    /// </summary>
    public static DateTimeOffset? TryReadReleasedAt(string? notesMarkdown)
    {
        if (string.IsNullOrWhiteSpace(notesMarkdown)) return null;
        // Splitting on '\n' and trimming '\r' accepts both LF and CRLF notes. The prefix match is
        // case-sensitive, and leading spaces before it are allowed.
        foreach (var rawLine in notesMarkdown.Split('\n'))
        {
            var line = rawLine.Trim().TrimEnd('\r');
            if (!line.StartsWith(ReleasedAtPrefix, StringComparison.Ordinal)) continue;
            // Only the first matching line counts. If it fails to parse, the result is null, and
            // later lines with the prefix are ignored.
            return DateTimeOffset.TryParse(
                line[ReleasedAtPrefix.Length..].Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var exact)
                    ? exact
                    : null;
        }
        return null;
    }

    /// <summary>
    /// Without an update period the update may be applied. Otherwise the release date must be known
    /// and must not be later than the end of the period; the comparison is exact.
    /// </summary>
    public static UpdateApplyDecision Decide(
        DateTimeOffset? updatesUntil,
        string? notesMarkdown,
        string version)
    {
        ArgumentNullException.ThrowIfNull(version);
        var releasedAt = TryReadReleasedAt(notesMarkdown);
        // Without an update period the release date is not required; it is still returned when
        // present.
        if (updatesUntil is null)
            return new(
                CanApply: true,
                Block: UpdateApplyBlock.None,
                ReleasedAt: releasedAt,
                Message: AppUpdateCopy.Available(version));
        // With a period set, an unknown release date blocks the update instead of letting it
        // through.
        if (releasedAt is null)
            return new(
                CanApply: false,
                Block: UpdateApplyBlock.MissingReleaseDate,
                ReleasedAt: null,
                Message: AppUpdateCopy.MissingReleaseDate((DateTimeOffset)updatesUntil));
        // A release at exactly the end of the period is allowed. Offsets are honoured, so
        // "2024-06-30T23:00:00+00:00" against an end of "2024-07-01T00:00:00+01:00" is the same
        // instant and passes.
        if (releasedAt.Value > updatesUntil.Value)
            return new(
                CanApply: false,
                Block: UpdateApplyBlock.PeriodEnded,
                ReleasedAt: releasedAt,
                Message: AppUpdateCopy.PeriodEnded((DateTimeOffset)updatesUntil, releasedAt.Value));
        return new(
            CanApply: true,
            Block: UpdateApplyBlock.None,
            ReleasedAt: releasedAt,
            Message: AppUpdateCopy.Available(version));
    }
}
