namespace Cysator.Tests;

/// <summary>A fresh, empty folder under the system temp folder, so no test touches the user's app-data folders.</summary>
internal static class TestDirectory
{
    public static string Create() =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cysator-test-" + Guid.NewGuid().ToString("N"))).FullName;
}
