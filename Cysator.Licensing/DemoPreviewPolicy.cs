namespace Cysator.Licensing;

/// <summary>
/// How much of an opened estimate the demo shows: the first positions keep their amounts, later
/// positions and all totals show only labels.
/// </summary>
public static class DemoPreviewPolicy
{
    /// <summary>Positions (counted from 0, depth-first) whose amounts the demo still shows.</summary>
    private const int FreePositionCount = 3;

    public static bool HidesTotals(LicenseState state) => state == LicenseState.Demo;

    public static bool HidesMonetary(LicenseState state, int positionOrdinal) =>
        state == LicenseState.Demo && positionOrdinal >= FreePositionCount;
}
