using Cysator.Licensing;

namespace Cysator.Desktop.Licensing;

/// <summary>
/// The desktop shell's reaction to a license state, expressed as plain
/// values so the rule can be pinned by a headless test.
///
/// The banner distinguishes expired from demo so the user knows whether
/// to renew or buy.
/// </summary>
public sealed class LicenseChromePlan
{
    private LicenseChromePlan(LicenseState state, string bannerText)
    {
        State = state;
        BannerText = bannerText;
    }

    public LicenseState State { get; }

    /// <summary>Sticky banner text; empty when nothing should show.</summary>
    public string BannerText { get; }

    /// <summary>
    /// OfflineOk has banner text but ShowBanner is false for it, so the text only shows where a
    /// caller ignores ShowBanner.
    /// </summary>
    public bool ShowBanner => State is LicenseState.Expired or LicenseState.Demo;

    /// <summary>
    /// The catalog workspace tabs (materiały / stawki RMS / narzuty) are
    /// hidden from navigation.
    /// </summary>
    public bool ShowCatalogWorkspaces => false;

    public bool Allows(Feature feature)
        => FeatureGate.Allows(State, feature);

    /// <summary>
    /// Gating rules live entirely in FeatureGate; this plan only binds them to the captured state.
    /// </summary>
    public string Refusal(Feature feature)
        => FeatureGate.RefusalMessage(State, feature);

    public static LicenseChromePlan From(LicenseState state)
    {
        // Any state not listed maps to an empty banner.
        return new LicenseChromePlan(state, state switch
        {
            LicenseState.Demo      => "Wersja demo — kup licencję",
            LicenseState.Expired   => "Licencja wygasła albo minął czas offline — tryb tylko odczyt.",
            LicenseState.OfflineOk => "Praca offline (licencja ważna jeszcze kilka dni).",
            _                      => string.Empty,
        });
    }
}
