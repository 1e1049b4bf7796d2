namespace Cysator.Desktop.Licensing;

/// <summary>
/// Result of a user-triggered licensing action (activate / refresh /
/// deactivate) as it crosses from the modal to the shell.
/// </summary>
public sealed class LicenseActionResult
{
    private LicenseActionResult(bool succeeded, string message)
    {
        Succeeded = succeeded;
        // Normalises null to empty so ToString and UI bindings never see a null Message.
        Message = message ?? string.Empty;
    }

    public bool    Succeeded { get; }
    public string  Message   { get; }

    public static LicenseActionResult Ok(string message) => new(true, message);
    public static LicenseActionResult Fail(string message) => new(false, message);

    /// <summary>
    /// Prefixes the outcome so a logged result reads as OK or error without checking Succeeded.
    /// </summary>
    public override string ToString() =>
        (Succeeded ? "OK: " : "BŁĄD: ") + Message;
}
