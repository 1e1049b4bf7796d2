/*
 * Reads and saves the API key in a file under the user's application data folder. ProtectedKeyFile
 * does the file work, using DPAPI protection on Windows and an unsupported protector on other
 * systems.
 */
namespace Cysator.Desktop.PriceDraft;

public static class XaiKeyStore
{
    private static readonly ISecretProtector Protector = System.OperatingSystem.IsWindows() ? new DpapiSecretProtector() : new UnsupportedSecretProtector();

    public static string Path =>  System.IO.Path.Combine( System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),  "KosztownyTajski",  "xai.key");

    public static string Read()     => ProtectedKeyFile.Read(Path, Protector);

    public static void Save(string key)    => ProtectedKeyFile.Save(Path, key, Protector);
}
