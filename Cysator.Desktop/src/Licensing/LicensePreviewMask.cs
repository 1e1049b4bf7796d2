/*
 * Prepares a stored-estimate grid and its totals for display under a license state. Apply walks
 * each root depth-first and numbers Position rows with one counter shared across the whole tree,
 * so the policy decides per position whether money is blanked. Each row may be edited only when
 * the state allows entering estimates and the row itself can be edited. ApplyTotals swaps every
 * monetary column for a dash when totals are hidden.
 */
using Cysator.Desktop.ImportViewer;
using Cysator.Licensing;

namespace Cysator.Desktop.Licensing;

/// <summary>
/// Demo preview projection for the stored-estimate tree: positions for which
/// <see cref="DemoPreviewPolicy.HidesMonetary"/> holds show monetary values as "—".
/// Demo also hides grand totals.
/// </summary>
public static class LicensePreviewMask
{
    private const string LockedMonetaryText = "—";

    public static IReadOnlyList<StoredEstimateGridRow> Apply(
        IReadOnlyList<StoredEstimateGridRow> roots,
        LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(roots);
        var allowEdit = FeatureGate.Allows(state, Feature.EnterEstimate);
        // Passed by ref through every root, so numbering carries on between subtrees: two roots
        // with 3 and 2 positions get ordinals 0–2 and then 3–4.
        var positionOrdinal = 0;
        // ToArray runs the masking once, in order; enumerating lazily again would keep advancing
        // the counter.
        return roots
            .Select(root => MaskNode(root, state, allowEdit, ref positionOrdinal))
            .ToArray();
    }

    /// <summary>Demo-only: keeps labels, blanks monetary fields.</summary>
    public static IReadOnlyList<StoredTotalDisplayRow> ApplyTotals(
        IReadOnlyList<StoredTotalDisplayRow> totals,
        LicenseState state)
    {
        ArgumentNullException.ThrowIfNull(totals);
        if (!DemoPreviewPolicy.HidesTotals(state))
        {
            // The same list instance comes back untouched.
            return totals;
        }

        return totals
            .Select(row => new StoredTotalDisplayRow(
                row.Scope,
                row.Label,
                row.Key,
                LockedMonetaryText,
                row.SourceLabel,
                LockedMonetaryText,
                LockedMonetaryText,
                LockedMonetaryText,
                LockedMonetaryText,
                LockedMonetaryText,
                LockedMonetaryText))
            .ToArray();
    }

    private static StoredEstimateGridRow MaskNode(
        StoredEstimateGridRow row,
        LicenseState state,
        bool allowEdit,
        ref int positionOrdinal)
    {
        var masked = false;
        if (row.Kind == StoredEstimateRowKind.Position)
        {
            // The counter is read before it is incremented, so the first position is 0. Other row
            // kinds are never masked and do not move the counter.
            masked = DemoPreviewPolicy.HidesMonetary(state, positionOrdinal);
            positionOrdinal++;
        }

        // Leaf rows keep their own Children list; only rows that have children get a new array.
        IReadOnlyList<StoredEstimateGridRow> children = row.Children;
        if (row.Children.Count > 0)
        {
            var mapped = new StoredEstimateGridRow[row.Children.Count];
            for (var i = 0; i < row.Children.Count; i++)
            {
                mapped[i] = MaskNode(row.Children[i], state, allowEdit, ref positionOrdinal);
            }

            children = mapped;
        }

        return row.WithLicenseMask(masked, allowEdit && row.CanEdit, children);
    }
}
