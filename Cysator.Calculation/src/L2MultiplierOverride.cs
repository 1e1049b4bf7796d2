/*
 * Optional labor, material and equipment multipliers; the default struct value leaves all three
 * null.
 */
namespace Cysator.Calculation;

public readonly struct L2MultiplierOverride
{
    public L2MultiplierOverride(decimal? labor, decimal? material, decimal? equipment)
    {
        Labor = labor;
        Material = material;
        Equipment = equipment;
    }

    public decimal? Labor { get; }

    public decimal? Material { get; }

    public decimal? Equipment { get; }
}
