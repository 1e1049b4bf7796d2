/*
 * Turns a library position and its resources into read-only rows of ready-made strings for the
 * list and resource grids. Every value is computed once in the constructor, and counts and numbers
 * use pl-PL formatting. Positions and resources map directly to rows, and the row keeps the
 * position itself for later use.
 */
using Cysator.Domain;

namespace Cysator.Desktop.KnrLibrary;

/// <summary>Wiersz siatki katalog pozycji biblioteki KNR (ekran listowy w GUI).</summary>
public sealed class KnrLibraryGridRow
{
    public KnrLibraryGridRow(KnrLibraryPosition position)
    {
        // Missing catalog or table column becomes an empty string, so the grid never shows null.
        ArgumentNullException.ThrowIfNull(position);
        Position = position;
        BasisCode = position.BasisCode;
        CatalogKind = position.CatalogKind;
        Catalog = position.Catalog ?? string.Empty;
        TableColumn = position.TableColumn ?? string.Empty;
        Description = position.Description;
        Unit = position.Unit;
        OccurrenceCount = position.OccurrenceCount.ToString(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
        // Source file names are de-duplicated without regard to case and joined with commas. For
        // example, "a.cysator", "A.CYSATOR" and "b.cysator" give "a.cysator, b.cysator", keeping
        // the first spelling seen.
        Sources = string.Join(", ", position.Sources.Select(s => s.FileName).Distinct(StringComparer.OrdinalIgnoreCase));
        // The KT check comes first, so a manual position that is also a KT norm shows the KT
        // label.
        Origin = KtNormCatalog.IsKtPosition(position.BasisCode, position.Publisher) ? "norma KT – do kalibracji" : position.IsManual ? "ręczne" : "z CYSATOR";
        ResourceCount = position.Resources.Count.ToString(System.Globalization.CultureInfo.GetCultureInfo("pl-PL"));
    }

    public KnrLibraryPosition Position { get; }
    public string BasisCode { get; }
    public string CatalogKind { get; }
    public string Catalog { get; }
    public string TableColumn { get; }
    public string Description { get; }
    public string Unit { get; }
    public string OccurrenceCount { get; }
    public string Sources { get; }
    public string Origin { get; }
    public string ResourceCount { get; }
}

/// <summary>Wiersz siatki zasobów wybranej pozycji – każdy osobny (bez zbiorczego „3/75").</summary>
public sealed class KnrLibraryResourceRow
{
    public KnrLibraryResourceRow(KnrLibraryResource resource)
    {
        ArgumentNullException.ThrowIfNull(resource);
        var ci = System.Globalization.CultureInfo.GetCultureInfo("pl-PL");
        Type = resource.Type;
        Name = resource.Name;
        Unit = resource.Unit;
        // The "0.######" format keeps up to six decimals, drops trailing zeros and uses a comma,
        // so 1.5 gives "1,5". A missing norm shows a dash.
        BaseNorm = resource.BaseNorm?.ToString("0.######", ci) ?? "—";
        BaseNormRaw = resource.BaseNormRaw ?? string.Empty;
        Origin = FormatOrigin(resource);
        // The price always shows two decimals, so 12.3 gives "12,30".
        ReferencePrice = resource.ReferencePrice?.ToString("0.00", ci) ?? "—";
        PriceSource = resource.PriceSource ?? string.Empty;
    }

    public string Type { get; }
    public string Name { get; }
    public string Unit { get; }
    public string BaseNorm { get; }
    public string BaseNormRaw { get; }
    public string Origin { get; }
    public string ReferencePrice { get; }
    public string PriceSource { get; }

    private static string FormatOrigin(KnrLibraryResource resource)
    {
        // A missing norm whose raw text is the placeholder shows that placeholder instead of the
        // generic "brak".
        if (resource.NormOrigin == KnrNormOrigin.Missing
            && string.Equals(resource.BaseNormRaw, "do uzupełnienia", StringComparison.Ordinal))
        {
            return "do uzupełnienia";
        }

        var label = resource.NormOrigin switch
        {
            KnrNormOrigin.Parsed => "z pliku",
            KnrNormOrigin.Expression => "wzór",
            KnrNormOrigin.CatalogColumn => "kolumna katalogowa",
            KnrNormOrigin.DividedFromMultiplier => "podzielona z mnożnika",
            KnrNormOrigin.MarkedWithMultiplier => "z mnożnikiem",
            KnrNormOrigin.Manual => "ręczna",
            _ => "brak",
        };

        // The multiplier suffix is added only when the label does not already mention it. For
        // example, Parsed with a multiplier gives "z pliku (z mnożnikiem)".
        return !resource.HasMultiplier || resource.NormOrigin == KnrNormOrigin.MarkedWithMultiplier
            ? label
            : label + " (z mnożnikiem)";
    }
}
