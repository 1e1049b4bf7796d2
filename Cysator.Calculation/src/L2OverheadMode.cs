/*
 * Two values only; DzialForNetZero and CrossOnlyNoDzial alias UnitCosts and FromTotals.
 */
namespace Cysator.Calculation;

public enum L2OverheadMode
{
    UnitCosts,
    FromTotals,
    DzialForNetZero = UnitCosts,
    CrossOnlyNoDzial = FromTotals
}
