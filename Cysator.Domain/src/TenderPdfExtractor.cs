using System;
using System.Collections.Generic;
using System.Linq;

namespace Cysator.Domain;

/// <summary>
/// Słowo PDF z pozycją. X = lewa krawędź, Y = linia bazowa, Page zaczyna od 0.
/// </summary>
public readonly record struct TenderPdfWord(string Text, double X, double Y, int Page);

/// <summary>
/// Wynik ekstrakcji dokumentu: wiersze jako propozycje, poziom cen i stawka robocizny
/// wykryte z tekstu, znacznik skanu bez warstwy tekstu.
/// </summary>
public sealed class TenderExtractResult
{
    public TenderExtractResult(
        IReadOnlyList<TenderExtractedRow> rows,
        string? priceLevel = null,
        decimal? laborRate = null,
        string? declaredSource = null,
        bool scanned = false,
        string? failureReason = null)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Rows are copied into an array, so the result does not follow later changes to the
        // caller's list.
        Rows = rows.ToArray();
        PriceLevel = priceLevel;
        LaborRate = laborRate;
        DeclaredSource = declaredSource;
        // Scanned marks a document with no text layer, so an empty row list can then come with no
        // FailureReason.
        Scanned = scanned;
        FailureReason = failureReason;
    }

    public IReadOnlyList<TenderExtractedRow> Rows { get; }

    public string? PriceLevel { get; }

    public decimal? LaborRate { get; }

    public string? DeclaredSource { get; }

    public bool Scanned { get; }

    public string? FailureReason { get; }
}
