/*
 * Defines the immutable BDL models: a variable with an id, a required non-blank name and an
 * optional unit, and one yearly series point. GusBdlCatalog creates both, and GusBdlLookup
 * consumes them.
 */
namespace Cysator.Domain;

public sealed class GusBdlVariable
{
    public GusBdlVariable(int id, string name, string? unit)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        Id = id;
        Name = name;
        Unit = unit;
    }

    public int Id { get; }

    public string Name { get; }

    public string? Unit { get; }
}

public sealed class GusBdlSeriesPoint
{
    /// <summary>
    /// Year and value are stored as parsed, and no range checks apply.
    /// </summary>
    public GusBdlSeriesPoint(int year, decimal value, DateTimeOffset? producedAt)
    {
        Year = year;
        Value = value;
        ProducedAt = producedAt;
    }

    public int Year { get; }

    public decimal Value { get; }

    /// <summary>Value timestamp when GUS publishes `lastUpdate` for the point.</summary>
    public DateTimeOffset? ProducedAt { get; }
}
