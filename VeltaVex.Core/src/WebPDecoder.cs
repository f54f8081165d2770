using SkiaSharp;

namespace VeltaVex.Core;

/// <summary>
/// Decodes WebP through SkiaSharp and takes its EXIF and XMP from the RIFF chunks. Skia does
/// not apply the EXIF orientation, so the converter turns the pixels itself.
/// </summary>
public sealed class WebPDecoder : IImageDecoder
{
    public bool CanDecode(SourceKind kind) => kind == SourceKind.WebP;

    public DecodedImage Decode(string path, SourceKind kind)
    {
        var file = File.ReadAllBytes(path);
        var bounds = SKBitmap.DecodeBounds(file);
        // Unpremultiplied BGRA keeps translucent colours exact for the PNG encoder.
        var bitmap = SKBitmap.Decode(file, new SKImageInfo(bounds.Width, bounds.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul))
            ?? throw new InvalidDataException("This WebP could not be decoded");
        var riff = WebPRiff.Read(file);
        return new DecodedImage(bitmap, riff.Exif, riff.Xmp, hasAlpha: riff.DeclaresAlpha);
    }
}
