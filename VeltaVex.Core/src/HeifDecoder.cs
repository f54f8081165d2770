using System.Runtime.InteropServices;
using SkiaSharp;

namespace VeltaVex.Core;

/// <summary>
/// Decodes HEIF/HEIC through libheif and takes its EXIF and XMP from the container items.
/// libheif applies irot/imir itself, so the result is already display-oriented.
/// </summary>
public sealed class HeifDecoder : IImageDecoder
{
    /// <summary>
    /// Decoding is offered only when libheif can be loaded.
    /// </summary>
    public bool CanDecode(SourceKind kind) => kind == SourceKind.Heif && LibHeif.IsAvailable;

    public DecodedImage Decode(string path, SourceKind kind)
    {
        var file = File.ReadAllBytes(path);
        var frame = LibHeif.Decode(file);
        var bitmap = new SKBitmap(new SKImageInfo(frame.Width, frame.Height, SKColorType.Rgba8888,
            frame.Premultiplied ? SKAlphaType.Premul : SKAlphaType.Unpremul));
        // The frame is tightly packed, as is a new bitmap of the same width.
        Marshal.Copy(frame.Rgba, 0, bitmap.GetPixels(), frame.Rgba.Length);
        var metadata = IsoBmff.Read(file);
        return new DecodedImage(bitmap, metadata.Exif, metadata.Xmp, frame.HasAlpha, displayOriented: true);
    }
}
