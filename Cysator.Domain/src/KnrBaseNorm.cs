/*
 * Works out the base norm of one R/M/S resource input, given the position's KRN and a multiplier
 * for the resource type. Resolve reads slot 0 and the last present slot of the split Nz vector
 * through ReadSlot. A slot yields a value when it parsed, or when its raw text holds an operator
 * that TryEvaluate accepts. The Result records where the value came from, keeps the raw text even
 * when no value was found, and says whether a multiplier was in effect.
 */
namespace Cysator.Domain;

/// Norma podstawowa nakladu R/M/S.
/// Bez krotnosci bierze norme z pierwszej kolumny, a gdy jej brak - z ostatniej wypelnionej. Z krotnoscia preferuje ostatnia wypelniona kolumne, inaczej dzieli norme przez iloczyn krotnosci.
public static class KnrBaseNorm
{
    public readonly record struct Result(decimal? Value, string? Raw, KnrNormOrigin Origin, bool HasMultiplier);
    public static Result Resolve(CysatorReadonlyResourceInput input, CysatorStoredNumberField krn, decimal typeMultiplier)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(krn);

        var norms = input.Nz.WithWhitespaceSplit(3);
        var totalNormValue = ReadSlot(norms, 0, out var totalNormRaw, out var normOrigin);
        var lastPresentIndex = LastPresentIndex(norms);
        decimal? lastSlot = null;
        string? lastRaw = null;
        // The last slot is read only when it is not slot 0, so a vector with only its first slot
        // present leaves lastSlot null. A slot counted as present can still yield null if its text
        // neither parsed nor evaluated.
        if (lastPresentIndex > 0)
        {
            lastSlot = ReadSlot(norms, lastPresentIndex, out lastRaw, out var _);
        }

        // A KRN that is unparsed, has no value or is zero counts as 1, so it never zeroes or
        // divides the norm.
        var krnValue = krn.Status is CysatorStoredParseStatus.Parsed && krn.Value is { } parsedKrn && parsedKrn != 0
            ? parsedKrn
            : 1m;
        var typeFactor = typeMultiplier == 0m ? 1m : typeMultiplier;
        // Both factors are non-zero here, so the norm is only touched when at least one of them
        // differs from 1.
        var hasMultiplier = krnValue != 1m || typeFactor != 1m;

        if (!hasMultiplier)
        {
            return totalNormValue is { } totalNorm
                ? new Result(totalNorm, totalNormRaw, normOrigin, false)
                : lastSlot is { } directBase
                    ? new Result(directBase, lastRaw, KnrNormOrigin.CatalogColumn, false)
                    : new Result(null, totalNormRaw ?? lastRaw, KnrNormOrigin.Missing, false);
        }

        if (lastSlot is { } lastColumnNorm)
        {
            return new Result(lastColumnNorm, lastRaw, KnrNormOrigin.CatalogColumn, true);
        }

        if (totalNormValue is { } total)
        {
            var denominator = krnValue * typeFactor;
            // The product can still be 1, for example KRN 2 with type factor 0.5, and then total
            // is kept unchanged. With total 10, KRN 4 and factor 1, the result is 10 / 4 = 2.5; 1
            // / 3 rounds to 0.333333.
            return denominator is 0m or 1m
                ? new Result(total, totalNormRaw, KnrNormOrigin.MarkedWithMultiplier, true)
                : new Result(decimal.Round(total / denominator, 6, MidpointRounding.AwayFromZero), totalNormRaw, KnrNormOrigin.DividedFromMultiplier, true);
        }

        // Reached when neither slot 0 nor the last column gave a number; the raw text of slot 0
        // may still be carried.
        return new Result(null, totalNormRaw, KnrNormOrigin.MarkedWithMultiplier, true);
    }
    /// <summary>
    /// Scans from the end for the first slot whose status is neither Missing nor Empty, and returns
    /// -1 when there is none.
    /// </summary>
    private static int LastPresentIndex(CysatorStoredNumberVector vector)
    {
        for (var index = vector.Numbers.Count - 1; index >= 0; index--)
        {
            if (vector.Numbers[index].Status is not (CysatorStoredParseStatus.Missing or CysatorStoredParseStatus.Empty))
            {
                return index;
            }
        }
        return -1;
    }

    private static decimal? ReadSlot(
        CysatorStoredNumberVector vector,
        int index,
        out string? raw,
        out KnrNormOrigin origin
    )
    {
        // Resets both outs first, so an index out of range reports Missing with null raw.
        raw = null;
        origin = KnrNormOrigin.Missing;
        if (index < 0 || index >= vector.Numbers.Count)
        {
            return null;
        }

        var field = vector.Numbers[index];
        raw = field.Raw;
        if (field.Status == CysatorStoredParseStatus.Parsed && field.Value is { } value)
        {
            origin = KnrNormOrigin.Parsed;
            return value;
        }

        if (
            !string.IsNullOrWhiteSpace(field.Raw)
            && LooksLikeExpression(field.Raw)
            && CysatorSafeArithmeticExpression.TryEvaluate(field.Raw, out var expression)
        )
        {
            origin = KnrNormOrigin.Expression;
            return expression;
        }

        return null;
    }

    /// <summary>
    /// Only these five characters mark text for evaluation; a minus sign alone does not, so text
    /// such as "5-2" is not evaluated here.
    /// </summary>
    private static bool LooksLikeExpression(string raw)
    {
        foreach (var character in raw)
        {
            if (character is '+' or '*' or '/' or '(' or ')')
            {
                return true;
            }
        }
        return false;
    }
}
