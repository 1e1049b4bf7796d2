namespace Cysator.Desktop;

public static class ProductBranding
{
    public const string DisplayName = "KT Kosztorysy";
    public const string DataFolderName = "KosztownyTajski";
    /// <summary>
    /// avares URIs resolve against the assembly named in the host part, so renaming the Cysator.Desktop
    /// assembly breaks this icon path.
    /// </summary>
    public const string WindowIconPath = "avares://Cysator.Desktop/Assets/kt.ico";

    public const string MainWindowTitle =
        "KT - Kosztowny Tajski - Pieruńskie tworzenie wycen/kosztorysu z zestawienia/przedmiaru robót";
}
