using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using SkiaSharp;
using VeltaVex.Core;

namespace VeltaVex.App;

/// <summary>
/// The last resort for HEIC and AVIF: the decoders Windows installs from the Store, read through
/// WPF. Without them the file is reported as needing a codec, with the message that names what to
/// install.
/// </summary>
public sealed class WindowsCodecDecoder : IImageDecoder
{
    public bool CanDecode(SourceKind kind) => kind is SourceKind.Heif or SourceKind.Avif;

    public DecodedImage Decode(string path, SourceKind kind)
    {
        var status = Codecs.Probe();
        if (!(kind == SourceKind.Heif ? status.Heic : status.Avif))
            throw new CodecMissingException(Codecs.MissingMessage(kind));

        BitmapSource frame;
        try
        {
            using var stream = File.OpenRead(path);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            frame = new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0);
        }
        // A broken file fails that file rather than the whole batch.
        catch (Exception e) when (e is FileFormatException or COMException)
        {
            throw new InvalidDataException(e.Message, e);
        }

        var bitmap = new SKBitmap(new SKImageInfo(frame.PixelWidth, frame.PixelHeight, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        frame.CopyPixels(Int32Rect.Empty, bitmap.GetPixels(), bitmap.ByteCount, bitmap.RowBytes);
        var metadata = IsoBmff.Read(path);
        // Windows applies the container's rotation while decoding.
        return new DecodedImage(bitmap, metadata.Exif, metadata.Xmp, hasAlpha: true, displayOriented: true);
    }
}
