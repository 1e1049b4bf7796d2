/*
 * Embeds CYSATOR bytes after a PDF and recovers them. Append writes the PDF, an LF, the marker
 * line, the decimal payload length and an LF, followed by the payload. TryExtract tries each
 * occurrence of the marker line. It accepts one only when TryReadTail finds digits, an LF, and
 * exactly that many bytes up to the end of the file. Tying each match to the file end rejects
 * marker text that appears earlier inside the PDF or the payload.
 */
using System.Globalization;
using System.Text;

namespace Cysator.Import.Cysator;

/// <summary>Frozen appended-payload contract for carrying CYSATOR bytes after a PDF document.</summary>
public static class CysatorPdfPayload
{
    /// <summary>Frozen v1 record marker text exactly as appended after the original PDF bytes.</summary>
    public const string MarkerText = "%%KT-CYSATOR-1";

    /// <summary>
    /// Includes the trailing LF, so a match requires the marker to fill a whole line.
    /// </summary>
    private static readonly byte[] Marker = Encoding.ASCII.GetBytes(MarkerText + "\n");

    public static bool LooksLikePdf(ReadOnlySpan<byte> file)
    {
        return file.Length >= 5 &&
               file[0] == (byte)'%' && file[1] == (byte)'P' && file[2] == (byte)'D' &&
               file[3] == (byte)'F' && file[4] == (byte)'-';
    }

    /// <summary>PDF + LF + marker line + CYSATOR(windows-1250) ASCII byte length + LF + exact CYSATOR bytes.</summary>
    public static byte[] Append(ReadOnlySpan<byte> pdf, ReadOnlySpan<byte> cysator)
    {
        // Invariant culture keeps the length as plain ASCII digits; for a 1234-byte payload the
        // tail is LF, marker, LF, '1234', LF and then the 1234 bytes.
        var lenText = Encoding.ASCII.GetBytes(cysator.Length.ToString(CultureInfo.InvariantCulture));
        // The two +1 terms are the LF before the marker and the LF after the length digits.
        var output = new byte[pdf.Length + 1 + Marker.Length + lenText.Length + 1 + cysator.Length];
        var offset = 0;
        pdf.CopyTo(output.AsSpan(offset));
        offset += pdf.Length;
        output[offset++] = (byte)'\n';
        Marker.CopyTo(output.AsSpan(offset));
        offset += Marker.Length;
        lenText.CopyTo(output.AsSpan(offset));
        offset += lenText.Length;
        output[offset++] = (byte)'\n';
        cysator.CopyTo(output.AsSpan(offset));
        return output;
    }

    /// <summary>Scans for the last-valid marker whose declared length exactly equals the tail byte count.</summary>
    public static bool TryExtract(ReadOnlySpan<byte> file, out byte[] cysator)
    {
        // On failure the out value is an empty array rather than null.
        cysator = [];
        var found = false;
        var from = 0;
        while (from < file.Length)
        {
            var relative = file[from..].IndexOf(Marker);
            if (relative < 0)
            {
                break;
            }

            var markerStart = from + relative;
            if (TryReadTail(file, markerStart + Marker.Length, out var candidate))
            {
                cysator = candidate;
                found = true;
            }

            // Moves one byte past the match start, so overlapping and later markers are also
            // tried; a later valid match replaces an earlier one.
            from = markerStart + 1;
        }

        return found;
    }

    private static bool TryReadTail(ReadOnlySpan<byte> file, int lengthStart, out byte[] cysator)
    {
        cysator = [];
        var pos = lengthStart;
        // At least one digit must follow the marker line directly.
        if (pos >= file.Length || file[pos] is < (byte)'0' or > (byte)'9')
        {
            return false;
        }

        var value = 0;
        var digits = 0;
        while (pos < file.Length && file[pos] is >= (byte)'0' and <= (byte)'9')
        {
            // The nine-digit cap keeps the value at most 999,999,999, below int.MaxValue, so the
            // accumulation cannot overflow.
            if (++digits > 9)
            {
                return false;
            }

            value = (value * 10) + (file[pos] - (byte)'0');
            pos++;
        }

        if (pos >= file.Length || file[pos] != (byte)'\n')
        {
            return false;
        }

        pos++;
        // The declared length must equal the remaining byte count exactly; e.g. with 10 bytes
        // after the LF the digits must read 10, so any bytes appended after the payload make the
        // match fail.
        if (file.Length - pos != value)
        {
            return false;
        }

        cysator = file[pos..].ToArray();
        return true;
    }
}
