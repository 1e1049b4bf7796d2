// STAND-IN for the Windows Runtime APIs that Cysator.Desktop/src/Tender/PrzedmiarWindowsScan.cs calls
// (Windows.Media.Ocr, Windows.Data.Pdf, Windows.Graphics.Imaging, Windows.Storage.Streams, Windows.Globalization).
// They exist only on Windows. This stand-in declares the members that file calls and reports that no OCR
// engine is available on this machine (as on Windows without an OCR language), so the bill quote takes its
// no-OCR path. The members after the engine check are never reached; they refuse with PlatformNotSupportedException.
namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}

namespace Windows.Media.Ocr
{
    using Windows.Globalization;
    using Windows.Graphics.Imaging;

    public sealed class OcrEngine
    {
        private OcrEngine() { }

        /// <summary>No OCR language is installed here: there is no engine for any language.</summary>
        public static OcrEngine? TryCreateFromLanguage(Language language) => null;

        /// <summary>No OCR language is installed here: there is no engine for the user's languages.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() => null;

        public Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => throw WindowsRuntime.Missing();
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; } = [];
    }

    public sealed class OcrLine
    {
        public string Text { get; } = string.Empty;
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        public void Seek(ulong position) => throw WindowsRuntime.Missing();

        public void Dispose() { }
    }

    public sealed class DataWriter(InMemoryRandomAccessStream stream)
    {
        public InMemoryRandomAccessStream Stream { get; } = stream;

        public void WriteBytes(byte[] value) => throw WindowsRuntime.Missing();

        public Task<uint> StoreAsync() => throw WindowsRuntime.Missing();

        public InMemoryRandomAccessStream DetachStream() => throw WindowsRuntime.Missing();
    }
}

namespace Windows.UI
{
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Storage.Streams;

    public sealed class PdfDocument
    {
        private PdfDocument() { }

        public uint PageCount { get; }

        public static Task<PdfDocument> LoadFromStreamAsync(InMemoryRandomAccessStream stream) => throw WindowsRuntime.Missing();

        public PdfPage GetPage(uint index) => throw WindowsRuntime.Missing();
    }

    public sealed class PdfPage : IDisposable
    {
        private PdfPage() { }

        public Task RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options) => throw WindowsRuntime.Missing();

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }

        public Windows.UI.Color BackgroundColor { get; set; }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Storage.Streams;

    public enum BitmapPixelFormat { Unknown, Bgra8 }

    public enum BitmapAlphaMode { Premultiplied, Straight, Ignore }

    public sealed class BitmapDecoder
    {
        private BitmapDecoder() { }

        public static Task<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream) => throw WindowsRuntime.Missing();

        public Task<SoftwareBitmap> GetSoftwareBitmapAsync() => throw WindowsRuntime.Missing();
    }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap() { }

        public BitmapPixelFormat BitmapPixelFormat { get; }

        public static SoftwareBitmap Convert(SoftwareBitmap source, BitmapPixelFormat format, BitmapAlphaMode alpha) => throw WindowsRuntime.Missing();

        public void Dispose() { }
    }
}

namespace Windows
{
    internal static class WindowsRuntime
    {
        public static PlatformNotSupportedException Missing() => new("Windows Runtime is not available on this machine.");
    }
}
