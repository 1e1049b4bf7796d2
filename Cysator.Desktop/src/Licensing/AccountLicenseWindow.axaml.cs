/*
 * Gives the user a window for managing a licence account: signing in, signing up, signing out,
 * opening the password-reset page, and activating or deactivating this computer's seat. The
 * sign-in, sign-up, sign-out, activate and deactivate handlers all go through RunActionAsync. It
 * marks the window busy, runs the session call on a thread-pool thread, then back on the UI thread
 * runs the optional success step, rebuilds every field from the session through Bind and shows a
 * coloured result. The shared _busy flag blocks overlapping actions and drives which controls are
 * enabled.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Cysator.Licensing;
using Cysator.Reporting;

using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.Interactivity;
using global::Avalonia.Media;
using global::Avalonia.Threading;

namespace Cysator.Desktop.Licensing;

/// <summary>
/// Konto licencji: logowanie e-mail+hasło, wylogowanie, aktywacja i dezaktywacja stanowiska. Operacje
/// wykonywane są poza wątkiem UI — okno nie zamraża się przy aktywacji/dezaktywacji ani logowaniu.
/// </summary>
public partial class AccountLicenseWindow : Window
{
    readonly LicenseSession _session;
    /// <summary>
    /// Set by ShowBusy and cleared once a result is applied. While it is true, RunActionAsync and
    /// the reset-password handler return at once.
    /// </summary>
    bool _busy;

	/// <summary>Dla testów UI — sesja demo bez konta.</summary>
	public AccountLicenseWindow()
		: this(LicenseSession.ForTests(LicenseState.Demo)) { }

	/// <summary>Okno konta na podstawie aktualnej sesji licencji.</summary>
	public AccountLicenseWindow(LicenseSession session)
	{
		// InitializeComponent must run before Bind, because Bind writes to the controls it
		// creates.
		_session = session ?? throw new ArgumentNullException(nameof(session));
		InitializeComponent();
		Bind();
	}

    /// <summary>Tekst komunikatu o wyniku ostatniej operacji (widoczny do testów).</summary>
    public string LastMessage => StatusText.Text!;

    /// <summary>Czy trwa operacja (przyciski wyłączone).</summary>
    public bool IsBusy => _busy;

    static readonly IBrush InfoBackground = Brush.Parse("#EEF1F6");
    static readonly IBrush InfoBorder = Brush.Parse("#1F2A44");
    static readonly IBrush OkBackground = Brush.Parse("#E8F5EC");
    static readonly IBrush OkBorder = Brush.Parse("#2E7D32");
    static readonly IBrush OkForeground = Brush.Parse("#1B5E20");
    static readonly IBrush ErrorBackground = Brush.Parse("#FDECEA");
    static readonly IBrush ErrorBorder = Brush.Parse("#C62828");
    static readonly IBrush ErrorForeground = Brush.Parse("#8E1B1B");

	void Bind()
	{
		LicenseStateText.Text = _session.StatusText;
		SignedInEmailText.Text = _session.Email ?? string.Empty;
		LicenseIdText.Text = ReportLicenseMark.Line(_session.Snapshot.Payload?.LicenseId)
			?? "Numer licencji pojawi się po aktywacji stanowiska.";

		// The email box is filled only when it is blank, so a refresh after a failed attempt keeps
		// what the user typed. A null session email leaves the box as it was.
		if (string.IsNullOrWhiteSpace(EmailBox.Text))
			EmailBox.Text = _session.Email ?? EmailBox.Text;

		// For example, with no seats and 1 of 3 transfers used, this shows the "no active seats"
		// text ending in 1/3.
		SeatsText.Text = _session.Seats.Count == 0
			? $"Brak aktywnych stanowisk. Limit przeniesień w roku: {_session.TransfersUsedThisYear}/{_session.TransfersLimit}."
			: $"Aktywne stanowiska: {_session.Seats.Count}. Przeniesienia w roku: {_session.TransfersUsedThisYear}/{_session.TransfersLimit}.";
		SeatsList.ItemsSource = _session.Seats.Select(s => s.Label).ToArray();

		ApplyButtonStates();
	}

    void ApplyButtonStates()
    {
        var signedIn = _session.HasAccessToken;
        var canSignIn = AccountChrome.ShowSignInForm(signedIn);
        SignedInPanel.IsVisible = signedIn;
        EmailLabel.IsVisible = canSignIn;
        EmailBox.IsVisible = canSignIn;
        PasswordLabel.IsVisible = canSignIn;
        PasswordBox.IsVisible = canSignIn;
        SignInButton.IsVisible = canSignIn;
        SignUpButton.IsVisible = canSignIn;
        ForgotPasswordButton.IsVisible = canSignIn;
        SignOutButton.IsVisible = signedIn;
        SignInButton.IsEnabled = !_busy && canSignIn;
        SignUpButton.IsEnabled = !_busy && canSignIn;
        ForgotPasswordButton.IsEnabled = !_busy && canSignIn;
        EmailBox.IsEnabled = !_busy && canSignIn;
        PasswordBox.IsEnabled = !_busy && canSignIn;
        SignOutButton.IsEnabled = !_busy && signedIn;
        ActivateButton.IsEnabled = !_busy && signedIn;
        // Deactivation also requires the current snapshot to allow work, not just a signed-in
        // account.
        DeactivateButton.IsEnabled = !_busy && signedIn && _session.Snapshot.AllowsWork;
    }

    void ShowBusy(string text)
    {
        _busy = true;
        StatusBorder.IsVisible = true;
        StatusBorder.Background = InfoBackground;
        StatusBorder.BorderBrush = InfoBorder;
        StatusText.Foreground = InfoBorder;
        StatusText.Text = text;
        BusyBar.IsVisible = true;
        Cursor = new Cursor(StandardCursorType.Wait);
        ApplyButtonStates();
    }

    void ShowResult(LicenseActionResult result)
    {
        // This clears the busy flag but does not refresh the buttons, so ApplyResult calls
        // ApplyButtonStates afterwards.
        _busy = false;
        BusyBar.IsVisible = false;
        Cursor = Cursor.Default;
        StatusBorder.IsVisible = true;
        StatusBorder.Background = result.Succeeded ? OkBackground : ErrorBackground;
        StatusBorder.BorderBrush = result.Succeeded ? OkBorder : ErrorBorder;
        StatusText.Foreground = result.Succeeded ? OkForeground : ErrorForeground;
        StatusText.Text = result.Message;
    }

    /// <summary>
    /// Wykonuje czynność (logowanie/wylogowanie/aktywacja/dezaktywacja) poza wątkiem UI i pokazuje wynik.
    /// </summary>
    internal async Task RunActionAsync(string busyText, Func<Task<LicenseActionResult>> action, Action? afterSuccess = null)
    {
        // A second click while an action is running is ignored rather than queued.
        if (_busy) return;
        ShowBusy(busyText);

        LicenseActionResult result;
        try
        {
            // Task.Run keeps the network call off the UI thread. Any exception becomes a failed
            // result, so the window always leaves the busy state.
            result = await Task.Run(action);
        }
        catch (Exception ex)
        {
            result = LicenseActionResult.Fail($"Nieoczekiwany błąd: {ex.Message}");
        }

		void ApplyResult()
		{
			try
			{
				// The success step, such as clearing the password, runs before Bind so the
				// refreshed view reflects it.
				if (result.Succeeded) afterSuccess?.Invoke();
				// Odśwież cały widok (stan licencji, stanowiska, liczba przeniesień).
				_busy = false;
				Bind();
			}
			catch (Exception ex)
			{
				// A refresh error turns even a successful action into a red failure. The original
				// message is kept, followed by the refresh error in parentheses.
				result = LicenseActionResult.Fail($"{result.Message} (Błąd odświeżania okna: {ex.Message})");
			}
			ShowResult(result);
			// Re-applied after ShowResult so the buttons reflect the cleared busy flag.
			ApplyButtonStates();
		}

		// If the await resumed off the UI thread, the update is marshalled back, since controls
		// may only be touched there.
		if (Dispatcher.UIThread.CheckAccess()) ApplyResult();
		else await Dispatcher.UIThread.InvokeAsync(ApplyResult);
	}

	async void OnSignInClick(object? sender, RoutedEventArgs e)
	{
		// The text is read on the UI thread before the lambda runs inside Task.Run, where controls
		// must not be accessed.
		var email = EmailBox.Text ?? "";
		var password = PasswordBox.Text ?? "";
		await RunActionAsync("Logowanie i aktywacja licencji…",
			() => _session.SignInAsync(email, password), () => PasswordBox.Text = "");
	}

	async void OnSignUpClick(object? sender, RoutedEventArgs e)
	{
		var email = EmailBox.Text ?? "";
		var password = PasswordBox.Text ?? "";
		await RunActionAsync("Tworzenie konta…",
			() => _session.SignUpAsync(email, password), () => PasswordBox.Text = "");
    }

    void OnForgotPasswordClick(object? sender, RoutedEventArgs e)
    {
        if (_busy) return;
        try
        {
            // UseShellExecute lets the operating system open the URL in the default browser. A
            // failure to launch is shown as an error result.
            Process.Start(new ProcessStartInfo { FileName = _session.ForgotPasswordUrl, UseShellExecute = true });
            ShowResult(LicenseActionResult.Ok("Otwarto stronę resetu hasła w przeglądarce."));
        }
        catch (Exception ex)
        {
            ShowResult(LicenseActionResult.Fail($"Nie udało się otworzyć przeglądarki: {ex.Message}"));
        }
    }

	async void OnSignOutClick(object? sender, RoutedEventArgs e)
	{
		// SignOutAsync yields no result, so the lambda wraps its completion in a success message.
		await RunActionAsync("Wylogowywanie…",
			async () => { await _session.SignOutAsync(); return LicenseActionResult.Ok("Wylogowano. Aplikacja działa w wersji demo."); },
			() => PasswordBox.Text = "");
	}

	async void OnActivateClick(object? sender, RoutedEventArgs e)
	{
		await RunActionAsync("Aktywacja stanowiska…", () => _session.ActivateAsync());
	}

	async void OnDeactivateClick(object? sender, RoutedEventArgs e)
	{
		await RunActionAsync("Dezaktywacja stanowiska…", () => _session.DeactivateThisComputerAsync());
	}

	void OnCloseClick(object? sender, RoutedEventArgs e) => Close();
}
