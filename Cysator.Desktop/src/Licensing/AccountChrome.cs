/*
 * Builds the account header text: a sign-in prompt when signed out, otherwise the trimmed email,
 * or a generic label when the email is blank.
 */
namespace Cysator.Desktop.Licensing;

public static class AccountChrome
{
    public static string Header(bool signedIn, string? email)
    {
        if (!signedIn)
        {
            return "Zaloguj się";
        }

        return string.IsNullOrWhiteSpace(email) ? "Konto" : email.Trim();
    }

    public static bool ShowSignInForm(bool signedIn) => !signedIn;
}
