/*
 * Reads and saves the Gemini API key in a gemini.key file under the user's application-data
 * folder. On Windows it is protected with DPAPI; elsewhere a separate protector is used, chosen
 * once when the type initializes.
 */
namespace Cysator.Desktop.PriceDraft;

public static class GeminiKeyStore
{
    private static readonly ISecretProtector Protector = OperatingSystem.IsWindows()
        ? new DpapiSecretProtector()
        : new UnsupportedSecretProtector();

    public static string Path =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "KosztownyTajski", "gemini.key");
    public static string? Read() => ProtectedKeyFile.Read(Path, Protector);
    public static void Save(string key) => ProtectedKeyFile.Save(Path, key, Protector);
}
