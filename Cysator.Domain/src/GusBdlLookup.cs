/*
 * Fetches construction price and construction wage data from BDL through the transport and turns
 * them into a valorization record. It also returns settings holding the resolved variable ids.
 * Steps run in order: resolve the price variable, resolve the wage variable, fetch the price
 * series, then fetch the wage series. The first failure returns false with an error, a null record
 * and the unchanged settings.
 */
namespace Cysator.Domain;

/// <summary>
/// Synchronous GUS BDL valorisation lookup via injected transport. Does not touch
/// <c>PriceListSettings</c> persistence or UI.
/// </summary>
public static class GusBdlLookup
{
    public static bool TryValorization(
        IGusBdlTransport transport,
        PriceListSettings settings,
        PriceListQuarter current,
        DateTimeOffset fetchedAt,
        out GusValorizationRecord? record,
        out PriceListSettings updatedSettings,
        out string? error)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(current);

        record = null;
        updatedSettings = settings;
        error = null;

        // The search text carries diacritics, while picking relies on the folded needles in
        // GusBdlCatalog. An id remembered in settings is preferred when the search results contain
        // it.
        if (!TryResolveVariable(transport, settings.ConstructionPriceVariableId,
                "wskaźnik cen produkcji budowlano-montażowej", GusBdlCatalog.PickConstructionPrice,
                out var priceVariable, out error))
        {
            return false;
        }

        if (!TryResolveVariable(transport, settings.ConstructionWageVariableId,
                "przeciętne wynagrodzenie budownictwo", GusBdlCatalog.PickConstructionWage,
                out var wageVariable, out error))
        {
            return false;
        }

        var currentYear = current.Year;
        var previousYear = current.Previous().Year;
        // When the previous quarter falls in the current year, the fetch starts one year earlier
        // anyway, and the base values reuse the current-year values. Otherwise the fetch starts at
        // the previous quarter's year.
        var wageFallbackToSameYearForBase = previousYear == currentYear;
        var fromYear = wageFallbackToSameYearForBase ? currentYear - 1 : previousYear;
        // A successful TryResolveVariable always sets its variable, which is why the
        // null-forgiving operator holds here.
        if (!TrySeries(transport, priceVariable!.Id, fromYear, currentYear, out var pricePoints, out error)
            || !TrySeries(transport, wageVariable!.Id, fromYear, currentYear, out var wagePoints, out error))
        {
            return false;
        }

        // Max over nullable values skips nulls, so producedAt is null only when no point carries
        // lastUpdate.
        var producedAt = pricePoints.Concat(wagePoints)
            .Select(p => p.ProducedAt)
            .Where(d => d is not null)
            .Max();
        // The note combines the fetch time, the latest production time and both variable names
        // joined by " / ".
        var sourceNote = PriceListValorization.FormatSourceNote(
            fetchedAt,
            producedAt,
            priceVariable.Name + " / " + wageVariable.Name);

        // ValueForYear falls back to the latest earlier year. A current value may therefore come
        // from an older year, or be null if no point is at or before the year.
        var wageCurrent = GusBdlCatalog.ValueForYear(wagePoints, currentYear);
        var priceCurrent = GusBdlCatalog.ValueForYear(pricePoints, currentYear);
        // when the preceding quarter lies in the same year, the base equals the current value
        var wageBase = wageFallbackToSameYearForBase
            ? wageCurrent
            : GusBdlCatalog.ValueForYear(wagePoints, previousYear);
        var priceBase = wageFallbackToSameYearForBase
            ? priceCurrent
            : GusBdlCatalog.ValueForYear(pricePoints, previousYear);

        record = new GusValorizationRecord(
            wageBase,
            wageCurrent,
            priceBase,
            priceCurrent,
            sourceNote,
            fetchedAt,
            producedAt);

        // Labor and API key settings are carried over, and the resolved ids are stored so the next
        // call can reuse them.
        updatedSettings = new PriceListSettings(
            settings.LaborHoursPerMonth,
            settings.LaborCostFactor,
            settings.GusApiKey,
            priceVariable.Id,
            wageVariable.Id);
        return true;
    }

    /// <summary>
    /// A search request is always made, even when an id is known. The known id is used only if it
    /// appears among the returned rows; otherwise the pick function chooses. A transport failure
    /// reason takes precedence over the fallback message.
    /// </summary>
    private static bool TryResolveVariable(
        IGusBdlTransport transport,
        int? knownId,
        string search,
        Func<IEnumerable<GusBdlVariable>, GusBdlVariable?> pick,
        out GusBdlVariable? variable,
        out string? error)
    {
        variable = null;
        error = null;
        var search_result = transport.Get(GusBdlQueries.VariablesPath, GusBdlQueries.SearchVariables(search));
        if (!search_result.Succeeded || search_result.Json is null)
        {
            error = search_result.FailureReason ?? "GUS BDL: brak odpowiedzi wyszukiwania.";
            return false;
        }

        var catalog = GusBdlCatalog.ParseVariables(search_result.Json);
        if (knownId is int id)
        {
            var known = catalog.FirstOrDefault(v => v.Id == id);
            if (known is not null)
            {
                variable = known;
                return true;
            }
        }

        var pickedVariable = pick(catalog);
        if (pickedVariable is null)
        {
            error = "GUS BDL: nie znaleziono zmiennej dla „" + search + "”.";
            return false;
        }

        variable = pickedVariable;
        return true;
    }

    /// <summary>
    /// Fails on a transport failure, a missing body, or a series that parses to zero points.
    /// </summary>
    private static bool TrySeries(
        IGusBdlTransport transport,
        int variableId,
        int fromYear,
        int toYear,
        out IReadOnlyList<GusBdlSeriesPoint> points,
        out string? error)
    {
        points = Array.Empty<GusBdlSeriesPoint>();
        error = null;
        var series_result = transport.Get(
            GusBdlQueries.DataPath(variableId),
            GusBdlQueries.SeriesYears(fromYear, toYear));
        if (!series_result.Succeeded || series_result.Json is null)
        {
            error = series_result.FailureReason ?? "GUS BDL: brak szeregu.";
            return false;
        }

        points = GusBdlCatalog.ParseSeries(series_result.Json);
        if (points.Count == 0)
        {
            error = "GUS BDL: szereg pusty dla zmiennej " + variableId + ".";
            return false;
        }

        return true;
    }
}
