using SkiaSharp;

namespace VeltaVex.Core;

/// <summary>
/// Converts one file at a time into JPEG or PNG; every per-file problem comes back as a FileOutcome
/// instead of an exception.
/// </summary>
public sealed class Converter
{
    private readonly IReadOnlyList<IImageDecoder> _decoders;
    private readonly IRecycler _recycler;

    public Converter(IReadOnlyList<IImageDecoder> decoders, IRecycler recycler)
    {
        _decoders = decoders;
        _recycler = recycler;
        // Leaves one core free so the caller stays responsive; on a single-core machine this is
        // still 1, never 0.
        MaxParallelism = Math.Max(1, Environment.ProcessorCount - 1);
    }

    public int MaxParallelism { get; init; }

    public Task<IReadOnlyList<FileOutcome>> ConvertManyAsync(
        IEnumerable<ScannedInput> inputs, ConversionOptions options, IProgress<FileOutcome>? progress, CancellationToken cancellation) =>
        ConvertManyAsync(inputs, _ => options, progress, cancellation);

    /// <summary>
    /// Converts many files concurrently with one settings set per input (the
    /// common path: each file carries its own format override). Outcomes keep
    /// the input order.
    /// </summary>
    public async Task<IReadOnlyList<FileOutcome>> ConvertManyAsync(
        IEnumerable<ScannedInput> inputs, Func<ScannedInput, ConversionOptions> optionsFor,
        IProgress<FileOutcome>? progress, CancellationToken cancellation)
    {
        // Materialised once so each index maps to a fixed slot in the outcome array.
        var list = inputs.ToList();
        var outcomes = new FileOutcome[list.Count];
        try
        {
            // Each worker writes only its own index, so the array needs no lock and outcomes keep
            // the input order whatever order they finish in.
            await Parallel.ForEachAsync(
                Enumerable.Range(0, list.Count),
                new ParallelOptions { MaxDegreeOfParallelism = MaxParallelism, CancellationToken = cancellation },
                async (i, ct) =>
                {
                    var outcome = await ConvertAsync(list[i].Path, optionsFor(list[i]), ct).ConfigureAwait(false);
                    outcomes[i] = outcome;
                    // Progress reports arrive in completion order, not input order.
                    progress?.Report(outcome);
                }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Partial work is fine; unfinished files are reported as cancelled.
        }
        // After cancellation some slots are still null; every slot is filled so callers never see
        // a null outcome.
        for (var i = 0; i < list.Count; i++)
            outcomes[i] ??= new FileOutcome(
                list[i].Path, list[i].Kind, null, OutcomeStatus.Cancelled, "Cancelled", 0, 0, TimeSpan.Zero);
        return outcomes;
    }

    public Task<FileOutcome> ConvertAsync(string source, ConversionOptions options, CancellationToken cancellation) =>
        Task.Run(() => Convert(source, options, cancellation), cancellation);

    /// <summary>
    /// Converts one file. Never throws: every outcome comes back as a typed
    /// result so a batch keeps going past a single bad file.
    /// </summary>
    public FileOutcome Convert(string source, ConversionOptions options, CancellationToken cancellation = default)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var kind = FormatSniffer.SniffFile(source);
        long inputBytes = 0;
        // The size is only for reporting; an unreadable length stays 0 rather than failing the
        // file.
        try { inputBytes = new FileInfo(source).Length; } catch (IOException) { }

        if (!FormatSniffer.IsConvertible(kind))
            return Outcome(null, OutcomeStatus.Skipped, kind == SourceKind.Unknown
                ? "Not an image this app converts"
                : $"Already a {FormatSniffer.Describe(kind)}", 0);

        // The first decoder in list order that accepts the kind wins, so list order sets priority.
        var decoder = _decoders.FirstOrDefault(d => d.CanDecode(kind));
        if (decoder is null)
            return Outcome(null, OutcomeStatus.CodecMissing,
                $"No decoder for {FormatSniffer.Describe(kind)} on this PC", 0);

        try
        {
            cancellation.ThrowIfCancellationRequested();
            using var decoded = decoder.Decode(source, kind);

            // Decided on the decoded pixels, not the file kind, so an image whose alpha channel is
            // fully opaque can still go to JPEG under Auto.
            var hasTranslucentPixels = HasTranslucentPixels(decoded.Bitmap);

            var format = options.Format == OutputFormat.Auto
                ? (hasTranslucentPixels ? OutputFormat.Png : OutputFormat.Jpeg)
                : options.Format;

            // The skip check uses the primary target name, while the write uses Resolve further
            // down, which may pick a different name.
            var existing = OutputNaming.PrimaryTarget(source, format, options.Mode, options.OutputFolder);
            if (options.SkipIfExists && File.Exists(existing))
                return Outcome(existing, OutcomeStatus.Skipped, "Already converted", 0);

            byte[]? exif = null;
            byte[]? xmp = null;
            if (options.KeepMetadata)
            {
                // Only an EXIF blob that starts with a TIFF header is kept; a
                // bad orientation byte read from anything else would misplace
                // the whole picture.
                var rawExif = decoded.Exif;
                exif = rawExif is not null && Exif.IsTiff(rawExif) ? rawExif : null;
                xmp = decoded.Xmp;
            }

            // The upright copy is always a new bitmap, so disposing it never touches the decoder's
            // bitmap.
            using var upright = Upright(decoded, exif);

            // The pixels carry the rotation now; the orientation tag must not
            // ride along to the output as well.
            if (exif is not null && Exif.GetOrientation(exif) is > 1)
                exif = Exif.WithOrientation(exif, 1);

            // Cancellation is honoured before the final write, never after it.
            cancellation.ThrowIfCancellationRequested();

            var encoded = format == OutputFormat.Png
                ? EncodePng(upright, hasTranslucentPixels)
                : EncodeJpeg(upright, hasTranslucentPixels, options.JpegQuality);
            var artefact = format == OutputFormat.Png
                ? MetadataWriter.Png(encoded, exif, xmp)
                : MetadataWriter.Jpeg(encoded, exif, xmp);

            var target = OutputNaming.Resolve(source, format, options.Mode, options.OutputFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The temp name is hidden, sits in the target folder so the move stays on one volume,
            // and includes the process id so two running instances do not collide.
            var partial = Path.Combine(Path.GetDirectoryName(target)!, $".{Path.GetFileName(target)}.{Environment.ProcessId}.part");
            try
            {
                File.WriteAllBytes(partial, artefact);
                // overwrite: false means an existing target makes the move throw an IOException
                // and the file is reported as failed rather than overwritten.
                File.Move(partial, target, false);
            }
            finally
            {
                // Runs after a failed write or move too, so no partial file is left behind; after
                // a successful move the temp path no longer exists.
                if (File.Exists(partial)) File.Delete(partial);
            }
            // Runs after the move so the dates land on the final file, not on the temp file.
            if (options.KeepTimestamps)
                CopyTimestamps(source, target);
            if (options.Mode == OutputMode.ReplaceOriginal)
            {
                // The converted file is already in place, atomically; a failed
                // trip to the Recycle Bin must not hide that or retry a write
                // that has succeeded.
                try
                {
                    _recycler.Recycle(source);
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    return Outcome(target, OutcomeStatus.Converted,
                        "Converted; the original could not be moved to the Recycle Bin and was kept", artefact.Length);
                }
            }
            return Outcome(target, OutcomeStatus.Converted, null, artefact.Length);
        }
        catch (OperationCanceledException)
        {
            return Outcome(null, OutcomeStatus.Cancelled, "Cancelled", 0);
        }
        catch (CodecMissingException missing)
        {
            return Outcome(null, OutcomeStatus.CodecMissing, missing.Message, 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or
                                       InvalidOperationException or NotSupportedException or ArgumentException)
        {
            return Outcome(null, OutcomeStatus.Failed, ex.Message, 0);
        }

        // Captures the elapsed time when the outcome is built, so skipped and failed files report
        // time up to their exit point.
        FileOutcome Outcome(string? output, OutcomeStatus status, string? message, long outputBytes = 0) =>
            new(source, kind, output, status, message, inputBytes, outputBytes, watch.Elapsed);
    }

    // --- pixels ---

    /// <summary>
    /// Renders the decoding into an upright copy at the display size. A
    /// decoder that already applied the orientation marks the image as
    /// display-oriented; a second rotation on top of that would misplace the
    /// image by a quadrant.
    /// </summary>
    private static SKBitmap Upright(DecodedImage decoded, byte[]? exif)
    {
        var bitmap = decoded.Bitmap;
        // An orientation from the kept EXIF wins; without it the decoder's raw EXIF is used even
        // when metadata is not kept, so the picture still comes out upright.
        var orientation = decoded.DisplayOriented ? 1 : (int)(Exif.GetOrientation(exif ?? decoded.Exif) ?? 1);
        // 1 and values outside 1..8 need no transform.
        if (orientation <= 1 || orientation > 8)
            return bitmap.Copy();

        // Orientations 5 to 8 turn the image a quarter, so width and height swap.
        var quarter = orientation >= 5;
        var width = quarter ? bitmap.Height : bitmap.Width;
        var height = quarter ? bitmap.Width : bitmap.Height;
        var result = new SKBitmap(new SKImageInfo(width, height, bitmap.ColorType, bitmap.AlphaType));
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);
        switch (orientation)
        {
            case 2: canvas.Translate(width, 0); canvas.Scale(-1, 1); break;
            case 3: canvas.Translate(width, height); canvas.RotateDegrees(180); break;
            case 4: canvas.Translate(0, height); canvas.Scale(1, -1); break;
            case 5: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case 6: canvas.Translate(width, 0); canvas.RotateDegrees(90); break;
            case 7: canvas.Translate(width, height); canvas.RotateDegrees(270); canvas.Scale(1, -1); canvas.Translate(0, 0); break;
            case 8: canvas.Translate(0, height); canvas.RotateDegrees(270); break;
        }
        // Nearest sampling keeps the pixels exact, because each transform maps whole pixels onto
        // whole pixels.
        canvas.DrawBitmap(bitmap, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest));
        canvas.Flush();
        return result;
    }

    private static byte[] EncodeJpeg(SKBitmap bitmap, bool hasAlpha, int quality)
    {
        var target = bitmap;
        // JPEG has no alpha channel; matte translucent pixels onto white so
        // they do not black out.
        if (hasAlpha)
        {
            // Only the matted copy is owned here; the finally block disposes it and never the
            // caller's bitmap.
            target = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
            using var canvas = new SKCanvas(target);
            canvas.Clear(SKColors.White);
            canvas.DrawBitmap(bitmap, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest));
            canvas.Flush();
        }
        try
        {
            using var image = SKImage.FromBitmap(target);
            // Quality is clamped into 1..100, so a value of 0 or 150 still encodes, as 1 or 100.
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100))
                             ?? throw new InvalidOperationException("JPEG encoding failed");
            return data.ToArray();
        }
        finally
        {
            if (!ReferenceEquals(target, bitmap)) target.Dispose();
        }
    }

    private static byte[] EncodePng(SKBitmap bitmap, bool hasAlpha)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100)
                         ?? throw new InvalidOperationException("PNG encoding failed");
        return data.ToArray();
    }

    private static bool HasTranslucentPixels(SKBitmap bitmap)
    {
        // An opaque alpha type is trusted without scanning the pixels.
        if (bitmap.AlphaType == SKAlphaType.Opaque) return false;
        var span = bitmap.GetPixelSpan();
        // The byte scan is only valid for 4-byte-per-pixel layouts with alpha last; other colour
        // types are treated as having no translucency.
        var alphaOffset = bitmap.ColorType is SKColorType.Bgra8888 or SKColorType.Rgba8888 ? 3 : -1;
        if (alphaOffset < 0) return false;
        for (var i = alphaOffset; i < span.Length; i += 4)
            if (span[i] < 255) return true;
        return false;
    }

    private static void CopyTimestamps(string source, string target)
    {
        try
        {
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
            // Creation time is set after write time; if it throws, the write time has already been
            // copied.
            File.SetCreationTimeUtc(target, File.GetCreationTimeUtc(source));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // Timestamps are best-effort; a locked target must not fail the file.
        }
    }
}
