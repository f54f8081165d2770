using SkiaSharp;

namespace VeltaVex.Core;

/// <summary>
/// What a decoder hands the converter: the pixels plus the metadata blocks to carry over. A
/// display-oriented image has had its container's rotation applied already, so the converter
/// must not turn it again by the EXIF orientation.
/// </summary>
public sealed class DecodedImage(SKBitmap bitmap, byte[]? exif, byte[]? xmp, bool hasAlpha, bool displayOriented = false) : IDisposable
{
    public SKBitmap Bitmap { get; } = bitmap;
    public byte[]? Exif { get; } = exif;
    public byte[]? Xmp { get; } = xmp;
    public bool HasAlpha { get; } = hasAlpha;
    public bool DisplayOriented { get; } = displayOriented;

    public void Dispose() => Bitmap.Dispose();
}
