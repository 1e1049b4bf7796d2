/*
 * Boolean checks that event handlers call before using fields bound from XAML; a handler proceeds
 * only when assignment has finished and its own field is non-null.
 */
namespace Cysator.Desktop;

/// <summary>
/// Null-safety for XAML-named fields at event-handler sites.
/// </summary>
internal static class XamlNamedFieldGuard
{
    public static bool CanHandle(bool xamlNamedFieldsAssigned, object? namedField)
        => xamlNamedFieldsAssigned && namedField is not null;

    public static bool AllAssigned(params object?[] fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        foreach (var field in fields)
        {
            if (field is null) return false;
        }
        return true;
    }

    public static bool IsL2Mode(int? selectedIndex) => selectedIndex == 1;
}
