using System.Diagnostics;
using VeltaVex.Core.Native;
using SkiaSharp;

namespace VeltaVex.Core;

/// <summary>
/// The conversion pipeline: sniff, decode, upright, encode, carry the metadata, write,
/// then optionally move the original to the Recycle Bin.
/// </summary>
public sealed class Converter
{
    /// <summary>
    /// Tried in list order; the first decoder that claims the kind and does not decline wins, so
    /// order sets precedence.
    /// </summary>
    private readonly IReadOnlyList<IImageDecoder> _decoders;
    private readonly IRecycler _recycler;

    /// <summary>
    /// File.Move on Linux checks for the target and then renames, so two files of one batch
    /// could both pass the check; moving one at a time keeps a taken name from being replaced.
    /// </summary>
    private static readonly Lock MoveLock = new();

    public Converter(IReadOnlyList<IImageDecoder> decoders, IRecycler recycler)
    {
        _decoders = decoders;
        _recycler = recycler;
        // Leaves one core for the caller's thread, but never drops below one worker, so a
        // single-core machine still converts.
        MaxParallelism = Math.Max(1, Environment.ProcessorCount - 1);
    }

    public int MaxParallelism { get; init; }

    /// <summary>
    /// Convert many inputs in parallel with the same options.
    /// </summary>
    public Task<IReadOnlyList<FileOutcome>> ConvertManyAsync(
        IEnumerable<ScannedInput> inputs,
        ConversionOptions options,
        IProgress<FileOutcome>? progress,
        CancellationToken cancellation)
        => ConvertManyAsync(inputs, _ => options, progress, cancellation);

    /// <summary>
    /// Convert many inputs in parallel, each with its own options.
    /// </summary>
    public async Task<IReadOnlyList<FileOutcome>> ConvertManyAsync(
        IEnumerable<ScannedInput> inputs,
        Func<ScannedInput, ConversionOptions> optionsFor,
        IProgress<FileOutcome>? progress,
        CancellationToken cancellation)
    {
        // Materialised once so each index maps to a fixed input and outcome slot; a lazy sequence
        // would otherwise be enumerated again below.
        var list = inputs.ToList();
        var outcomes = new FileOutcome[list.Count];

        try
        {
            await Parallel.ForEachAsync(
                Enumerable.Range(0, list.Count),
                new ParallelOptions { MaxDegreeOfParallelism = MaxParallelism, CancellationToken = cancellation },
                async (i, ct) =>
                {
                    // Each worker writes only its own index, so the array needs no locking;
                    // results keep input order whatever order files finish in.
                    var outcome = await ConvertAsync(list[i].Path, optionsFor(list[i]), ct).ConfigureAwait(false);
                    outcomes[i] = outcome;
                    // Progress is reported in completion order, not input order, and may be raised
                    // from several pool threads at once.
                    progress?.Report(outcome);
                }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Files that never started are reported as cancelled below
        }

        // A null slot means the file never produced an outcome because the loop was cancelled
        // first; it is filled so the result has one entry per input.
        for (var i = 0; i < list.Count; i++)
        {
            if (outcomes[i] is null)
            {
                outcomes[i] = new FileOutcome(list[i].Path, list[i].Kind, null, OutcomeStatus.Cancelled,
                    "Cancelled", 0, 0, TimeSpan.Zero);
            }
        }

        return outcomes;
    }

    /// <summary>
    /// Convert one file on a pool thread. The conversion is synchronous CPU work, so
    /// it never runs on the caller's thread.
    /// </summary>
    public Task<FileOutcome> ConvertAsync(string source, ConversionOptions options, CancellationToken cancellation)
        => Task.Run(() => Convert(source, options, cancellation), cancellation);

    /// <summary>
    /// Convert one file. Never throws for a per-file problem; returns an outcome instead.
    /// </summary>
    public FileOutcome Convert(string source, ConversionOptions options, CancellationToken cancellation = default)
    {
        var watch = Stopwatch.StartNew();
        var kind = FormatSniffer.SniffFile(source);

        long inputBytes = 0;
        // The size only feeds the report, so a file that vanished or cannot be read still reaches
        // the decoder and fails there with a real message.
        try { inputBytes = new FileInfo(source).Length; }
        catch (IOException) { }

        FileOutcome Outcome(string? output, OutcomeStatus status, string? message, long outputBytes = 0)
            => new(source, kind, output, status, message, inputBytes, outputBytes, watch.Elapsed);

        if (!FormatSniffer.IsConvertible(kind))
        {
            return Outcome(null, OutcomeStatus.Skipped,
                kind == SourceKind.Unknown ? "Not an image this app converts" : $"Already a {FormatSniffer.Describe(kind)}");
        }

        var candidates = _decoders.Where(d => d.CanDecode(kind)).ToList();
        if (candidates.Count == 0)
        {
            return Outcome(null, OutcomeStatus.CodecMissing, $"No decoder for {FormatSniffer.Describe(kind)} on this PC");
        }

        try
        {
            cancellation.ThrowIfCancellationRequested();

            using var decoded = DecodeWithFallback(candidates, source, kind);
            // Tested on the decoded bitmap before uprighting; rotation does not change which
            // pixels are translucent, so the answer holds for the output too.
            var hasAlpha = HasTranslucentPixels(decoded.Bitmap);
            var outputFormat = options.Format == OutputFormat.Auto
                ? (hasAlpha ? OutputFormat.Png : OutputFormat.Jpeg)
                : options.Format;

            // Auto picks PNG only when some pixel is actually translucent; an alpha channel that
            // is fully opaque still gives a JPEG.
            var plannedTarget = OutputNaming.PrimaryTarget(source, outputFormat, options.Mode, options.OutputFolder);
            // This check runs after the full decode, so a skipped file still costs a decode.
            if (options.SkipIfExists && File.Exists(plannedTarget))
            {
                return Outcome(plannedTarget, OutcomeStatus.Skipped, "Already converted");
            }

            byte[]? exif = null;
            byte[]? xmp = null;
            if (options.KeepMetadata)
            {
                // Carry the full EXIF and XMP blocks, not a cherry-picked few tags:
                // location, author, workflow data and camera details all live in them.
                exif = decoded.Exif is { } rawExif && Exif.IsTiff(rawExif) ? rawExif : null;
                xmp = decoded.Xmp;
            }

            // If we are about to write a fresh orientation 1 into the copied EXIF
            // block, bake the rotation into the pixels first so no viewer rotates an
            // already-upright image.
            using var upright = Upright(decoded, exif);

            // Only orientations above 1 are rewritten; a missing tag or a value of 1 leaves the
            // EXIF bytes untouched.
            if (exif is not null && Exif.GetOrientation(exif) is > 1)
            {
                exif = Exif.WithOrientation(exif, 1);
            }

            cancellation.ThrowIfCancellationRequested();

            // Both encoders receive the uprighted copy, never decoded.Bitmap, so the pixels match
            // the orientation 1 written above.
            var encoded = outputFormat == OutputFormat.Png
                ? EncodePng(upright, hasAlpha)
                : EncodeJpeg(upright, hasAlpha, options.JpegQuality);

            encoded = outputFormat == OutputFormat.Png
                ? MetadataWriter.Png(encoded, exif, xmp)
                : MetadataWriter.Jpeg(encoded, exif, xmp);

            // Resolved separately from the planned target, which may differ when that name is
            // taken; the move below never overwrites.
            var target = OutputNaming.Resolve(source, outputFormat, options.Mode, options.OutputFolder);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Write to a temporary file and rename. A crash never leaves a half-written .jpg. The
            // Guid keeps two files of one batch that resolved to the same target off each other's temp.
            var temp = Path.Combine(Path.GetDirectoryName(target)!, $".{Path.GetFileName(target)}.{Environment.ProcessId}.{Guid.NewGuid():N}.part");
            try
            {
                File.WriteAllBytes(temp, encoded);
                // With overwrite false, a target that appeared meanwhile makes the move throw an
                // IOException, which ends as Failed rather than replacing that file.
                lock (MoveLock) File.Move(temp, target, overwrite: false);
            }
            finally
            {
                // After a successful move the temp no longer exists; this only clears a leftover
                // from a failed write or move.
                if (File.Exists(temp)) File.Delete(temp);
            }

            if (options.KeepTimestamps)
            {
                // Runs after the move, since the rename would not carry the source times and
                // writing the file sets new ones.
                CopyTimestamps(source, target);
            }

            if (options.Mode == OutputMode.ReplaceOriginal)
            {
                try
                {
                    // The original is recycled only after the output is fully written and renamed,
                    // so a failure earlier never loses the source.
                    _recycler.Recycle(source);
                }
                catch (Exception exception) when (exception is InvalidOperationException or IOException or UnauthorizedAccessException)
                {
                    // The file was already converted. Do not report it as failed.
                    return Outcome(target, OutcomeStatus.Converted,
                        "Converted; the original could not be moved to the Recycle Bin and was kept",
                        encoded.Length);
                }
            }

            return Outcome(target, OutcomeStatus.Converted, null, encoded.Length);
        }
        catch (OperationCanceledException)
        {
            return Outcome(null, OutcomeStatus.Cancelled, "Cancelled");
        }
        catch (CodecMissingException exception)
        {
            return Outcome(null, OutcomeStatus.CodecMissing, exception.Message);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or InvalidOperationException or NotSupportedException or ArgumentException)
        {
            return Outcome(null, OutcomeStatus.Failed, exception.Message);
        }
    }

    /// <summary>
    /// Try each decoder that claims this kind, in order. A decoder that declines the
    /// file hands it on; any other failure fails the file rather than being masked.
    /// </summary>
    private static DecodedImage DecodeWithFallback(
        List<IImageDecoder> candidates, string source, SourceKind kind)
    {
        // Only the last decline message is kept; if every candidate declines, that message is
        // reported.
        DecoderDeclinedException? lastDecline = null;
        foreach (var decoder in candidates)
        {
            try
            {
                return decoder.Decode(source, kind);
            }
            catch (DecoderDeclinedException declined)
            {
                lastDecline = declined;
            }
        }

        // Reached only when every candidate declined; a decoder that throws anything else stops
        // the loop at once.
        throw new NotSupportedException(lastDecline?.Message ?? "No decoder accepted this file");
    }

    /// <summary>
    /// Produce the image with EXIF orientation 1. A display-oriented decode or an
    /// orientation outside 2..8 is copied as is; anything else is transformed here,
    /// because writing a fresh orientation 1 into a block whose bitmap is still
    /// rotated would leave the image turned around.
    /// </summary>
    private static SKBitmap Upright(DecodedImage decoded, byte[]? exif)
    {
        var pixels = decoded.Bitmap;
        // The EXIF passed in is null when metadata is not kept, so the raw decoded block is
        // consulted for orientation anyway.
        var orientation = decoded.DisplayOriented ? 1 : (Exif.GetOrientation(exif ?? decoded.Exif) ?? 1);
        if (orientation <= 1 || orientation > 8)
        {
            // Copied even when no transform is needed so the caller can always dispose the result
            // independently of decoded.
            return pixels.Copy();
        }

        // Orientations 5 to 8 turn the image by 90 or 270 degrees, so a 4000x3000 source becomes a
        // 3000x4000 output.
        var swapsDimensions = orientation >= 5;
        var width = swapsDimensions ? pixels.Height : pixels.Width;
        var height = swapsDimensions ? pixels.Width : pixels.Height;
        var upright = new SKBitmap(new SKImageInfo(width, height, pixels.ColorType, pixels.AlphaType));

        using (var canvas = new SKCanvas(upright))
        {
            canvas.Clear(SKColors.Transparent);
            switch (orientation)
            {
                case 2: canvas.Translate(width, 0); canvas.Scale(-1, 1); break;
                case 3: canvas.Translate(width, height); canvas.RotateDegrees(180); break;
                case 4: canvas.Translate(0, height); canvas.Scale(1, -1); break;
                case 5: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
                case 6: canvas.Translate(width, 0); canvas.RotateDegrees(90); break;
                case 7:
                    canvas.Translate(width, height); canvas.RotateDegrees(270); canvas.Scale(1, -1);
                    break;
                case 8: canvas.Translate(0, height); canvas.RotateDegrees(270); break;
            }
            // Nearest sampling with whole-pixel turns moves pixels without resampling or blurring
            // them.
            canvas.DrawBitmap(pixels, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
            canvas.Flush();
        }

        return upright;
    }

    private static byte[] EncodeJpeg(SKBitmap bitmap, bool hasAlpha, int quality)
    {
        // JPEG has no alpha; flatten onto white rather than letting the encoder
        // pick an arbitrary fill.
        SKBitmap source = bitmap;
        try
        {
            if (hasAlpha)
            {
                // Opaque Bgra8888 makes the encoder treat every pixel as solid after the white
                // fill.
                source = new SKBitmap(new SKImageInfo(bitmap.Width, bitmap.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
                using var canvas = new SKCanvas(source);
                canvas.Clear(SKColors.White);
                canvas.DrawBitmap(bitmap, 0, 0, new SKSamplingOptions(SKFilterMode.Nearest), null);
                canvas.Flush();
            }

            using var image = SKImage.FromBitmap(source);
            using var data = image.Encode(SKEncodedImageFormat.Jpeg, Math.Clamp(quality, 1, 100))
                ?? throw new InvalidOperationException("JPEG encoding failed");
            return data.ToArray();
        }
        finally
        {
            // Only the flattened copy made here is disposed; the caller's bitmap stays alive.
            if (!ReferenceEquals(source, bitmap))
            {
                source.Dispose();
            }
        }
    }

    private static byte[] EncodePng(SKBitmap bitmap, bool hasAlpha)
    {
        using var image = SKImage.FromBitmap(bitmap);
        // PNG is lossless, so the quality value is not used as a compression level.
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100)
            ?? throw new InvalidOperationException("PNG encoding failed");
        return data.ToArray();
    }

    private static bool HasTranslucentPixels(SKBitmap bitmap)
    {
        if (bitmap.AlphaType == SKAlphaType.Opaque)
        {
            return false;
        }

        var pixels = bitmap.GetPixelSpan();
        // Only 8-bit RGBA and BGRA are scanned, with alpha as the fourth byte; any other colour
        // type counts as opaque.
        var alphaOffset = bitmap.ColorType == SKColorType.Rgba8888 || bitmap.ColorType == SKColorType.Bgra8888 ? 3 : -1;
        if (alphaOffset < 0)
        {
            return false;
        }

        // Steps four bytes per pixel, assuming rows are tightly packed with no padding.
        for (var i = alphaOffset; i < pixels.Length; i += 4)
        {
            if (pixels[i] < 255)
            {
                return true;
            }
        }

        return false;
    }

    private static void CopyTimestamps(string source, string target)
    {
        try
        {
            File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(source));
            // Creation time is set second so a failure on a platform without it still leaves the
            // write time copied.
            File.SetCreationTimeUtc(target, File.GetCreationTimeUtc(source));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            // A timestamp we could not preserve is not a failed file - the image is already written.
        }
    }
}
