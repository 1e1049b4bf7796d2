/*
 * Constants for the update feed: bucket name, object prefix and a base URL whose last segment
 * equals ObjectPrefix.
 */
namespace Cysator.Desktop.Updates;

/// <summary>Stały publiczny adres kanału aktualizacji.</summary>
public static class AppUpdateFeed
{
    public const string BucketName = "kt-releases";
    public const string ObjectPrefix = "win";

    public const string BaseUrl =
        "https://releases.example/win";
}
