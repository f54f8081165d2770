using System.IO;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace VeltaVex.Core;

/// <summary>
/// Decodes AVIF through libdav1d (if it is present on the system) and the container
/// reader in this project. The file has the same structure as HEIC - HEVC replaced by
/// AV1 - so the same still-image constraints apply: the primary item must be a plain
/// AV1 image or a grid of such images. Anything else is reported rather than misread.
/// </summary>
public sealed class AvifDecoder : IImageDecoder
{
    /// <summary>
    /// Decoding is offered only when the dav1d library can be loaded.
    /// </summary>
    public bool CanDecode(SourceKind kind) => kind == SourceKind.Avif && Dav1d.IsAvailable;

    public DecodedImage Decode(string path, SourceKind kind)
    {
        var file = AvifFile.Read(File.ReadAllBytes(path));
        var item = file.Primary;
        // The item type is checked before any pixel decoding, so unsupported files fail early.
        if (item.Type != "av01" && item.Type != "grid")
            throw new NotSupportedException(
                $"The primary item of this AVIF is '{item.Type}', which this version cannot decode");

        // images with more than 8 bits per sample are converted to 8 bits per channel too
        SKBitmap image = DecodeColour(file, item);
        // Alpha is applied after the colour decode and changes that bitmap in place.
        var alpha = file.AlphaFor(item.Id);
        try
        {
            if (alpha != null)
                ApplyAlpha(image, DecodeAlpha(file, alpha), alpha.Premultiplied);
        }
        catch
        {
            // A failed or mismatched alpha plane releases the colour bitmap, which nothing else holds.
            image.Dispose();
            throw;
        }
        return new DecodedImage(Transform(image, item), file.Exif, file.Xmp, hasAlpha: true, displayOriented: true);
    }

    // --- decoding ---------------------------------------------------------------

    /// <summary>Decodes the colour part of an item (a single tile or a grid), in BGRA.</summary>
    private static SKBitmap DecodeColour(AvifFile file, AvifFile.Item item)
    {
        // Grid tiles go back through this method, so every tile is decoded the same way as a
        // single image.
        if (item.Type == "grid")
            return ComposeGrid(file, item, tile => DecodeColour(file, tile));
        var frame = Dav1d.Decode(AvifFile.Obus(item));
        return YuvToBgra(frame, item.Nclx);
    }

    /// <summary>
    /// Decodes an alpha plane: an item whose image decodes as a monochrome picture of the
    /// same size. The value becomes the alpha of the colour image.
    /// </summary>
    private static SKBitmap DecodeAlpha(AvifFile file, AvifFile.Item item)
    {
        if (item.Type == "grid")
            return ComposeGrid(file, item, tile => DecodeAlpha(file, tile));
        return GrayToBgra(Dav1d.Decode(AvifFile.Obus(item)), item.Nclx);
    }

    /// <summary>
    /// Decodes every tile and places it at its position. The composed size is the size of
    /// the decoded tiles; the ImageGrid dimensions say how much of it is real image, the
    /// rest is padding when the grid does not divide the image evenly.
    /// </summary>
    private static SKBitmap ComposeGrid(AvifFile file, AvifFile.Item grid, Func<AvifFile.Item, SKBitmap> decodeTile)
    {
        var description = AvifFile.ReadGrid(grid.Payload ?? throw new InvalidDataException("AVIF grid without a description"));
        // The tile count is checked before any decoding, so a malformed grid fails without doing
        // any work.
        if (grid.Tiles.Count != description.Rows * description.Columns)
            throw new InvalidDataException(
                $"AVIF grid expects {description.Rows * description.Columns} tiles, found {grid.Tiles.Count}");

        SKBitmap? canvas = null;
        int tileWidth = 0, tileHeight = 0;
        try
        {
            for (int i = 0; i < grid.Tiles.Count; i++)
            {
                if (!file.Items.TryGetValue(grid.Tiles[i], out var tileItem))
                    throw new InvalidDataException("AVIF grid refers to a missing tile");
                using SKBitmap tile = decodeTile(tileItem);
                if (canvas == null)
                {
                    tileWidth = tile.Width;
                    tileHeight = tile.Height;
                    // The canvas size comes from the first decoded tile, and every later tile is
                    // placed on that same pitch.
                    canvas = new SKBitmap(new SKImageInfo(tileWidth * description.Columns,
                        tileHeight * description.Rows, SKColorType.Bgra8888, SKAlphaType.Unpremul));
                }
                using var g = new SKCanvas(canvas);
                // Tiles are laid out row-major: with 3 columns, tile 5 goes to column 2, row 1.
                g.DrawBitmap(tile, (i % description.Columns) * tileWidth, (i / description.Columns) * tileHeight,
                    new SKSamplingOptions(SKFilterMode.Nearest), null);
            }
            if (canvas == null)
                throw new InvalidDataException("AVIF grid without tiles");
            // On an exact fit the canvas itself is returned and no copy is made.
            if (canvas.Width == description.OutputWidth && canvas.Height == description.OutputHeight)
                return canvas;

            // keep only the part that is image; the spare bottom row or right column is padding
            var fitted = new SKBitmap(new SKImageInfo(Math.Min(description.OutputWidth, canvas.Width),
                Math.Min(description.OutputHeight, canvas.Height), SKColorType.Bgra8888, SKAlphaType.Unpremul));
            canvas.ExtractSubset(fitted, new SKRectI(0, 0, fitted.Width, fitted.Height));
            // ExtractSubset shares the canvas pixels. The copy gives a bitmap that owns its
            // pixels, so the canvas can be disposed next.
            var result = fitted.Copy()!;
            fitted.Dispose();
            canvas.Dispose();
            return result;
        }
        catch
        {
            // A partly built canvas is released on failure. Each tile is already released by its
            // using.
            canvas?.Dispose();
            throw;
        }
    }

    // --- YUV ------------------------------------------------------------------

    /// <summary>
    /// Red and blue luma weights of the picked colour-transform coefficients; the green
    /// weight follows from them (Kg = 1 - Kr - Kb).
    /// </summary>
    private static (double Kr, double Kb) Coefficients(int matrix, int primaries) => matrix switch
    {
        1 => (0.2126, 0.0722),                                        // BT.709
        5 or 6 or 7 => (0.299, 0.114),                                // BT.601
        9 or 10 => (0.2627, 0.0593),                                  // BT.2020
        12 or 13 => primaries == 9 ? (0.2627, 0.0593)                 // BT.2020 primaries
            : primaries == 1 ? (0.2126, 0.0722)                       // sRGB / BT.709 primaries
            : (0.299, 0.114),                                         // other primaries fall back to BT.601
        _ => (0.299, 0.114),                                          // unspecified: BT.601
    };

    /// <summary>YUV to BGRA with level scaling and bilinear chroma upsampling.</summary>
    private static unsafe SKBitmap YuvToBgra(Dav1d.Frame f, AvifFile.Nclx? nclx)
    {
        // Values from the nclx property take precedence over those signalled in the AV1 stream.
        int matrix = nclx?.Matrix ?? f.Matrix;
        int primaries = nclx?.Primaries ?? f.Primaries;
        bool fullRange = nclx?.FullRange ?? f.FullRange;

        var bitmap = new SKBitmap(new SKImageInfo(f.Width, f.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        byte* basePtr = (byte*)bitmap.GetPixels();
        int rowBytes = bitmap.RowBytes;
        bool mono = f.Layout == Dav1d.Layout.I400;

        int maxSample = (1 << f.BitDepth) - 1;
        int shift = f.BitDepth - 8;
        double yScale, yOffset, cScale, cCenter;
        if (fullRange)
        {
            yScale = 1.0 / maxSample;
            yOffset = 0;
            cScale = 1.0 / maxSample;
            // Subtraction binds tighter than the shift, so this is 1 << (BitDepth - 1): 128 for
            // 8-bit and 512 for 10-bit samples.
            cCenter = 1 << f.BitDepth - 1;
        }
        else
        {
            // In limited range, luma spans 219 steps starting at 16, scaled by the extra bits. For
            // 10-bit (shift 2) that is 64..940, a span of 876.
            yScale = 1.0 / (219 << shift);
            yOffset = 16 << shift;
            // Limited-range chroma spans 224 steps around the centre, for example 16..240 around
            // 128 at 8 bits.
            cScale = 1.0 / (224 << shift);
            cCenter = 1 << f.BitDepth - 1;
        }

        var (kr, kb) = Coefficients(matrix, primaries);
        double kg = 1.0 - kr - kb;
        // Matrix 0 is the identity (GBR) case. Y holds green, U holds blue and V holds red, so all
        // three are scaled like luma and no chroma centre is subtracted.
        bool identity = matrix == 0 && !mono;

        // I422 halves chroma horizontally only, I420 halves it both ways, and I444 keeps full
        // size. I400 never reads chroma.
        int subX = f.Layout == Dav1d.Layout.I444 ? 0 : 1;
        int subY = f.Layout == Dav1d.Layout.I420 ? 1 : 0;
        int cw = f.ChromaWidth, ch = f.ChromaHeight;

        // chroma row buffers, sampled at the positions of the current luma rows
        var uRow = new float[f.Width];
        var vRow = new float[f.Width];
        for (int y = 0; y < f.Height; y++)
        {
            byte* dst = basePtr + y * rowBytes;
            int ly = y * f.Width;
            if (!mono)
            {
                SampleChromaRow(f.U, cw, ch, subX, subY, y, f.Width, uRow);
                SampleChromaRow(f.V, cw, ch, subX, subY, y, f.Width, vRow);
            }
            for (int x = 0; x < f.Width; x++)
            {
                double r, g, b;
                if (mono)
                {
                    double luma = (f.Y[ly + x] - yOffset) * yScale;
                    r = g = b = luma;
                }
                else if (identity)
                {
                    g = (f.Y[ly + x] - yOffset) * yScale;
                    b = (uRow[x] - yOffset) * yScale;
                    r = (vRow[x] - yOffset) * yScale;
                }
                else
                {
                    double yy = (f.Y[ly + x] - yOffset) * yScale;
                    double cb = (uRow[x] - cCenter) * cScale;
                    double cr = (vRow[x] - cCenter) * cScale;
                    r = yy + 2.0 * (1.0 - kr) * cr;
                    b = yy + 2.0 * (1.0 - kb) * cb;
                    // Luma is Y = Kr*R + Kg*G + Kb*B, so once R and B are known G is recovered
                    // from Y. With BT.709, Kg = 1 - 0.2126 - 0.0722 = 0.7152.
                    g = (yy - kr * r - kb * b) / kg;
                }
                byte* px = dst + x * 4;
                px[0] = To8(b);
                px[1] = To8(g);
                px[2] = To8(r);
                px[3] = 255;
            }
        }
        return bitmap;
    }

    /// <summary>A monochrome frame is a luma-only picture; its value becomes the alpha of the colour image.</summary>
    private static unsafe SKBitmap GrayToBgra(Dav1d.Frame f, AvifFile.Nclx? nclx)
    {
        bool fullRange = nclx?.FullRange ?? f.FullRange;
        int shift = f.BitDepth - 8;
        int maxSample = (1 << f.BitDepth) - 1;
        var bitmap = new SKBitmap(new SKImageInfo(f.Width, f.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        byte* basePtr = (byte*)bitmap.GetPixels();
        for (int y = 0; y < f.Height; y++)
        {
            byte* row = basePtr + y * bitmap.RowBytes;
            for (int x = 0; x < f.Width; x++)
            {
                double a = f.Y[y * f.Width + x];
                // A limited-range alpha sample is stretched like luma, so at 8 bits 16 becomes 0
                // and 235 becomes 255.
                byte v = To8(fullRange ? a / maxSample : (a - (16 << shift)) / (219 << shift));
                byte* px = row + x * 4;
                px[0] = px[1] = px[2] = v;
                px[3] = 255;
            }
        }
        return bitmap;
    }

    /// <summary>Chroma value at the luma row <paramref name="y"/>, linearly interpolated between chroma rows.</summary>
    private static void SampleChromaRow(ushort[] plane, int cw, int ch, int ssx, int ssy, int y, int width, float[] into)
    {
        // chroma sample position of luma row y (chroma centred between luma samples)
        double cy = ssy == 0 ? y : (y - 0.5) / 2.0;
        // For 4:2:0, luma row 0 maps to chroma row -0.25, giving y0 = -1 and fy = 0.75. Both rows
        // then clamp to 0, so the edge repeats. Luma row 3 maps to 1.25 and blends rows 1 and 2 as
        // 0.75/0.25.
        int y0 = (int)Math.Floor(cy);
        float fy = (float)(cy - y0);
        // y1 is taken from the unclamped y0 before y0 itself is clamped, so both stay inside
        // 0..ch-1.
        int y1 = Math.Clamp(y0 + 1, 0, ch - 1);
        y0 = Math.Clamp(y0, 0, ch - 1);
        for (int x = 0; x < width; x++)
        {
            double cx = ssx == 0 ? x : (x - 0.5) / 2.0;
            int x0 = (int)Math.Floor(cx);
            float fx = (float)(cx - x0);
            int x1 = Math.Clamp(x0 + 1, 0, cw - 1);
            x0 = Math.Clamp(x0, 0, cw - 1);
            float top = plane[y0 * cw + x0] * (1 - fx) + plane[y0 * cw + x1] * fx;
            float bottom = plane[y1 * cw + x0] * (1 - fx) + plane[y1 * cw + x1] * fx;
            into[x] = top * (1 - fy) + bottom * fy;
        }
    }

    /// <summary>
    /// Out-of-gamut YUV can produce values below 0 or above 1. They are rounded and clamped into
    /// 0..255 instead of wrapping.
    /// </summary>
    private static byte To8(double v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

    // --- alpha and transformations ----------------------------------------------------

    private static unsafe void ApplyAlpha(SKBitmap colour, SKBitmap alpha, bool premultiplied)
    {
        try
        {
            // A size mismatch throws. The finally block still disposes the alpha bitmap, which
            // this method always owns afterwards.
            if (alpha.Width != colour.Width || alpha.Height != colour.Height)
                throw new InvalidDataException("AVIF alpha plane does not match the image size");
            byte* c = (byte*)colour.GetPixels();
            byte* a = (byte*)alpha.GetPixels();
            for (int y = 0; y < colour.Height; y++)
            {
                byte* crow = c + y * colour.RowBytes;
                byte* arow = a + y * alpha.RowBytes;
                for (int x = 0; x < colour.Width; x++)
                {
                    // The alpha value is read from the blue byte. GrayToBgra writes the same value
                    // into all three colour bytes.
                    byte av = arow[x * 4];
                    byte* px = crow + x * 4;
                    // This undoes premultiplication with integer division; for example, 64 at
                    // alpha 128 becomes 127. Alpha 0 is skipped to avoid dividing by zero, and
                    // alpha 255 would leave the value unchanged.
                    if (premultiplied && av > 0 && av < 255)
                    {
                        px[0] = (byte)Math.Min(255, px[0] * 255 / av);
                        px[1] = (byte)Math.Min(255, px[1] * 255 / av);
                        px[2] = (byte)Math.Min(255, px[2] * 255 / av);
                    }
                    px[3] = av;
                }
            }
        }
        finally
        {
            alpha.Dispose();
        }
    }

    private static SKBitmap Transform(SKBitmap source, AvifFile.Item item)
    {
        SKBitmap current = source;
        // Cropping comes before rotation and mirroring, so the clap values refer to the stored
        // orientation. The crop is centred and then offset: with width 100, a crop of 80 and an
        // offset of 2/1, left = 10 + 2 = 12.
        if (item.Clap is { WidthD: > 0, HeightD: > 0, HorizOffD: > 0, VertOffD: > 0 } clap)
        {
            int width = (int)System.Math.Round((double)clap.WidthN / clap.WidthD);
            int height = (int)System.Math.Round((double)clap.HeightN / clap.HeightD);
            int left = (int)System.Math.Round((current.Width - width) / 2.0 + (double)clap.HorizOffN / clap.HorizOffD);
            int top = (int)System.Math.Round((current.Height - height) / 2.0 + (double)clap.VertOffN / clap.VertOffD);
            // A crop that falls outside the image, or that keeps the full size, is skipped and the
            // bitmap is left as is.
            if (width > 0 && height > 0 && left >= 0 && top >= 0 && left + width <= current.Width && top + height <= current.Height
                && (width != current.Width || height != current.Height))
            {
                var cropped = new SKBitmap(new SKImageInfo(width, height, current.ColorType, current.AlphaType));
                using (var g = new SKCanvas(cropped))
                    g.DrawBitmap(current, -left, -top, new SKSamplingOptions(SKFilterMode.Nearest), null);
                current.Dispose();
                current = cropped;
            }
        }
        switch (item.Rotation)
        {
            case 1:
            case 2:
            case 3:
                {
                    // Rotations 1 and 3 are quarter turns that swap width and height; rotation 2
                    // keeps them.
                    bool swap = item.Rotation != 2;
                    var rotated = new SKBitmap(new SKImageInfo(swap ? current.Height : current.Width,
                        swap ? current.Width : current.Height, current.ColorType, current.AlphaType));
                    using (var g = new SKCanvas(rotated))
                    {
                        g.Clear(SKColors.Transparent);
                        switch (item.Rotation)
                        {
                            // The translation moves the rotated drawing back into the positive
                            // quadrant of the new bitmap.
                            case 1: g.Translate(0, rotated.Height); g.RotateDegrees(-90); break;
                            case 2: g.Translate(rotated.Width, rotated.Height); g.RotateDegrees(180); break;
                            case 3: g.Translate(rotated.Width, 0); g.RotateDegrees(90); break;
                        }
                        g.DrawBitmap(current, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
                    }
                    current.Dispose();
                    current = rotated;
                    break;
                }
        }
        if (item.MirrorAxis is { } axis)
        {
            var mirrored = new SKBitmap(new SKImageInfo(current.Width, current.Height, current.ColorType, current.AlphaType));
            using (var g = new SKCanvas(mirrored))
            {
                g.Clear(SKColors.Transparent);
                // Axis 0 flips top to bottom; any other axis flips left to right.
                if (axis == 0)
                {
                    g.Translate(0, current.Height);
                    g.Scale(1, -1);
                }
                else
                {
                    g.Translate(current.Width, 0);
                    g.Scale(-1, 1);
                }
                g.DrawBitmap(current, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
            }
            current.Dispose();
            current = mirrored;
        }
        return current;
    }
}
