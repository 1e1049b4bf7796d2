using Cysator.Licensing;

namespace Cysator.Tests.Licensing;

public class FeatureGateTests
{
    [Theory]
    // feature, Demo, Expired, OfflineOk, Active, Sealed
    [InlineData(Feature.ImportCysator, true, true, true, true, false)]
    [InlineData(Feature.OpenDocument, false, true, true, true, false)]
    [InlineData(Feature.SaveDocument, false, false, true, true, false)]
    [InlineData(Feature.EnterEstimate, false, false, true, true, false)]
    [InlineData(Feature.CalculateEstimate, false, false, true, true, false)]
    [InlineData(Feature.ExportPdf, false, false, true, true, false)]
    [InlineData(Feature.PriceList, false, false, true, true, false)]
    public void Gate_answers_per_state_and_explains_refusals(Feature feature, bool demo, bool expired, bool offlineOk, bool active, bool isSealed)
    {
        var expected = new Dictionary<LicenseState, bool>
        {
            [LicenseState.Demo] = demo,
            [LicenseState.Expired] = expired,
            [LicenseState.OfflineOk] = offlineOk,
            [LicenseState.Active] = active,
            [LicenseState.Sealed] = isSealed,
        };
        foreach (var (state, allowed) in expected)
        {
            Assert.Equal(allowed, FeatureGate.Allows(state, feature));
            Assert.Equal(allowed, FeatureGate.RefusalMessage(state, feature).Length == 0);
        }
    }

    [Fact]
    public void Demo_preview_masks_money_after_free_positions_and_hides_totals()
    {
        Assert.False(DemoPreviewPolicy.HidesMonetary(LicenseState.Demo, 2));
        Assert.True(DemoPreviewPolicy.HidesMonetary(LicenseState.Demo, 3));
        Assert.False(DemoPreviewPolicy.HidesMonetary(LicenseState.OfflineOk, 3));
        Assert.True(DemoPreviewPolicy.HidesTotals(LicenseState.Demo));
        Assert.False(DemoPreviewPolicy.HidesTotals(LicenseState.Active));
    }
}
