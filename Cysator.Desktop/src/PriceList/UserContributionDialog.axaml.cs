/*
 * Shows a window where the user sets contribution consent and region, reviews a preview of rows,
 * and picks which ones to send. The constructor fills the controls from the consent and preview.
 * Each action button calls CloseWith, which gathers the chosen keys and the control states into
 * Result and then closes the window.
 */
using System.Globalization;
using Cysator.Domain;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace Cysator.Desktop.PriceList;

public partial class UserContributionDialog : Window
{
    private readonly List<UserContributionRowView> _rows;

    /// <summary>
    /// Chains to the main constructor with consent off, an empty preview and nothing pending.
    /// </summary>
    public UserContributionDialog()
        : this(
            UserContributionConsent.Off,
            EmptyPreview(),
            "Brak kosztorysu.",
            pendingCount: 0)
    {
    }

    public UserContributionDialog(
        UserContributionConsent consent,
        UserContributionBuildResult preview,
        string status,
        int pendingCount)
    {
        InitializeComponent();
        ConsentBox.IsChecked = consent.IsActive;
        // A blank first entry allows no voivodeship to be chosen. A null consent value selects it
        // on the next line.
        VoivodeshipBox.ItemsSource = (new[] { "" })
            .Concat(TenderRegionCodes.AllVoivodeshipNames)
            .ToArray();
        VoivodeshipBox.SelectedItem = consent.Voivodeship ?? "";
        LocalityBox.Text = consent.Locality ?? string.Empty;
        StatusText.Text = status + (pendingCount > 0
            ? $" W kolejce: {pendingCount}."
            : string.Empty);
        // A row starts selected only if it is both eligible and suggested. Any kind other than
        // norm or rate is labelled as a price. Values keep up to four decimals, so 2.123456 shows
        // as "2.1235".
        _rows = preview.Rows.Select(row => new UserContributionRowView
        {
            Key = row.Key,
            Selected = row.Eligible && row.Suggested,
            KindLabel = row.Kind switch
            {
                "norm" => "norma KT",
                "rate" => "stawka",
                _ => "cena"
            },
            Label = row.Label,
            Unit = row.Unit,
            ValueText = row.Value.ToString("0.####", CultureInfo.InvariantCulture),
            Reason = row.Reason,
            Eligible = row.Eligible
        }).ToList();
        PreviewGrid.ItemsSource = _rows;
        // This note goes after the pending-count text.
        if (preview.SkippedPublisherNorms > 0)
            StatusText.Text += $" Pominięte nakłady katalogów wydawców: {preview.SkippedPublisherNorms}.";
    }

    public UserContributionDialogResult? Result { get; private set; }

    private static UserContributionBuildResult EmptyPreview() => new(
        consentActive: false,
        refusal: null,
        rows: [],
        payloadJson: null,
        skippedPublisherNorms: 0,
        omittedByLimit: 0);

    private void OnSaveConsentClick(object? sender, RoutedEventArgs e) => CloseWith(true, false, false);
    private void OnRevokeClick(object? sender, RoutedEventArgs e) => CloseWith(false, true, false);
    private void OnSendClick(object? sender, RoutedEventArgs e) => CloseWith(true, false, true);
    /// <summary>
    /// Closes without setting Result, so the caller sees null.
    /// </summary>
    private void OnCloseClick(object? sender, RoutedEventArgs e) => Close();

    private void CloseWith(bool save, bool revoke, bool send)
    {
        // Ineligible rows are left out even if marked Selected. The ordinal set drops duplicate
        // keys.
        var keys = _rows
            .Where(row => row.Eligible && row.Selected)
            .Select(row => row.Key)
            .ToHashSet(StringComparer.Ordinal);
        // Revoking forces Enabled to false whatever the checkbox shows. The blank entry yields ""
        // here, not null.
        Result = new UserContributionDialogResult
        {
            SaveConsent = save,
            Revoke = revoke,
            Send = send,
            Enabled = ConsentBox.IsChecked == true && !revoke,
            Voivodeship = VoivodeshipBox.SelectedItem as string,
            Locality = LocalityBox.Text,
            SelectedKeys = keys
        };
        Close();
    }
}
