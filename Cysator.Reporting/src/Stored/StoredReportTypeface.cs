/*
 * Picks a typeface for report rendering. It tries a fixed list of font file paths, then several
 * family names, and finally the SkiaSharp default. It records whether it created the typeface, so
 * Dispose frees only typefaces it loaded and leaves the shared default alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SkiaSharp;

namespace Cysator.Reporting.Stored;

internal sealed class StoredReportTypeface : IDisposable
{
    /// <summary>
    /// True when the typeface was created here and must be disposed; false for the shared
    /// SKTypeface.Default.
    /// </summary>
    private readonly bool _owns;

    private StoredReportTypeface(SKTypeface typeface, bool owns)
    {
        Typeface = typeface;
        _owns = owns;
    }

    public SKTypeface Typeface { get; }

    public static StoredReportTypeface Load()
    {
        foreach (string path in Candidates())
        {
            if (File.Exists(path))
            {
                SKTypeface? loaded = SKTypeface.FromFile(path);
                // A file that exists but fails to load gives null, so the loop moves on to the
                // next candidate.
                if (loaded is not null) return new StoredReportTypeface(loaded, owns: true);
            }
        }

        SKTypeface? byName = SKTypeface.FromFamilyName("DejaVu Sans")
            ?? SKTypeface.FromFamilyName("Liberation Sans")
            ?? SKTypeface.FromFamilyName("Noto Sans")
            ?? SKTypeface.FromFamilyName("Segoe UI")
            ?? SKTypeface.FromFamilyName("Arial");
        if (byName is not null) return new StoredReportTypeface(byName, owns: true);

        // Marked as not owned, so Dispose leaves the process-wide default typeface alive.
        return new StoredReportTypeface(SKTypeface.Default, owns: false);
    }

    public void Dispose()
    {
        if (_owns) Typeface.Dispose();
    }

    private static IEnumerable<string> Candidates()
    {
        yield return "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        yield return "/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf";
        yield return "/usr/share/fonts/truetype/noto/NotoSans-Regular.ttf";
        yield return "/usr/share/fonts/liberation/LiberationSans-Regular.ttf";

        // GetFolderPath returns an empty string when the platform has no fonts folder, so the
        // three candidates below are skipped.
        string win = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        if (!string.IsNullOrEmpty(win))
        {
            yield return Path.Combine(win, "segoeui.ttf");
            yield return Path.Combine(win, "arial.ttf");
            yield return Path.Combine(win, "calibri.ttf");
        }
    }
}
