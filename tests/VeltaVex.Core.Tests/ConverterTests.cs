/*
 * Copies committed fixtures into a fresh temporary folder, converts them through Converter with
 * the AVIF, HEIF and WebP decoders and a recycler that only records paths, then decodes each
 * output with SkiaSharp to check its size and sample colours. The metadata checks walk the JPEG
 * segments and PNG chunks of the output bytes directly, so they depend on where MetadataWriter
 * places its blocks. xUnit creates a new instance for each test, so every test gets its own _dir
 * and _recycled list, and Dispose deletes the folder.
 */
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;
using SkiaSharp;
using VeltaVex.Core;

namespace VeltaVex.Core.Tests;

/// <summary>
/// Conversions through Converter with the real decoders, in the order the example and the
/// program use, on the committed fixtures. Each fixture is a 40x30 picture of red, green, blue
/// and white quadrants (rotated.avif, oriented.webp, opaque.heic), a 128x128 grid of the same
/// quadrants (grid.avif), or a 32x32 picture whose right half is half-transparent blue.
/// </summary>
public sealed class ConverterTests : IDisposable
{
    /// <summary>
    /// Pure colours, compared within a tolerance so that lossy JPEG output still matches.
    /// </summary>
    private static readonly SKColor Red = new(255, 0, 0), Green = new(0, 255, 0), Blue = new(0, 0, 255), White = new(255, 255, 255);

    private readonly string _dir = Directory.CreateTempSubdirectory("veltavex-").FullName;
    private readonly List<string> _recycled = [];

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The default recycler only records paths, so no original really leaves the folder. There is
    /// no Windows codec decoder here, so the results do not depend on the codecs installed on the
    /// machine.
    /// </summary>
    private Converter NewConverter(IRecycler? recycler = null) =>
        new([new AvifDecoder(), new HeifDecoder(), new WebPDecoder()], recycler ?? new ListRecycler(_recycled));

    /// <summary>
    /// copyName lets one fixture be copied under many names. File.Copy does not overwrite, so each
    /// name can be copied only once per test.
    /// </summary>
    private string Fixture(string name, string? copyName = null)
    {
        var path = Path.Combine(_dir, copyName ?? name);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Fixtures", name), path);
        return path;
    }

    /// <summary>
    /// Copies the fixture each time it is called, which is why a second conversion of the same file
    /// in a test uses the existing copy's path instead.
    /// </summary>
    private FileOutcome Convert(string name, ConversionOptions? options = null) =>
        NewConverter().Convert(Fixture(name), options ?? new ConversionOptions());

    private static void AssertColour(SKBitmap bitmap, int x, int y, SKColor expected, byte alpha = 255)
    {
        var actual = bitmap.GetPixel(x, y);
        // The limits are strict: a channel 39 away from the expected value passes and one 40 away
        // fails. Alpha must be within 7.
        Assert.True(Math.Abs(actual.Red - expected.Red) < 40 && Math.Abs(actual.Green - expected.Green) < 40
            && Math.Abs(actual.Blue - expected.Blue) < 40 && Math.Abs(actual.Alpha - alpha) < 8,
            $"pixel {x},{y} is {actual}, expected {expected} with alpha {alpha}");
    }

    /// <summary>The 40x30 quadrants turned a quarter clockwise, as EXIF orientation 6 asks.</summary>
    private static void AssertTurnedClockwise(string output)
    {
        // Turning 40x30 clockwise gives 30x40. The source's top-left red moves to the top right,
        // bottom-left blue to the top left, top-right green to the bottom right and bottom-right
        // white to the bottom left.
        using var bitmap = SKBitmap.Decode(output);
        Assert.Equal((30, 40), (bitmap.Width, bitmap.Height));
        AssertColour(bitmap, 7, 10, Blue);
        AssertColour(bitmap, 22, 10, Red);
        AssertColour(bitmap, 7, 30, White);
        AssertColour(bitmap, 22, 30, Green);
    }

    /// <summary>The payload of the first JPEG segment whose payload starts with the header.</summary>
    private static byte[]? JpegSegment(byte[] jpeg, string header)
    {
        var marker = Encoding.ASCII.GetBytes(header);
        // Starts just after SOI. Each segment's length field counts its own two bytes, so the next
        // marker is at at + 2 + length; an APP0 of length 16 at offset 2 puts the next marker at
        // 20. The walk stops at SOS or at any byte that is not 0xFF.
        for (var at = 2; jpeg[at] == 0xFF && jpeg[at + 1] != 0xDA; at += 2 + BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(at + 2)))
        {
            // The payload is the length minus its own two bytes.
            var payload = jpeg.AsSpan(at + 4, BinaryPrimitives.ReadUInt16BigEndian(jpeg.AsSpan(at + 2)) - 2);
            if (payload.StartsWith(marker)) return payload[marker.Length..].ToArray();
        }
        return null;
    }

    /// <summary>The data of a PNG chunk placed before IDAT, its CRC checked.</summary>
    private static byte[]? PngChunk(byte[] png, string type)
    {
        // Starts after the 8-byte signature. Each chunk takes 12 + length bytes: a 4-byte length,
        // a 4-byte type, the data and a 4-byte CRC computed over type and data.
        for (var at = 8; Encoding.ASCII.GetString(png, at + 4, 4) != "IDAT"; )
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at));
            var typeAndData = png.AsSpan(at + 4, 4 + length);
            Assert.Equal(Crc32.HashToUInt32(typeAndData), BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(at + 8 + length)));
            if (Encoding.ASCII.GetString(typeAndData[..4]) == type) return typeAndData[4..].ToArray();
            at += 12 + length;
        }
        return null;
    }

    [Fact]
    public void WebPWithOrientationGpsAndXmpBecomesUprightJpegKeepingTheMetadata()
    {
        // Default options: an upright JPEG beside the fixture, with orientation reset to 1 so
        // viewers do not turn it again, while the GPS tag and the XMP text survive.
        var outcome = Convert("oriented.webp");

        Assert.Equal(OutcomeStatus.Converted, outcome.Status);
        Assert.Equal(Path.Combine(_dir, "oriented.jpg"), outcome.Output);
        AssertTurnedClockwise(outcome.Output!);
        var jpeg = File.ReadAllBytes(outcome.Output!);
        var exif = JpegSegment(jpeg, "Exif\0\0")!;
        Assert.Equal((ushort)1, Exif.GetOrientation(exif));
        Assert.NotNull(Exif.FindAnywhere(exif, Exif.TagGpsLatitude));
        Assert.Contains("VeltaVex test", Encoding.UTF8.GetString(JpegSegment(jpeg, "http://ns.adobe.com/xap/1.0/\0")!));
    }

    [Fact]
    public void PngOutputCarriesExifAndXmpChunksBeforeTheImageData()
    {
        var outcome = Convert("oriented.webp", new ConversionOptions { Format = OutputFormat.Png });

        var png = File.ReadAllBytes(outcome.Output!);
        // The iTXt data begins with the keyword followed by a zero byte, then the XMP text.
        Assert.Equal((ushort)1, Exif.GetOrientation(PngChunk(png, "eXIf")!));
        var xmp = Encoding.UTF8.GetString(PngChunk(png, "iTXt")!);
        Assert.StartsWith("XML:com.adobe.xmp\0", xmp);
        Assert.Contains("VeltaVex test", xmp);
        AssertTurnedClockwise(outcome.Output!);
    }

    [Fact]
    public void HeicWithAlphaGivesTranslucentPngAndOpaqueHeicGivesJpeg()
    {
        // The automatic format follows alpha: PNG for the translucent file, JPG for the opaque
        // one. In the translucent file, the right half keeps about half alpha.
        var translucent = Convert("alpha.heic");
        var opaque = Convert("opaque.heic");

        Assert.Equal(".png", Path.GetExtension(translucent.Output));
        using (var bitmap = SKBitmap.Decode(translucent.Output))
        {
            AssertColour(bitmap, 4, 16, Red);
            AssertColour(bitmap, 27, 16, Blue, alpha: 128);
        }
        Assert.Equal(".jpg", Path.GetExtension(opaque.Output));
        using (var bitmap = SKBitmap.Decode(opaque.Output))
        {
            Assert.Equal((40, 30), (bitmap.Width, bitmap.Height));
            AssertColour(bitmap, 30, 7, Green);
            AssertColour(bitmap, 10, 22, Blue);
        }
    }

    [Fact]
    public void AvifGridIsComposedTileByTile()
    {
        // The samples sit at the centres of the four 64x64 quadrants.
        var outcome = Convert("grid.avif");

        using var bitmap = SKBitmap.Decode(outcome.Output);
        Assert.Equal((128, 128), (bitmap.Width, bitmap.Height));
        AssertColour(bitmap, 32, 32, Red);
        AssertColour(bitmap, 96, 32, Green);
        AssertColour(bitmap, 32, 96, Blue);
        AssertColour(bitmap, 96, 96, White);
    }

    [Fact]
    public void AvifWithAlphaGivesTranslucentPng()
    {
        var outcome = Convert("alpha.avif");

        Assert.Equal(".png", Path.GetExtension(outcome.Output));
        using var bitmap = SKBitmap.Decode(outcome.Output);
        AssertColour(bitmap, 4, 16, Red);
        AssertColour(bitmap, 27, 16, Blue, alpha: 128);
    }

    [Fact]
    public void AvifWithIrotAndExifOrientationIsTurnedOnlyOnce()
    {
        // This file carries both a container rotation and an EXIF orientation. Turning it twice
        // would give 40x30 rather than 30x40, so the size check alone catches a double turn.
        var outcome = Convert("rotated.avif");

        AssertTurnedClockwise(outcome.Output!);
        Assert.Equal((ushort)1, Exif.GetOrientation(JpegSegment(File.ReadAllBytes(outcome.Output!), "Exif\0\0")!));
    }

    [Fact]
    public void ExifTextWhoseOffsetRunsPastTheIntRangeReadsAsAbsent()
    {
        // IFD 0 holds one Make entry: ASCII, 10 bytes, stored at offset 0x7FFFFFF8.
        byte[] tiff = [.. "II*\0"u8, 8, 0, 0, 0, 1, 0, 0x0F, 0x01, 2, 0, 10, 0, 0, 0, 0xF8, 0xFF, 0xFF, 0x7F, 0, 0, 0, 0];

        Assert.Null(Exif.GetAscii(tiff, Exif.TagMake));
    }

    [Fact]
    public void FolderModeWritesIntoTheFolderAndFailsWithoutOne()
    {
        // The nested folder does not exist yet; the written file shows it gets created.
        var folder = Path.Combine(_dir, "out", "nested");

        var written = Convert("oriented.webp", new ConversionOptions { Mode = OutputMode.Folder, OutputFolder = folder });
        // Without a folder the target cannot be named, and the outcome comes back Failed instead
        // of throwing.
        var failed = NewConverter().Convert(Path.Combine(_dir, "oriented.webp"), new ConversionOptions { Mode = OutputMode.Folder });

        Assert.Equal(Path.Combine(folder, "oriented.jpg"), written.Output);
        Assert.True(File.Exists(written.Output));
        Assert.Equal(OutcomeStatus.Failed, failed.Status);
    }

    [Fact]
    public void NameClashTakesTheFirstFreeNameAndSkipIfExistsLeavesTheTargetAlone()
    {
        // With both names taken, Resolve tries (2) and then settles on (3).
        File.WriteAllText(Path.Combine(_dir, "oriented.jpg"), "taken");
        File.WriteAllText(Path.Combine(_dir, "oriented (2).jpg"), "taken");

        var clash = Convert("oriented.webp");
        // SkipIfExists checks the primary target: the outcome names oriented.jpg and the file
        // keeps its text.
        var skipped = NewConverter().Convert(Path.Combine(_dir, "oriented.webp"), new ConversionOptions { SkipIfExists = true });

        Assert.Equal(Path.Combine(_dir, "oriented (3).jpg"), clash.Output);
        Assert.Equal(OutcomeStatus.Skipped, skipped.Status);
        Assert.Equal(Path.Combine(_dir, "oriented.jpg"), skipped.Output);
        Assert.Equal("taken", File.ReadAllText(Path.Combine(_dir, "oriented.jpg")));
    }

    [Fact]
    public void ReplaceOriginalRecyclesAndAFailedRecycleStillCountsAsConverted()
    {
        var replace = new ConversionOptions { Mode = OutputMode.ReplaceOriginal };

        // Only the first conversion reaches _recycled. The second recycler throws, which becomes a
        // message on an outcome that still counts as Converted, and its output file stays.
        var recycled = Convert("oriented.webp", replace);
        var kept = NewConverter(new FailingRecycler()).Convert(Fixture("alpha.heic"), replace);

        Assert.Equal([Path.Combine(_dir, "oriented.webp")], _recycled);
        Assert.Equal(OutcomeStatus.Converted, recycled.Status);
        Assert.Null(recycled.Message);
        Assert.Equal(OutcomeStatus.Converted, kept.Status);
        Assert.Contains("could not be moved to the Recycle Bin", kept.Message);
        Assert.True(File.Exists(kept.Output));
    }

    [Fact]
    public void KeepMetadataOffDropsTheBlocksButStillTurnsThePixels()
    {
        // Without metadata there is no EXIF to reset, so the pixels must be turned for the picture
        // to stay upright.
        var outcome = Convert("oriented.webp", new ConversionOptions { KeepMetadata = false });

        var jpeg = File.ReadAllBytes(outcome.Output!);
        Assert.Null(JpegSegment(jpeg, "Exif\0\0"));
        Assert.Null(JpegSegment(jpeg, "http://ns.adobe.com/xap/1.0/\0"));
        AssertTurnedClockwise(outcome.Output!);
    }

    [Fact]
    public void KeepTimestampsCopiesTheSourceDatesOnlyWhenAsked()
    {
        var source = Fixture("oriented.webp");
        var then = new DateTime(2001, 2, 3, 4, 5, 6, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(source, then);

        // PNG output with timestamps kept by default, while the next call writes a JPG with
        // timestamps off, so each output keeps its own name.
        var kept = NewConverter().Convert(source, new ConversionOptions { Format = OutputFormat.Png });
        var fresh = NewConverter().Convert(source, new ConversionOptions { KeepTimestamps = false });

        Assert.Equal(then, File.GetLastWriteTimeUtc(kept.Output!));
        // A fresh output carries the current time, checked to within the last hour.
        Assert.True(File.GetLastWriteTimeUtc(fresh.Output!) > DateTime.UtcNow.AddHours(-1));
    }

    [Fact]
    public async Task ConvertManyKeepsInputOrderAndCancellationGivesCancelledOutcomes()
    {
        // The kinds are left Unknown, and every file is still expected to convert.
        var inputs = new[] { "rotated.avif", "oriented.webp", "opaque.heic", "grid.avif" }
            .Select(name => new ScannedInput(Fixture(name), SourceKind.Unknown)).ToList();
        var reported = new List<FileOutcome>();

        // SyncProgress locks because reports can arrive from several threads.
        var done = await NewConverter().ConvertManyAsync(inputs, new ConversionOptions(), new SyncProgress(reported), CancellationToken.None);
        // With the token already cancelled, no file starts and each comes back Cancelled, still in
        // input order.
        var cancelled = await NewConverter().ConvertManyAsync(inputs, new ConversionOptions(), null, new CancellationToken(canceled: true));

        Assert.Equal(inputs.Select(i => i.Path), done.Select(o => o.Source));
        Assert.All(done, o => Assert.Equal(OutcomeStatus.Converted, o.Status));
        Assert.Equal(4, reported.Count);
        Assert.All(cancelled, o => Assert.Equal(OutcomeStatus.Cancelled, o.Status));
        Assert.Equal(inputs.Select(i => i.Path), cancelled.Select(o => o.Source));
    }

    [Fact]
    public async Task SameNamedFilesOfOneBatchEachKeepTheirOwnPicture()
    {
        // Each pair is an opaque HEIC and an AVIF that both become p{n}.jpg, so with eight at a
        // time the two race for one name.
        var inputs = Enumerable.Range(0, 40).SelectMany(n => new[]
        {
            new ScannedInput(Fixture("opaque.heic", $"p{n}.heic"), SourceKind.Heif),
            new ScannedInput(Fixture("rotated.avif", $"p{n}.avif"), SourceKind.Avif),
        }).ToList();

        var outcomes = await new Converter([new AvifDecoder(), new HeifDecoder()], new ListRecycler(_recycled)) { MaxParallelism = 8 }
            .ConvertManyAsync(inputs, new ConversionOptions(), null, CancellationToken.None);

        // Each pair ends with at least one Converted file; the other may find its name taken.
        Assert.True(outcomes.Count(o => o.Status == OutcomeStatus.Converted) >= 40);
        // No temporary ".part" file name may leak into any message.
        Assert.All(outcomes, o => Assert.DoesNotContain(".part", o.Message ?? ""));
        foreach (var outcome in outcomes.Where(o => o.Status == OutcomeStatus.Converted))
        {
            using var bitmap = SKBitmap.Decode(outcome.Output);
            // HEIC output stays 40x30 and AVIF output turns to 30x40, so each file under a name
            // holds the picture of its own source.
            Assert.Equal(outcome.Kind == SourceKind.Heif ? (40, 30) : (30, 40), (bitmap.Width, bitmap.Height));
        }
    }

    [Fact]
    public void PlainAndUnknownFilesAreSkippedAndAMissingDecoderSaysSo()
    {
        // Each file's extension disagrees with its bytes; the outcomes follow the bytes.
        var jpeg = Path.Combine(_dir, "photo.webp");
        File.WriteAllBytes(jpeg, [0xFF, 0xD8, 0xFF, 0xE0, 0, 0]);
        var png = Path.Combine(_dir, "drawing.heic");
        File.WriteAllBytes(png, [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        var unknown = Path.Combine(_dir, "notes.avif");
        File.WriteAllText(unknown, "not an image");
        // An empty decoder list leaves nothing to try, which is reported as a missing codec.
        var noDecoders = new Converter([], new ListRecycler(_recycled));

        Assert.Equal((OutcomeStatus.Skipped, "Already a JPG"), Summary(NewConverter().Convert(jpeg, new ConversionOptions())));
        Assert.Equal((OutcomeStatus.Skipped, "Already a PNG"), Summary(NewConverter().Convert(png, new ConversionOptions())));
        Assert.Equal((OutcomeStatus.Skipped, "Not an image this app converts"), Summary(NewConverter().Convert(unknown, new ConversionOptions())));
        Assert.Equal(OutcomeStatus.CodecMissing, noDecoders.Convert(Fixture("opaque.heic"), new ConversionOptions()).Status);

        static (OutcomeStatus, string?) Summary(FileOutcome outcome) => (outcome.Status, outcome.Message);
    }

    [Fact]
    public void DecoderThatDeclinesHandsTheFileOnAndCodecMissingFromADecoderIsReported()
    {
        // The declining decoder goes first, and HeifDecoder then converts the file.
        var handedOn = new Converter([new ThrowingDecoder(new DecoderDeclinedException("not mine")), new HeifDecoder()], new ListRecycler(_recycled))
            .Convert(Fixture("opaque.heic"), new ConversionOptions());
        // Here the first decoder's CodecMissingException ends the attempt with its own message,
        // even though HeifDecoder follows it in the list. The test reuses the copy already in
        // _dir.
        var missing = new Converter([new ThrowingDecoder(new CodecMissingException("install the codec")), new HeifDecoder()], new ListRecycler(_recycled))
            .Convert(Path.Combine(_dir, "opaque.heic"), new ConversionOptions());

        Assert.Equal(OutcomeStatus.Converted, handedOn.Status);
        Assert.Equal((OutcomeStatus.CodecMissing, "install the codec"), (missing.Status, missing.Message));
    }

    private sealed class ListRecycler(List<string> recycled) : IRecycler
    {
        public void Recycle(string path) => recycled.Add(path);
    }

    private sealed class FailingRecycler : IRecycler
    {
        public void Recycle(string path) => throw new IOException("The Recycle Bin is unavailable");
    }

    private sealed class ThrowingDecoder(Exception exception) : IImageDecoder
    {
        public bool CanDecode(SourceKind kind) => true;
        public DecodedImage Decode(string path, SourceKind kind) => throw exception;
    }

    private sealed class SyncProgress(List<FileOutcome> reported) : IProgress<FileOutcome>
    {
        /// <summary>
        /// Locks the list because Report can be called from several worker threads at once.
        /// </summary>
        public void Report(FileOutcome value) { lock (reported) reported.Add(value); }
    }
}
