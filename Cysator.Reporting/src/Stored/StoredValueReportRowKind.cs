namespace Cysator.Reporting.Stored;

/// <summary>Kind of an estimate body line.</summary>
public enum StoredValueReportRowKind
{
    /// <summary>Element line; four cells empty.</summary>
    Element = 0,

    /// <summary>Ordinary position; source code undisplayed until the resolver.</summary>
    Position = 1,

    /// <summary>KNR resource at 0.01 quantity.</summary>
    Resource = 2,

    /// <summary>Dział subtotal line.</summary>
    Subtotal = 3,
}
