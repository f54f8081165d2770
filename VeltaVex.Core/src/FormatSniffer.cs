using System.Buffers.Binary;

namespace VeltaVex.Core;

/// <summary>
/// Identifies an image by its bytes, never by its extension, and models which
/// of those formats this app converts.
/// </summary>
public static class FormatSniffer
{
    /// <summary>
    /// The extensions are a listing hint only; classification itself goes by the bytes.
    /// </summary>
    public static readonly string[] InputExtensions =
        [".webp", ".heic", ".heif", ".hif", ".avif", ".avifs", ".heics"];

    private static readonly HashSet<string> HeifBrands = new(StringComparer.Ordinal)
    {
        "heic", "heix", "hevc", "hevx", "heim", "heis", "hevm", "hevs", "mif1", "msf1"
    };

    private static readonly HashSet<string> AvifBrands = new(StringComparer.Ordinal) { "avif", "avis" };

    /// <summary>True for every format this app attempts to convert.</summary>
    public static bool IsConvertible(SourceKind kind) => kind is SourceKind.WebP or SourceKind.Heif or SourceKind.Avif;

    /// <summary>
    /// Classifies by leading bytes. <paramref name="head"/> should be at least
    /// 64 bytes; shorter input can still match but a truncated HEIF box table
    /// is read with the brand it carries.
    /// </summary>
    public static SourceKind Sniff(ReadOnlySpan<byte> head)
    {
        if (head.Length >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
            return SourceKind.Jpeg;
        if (head.Length >= 8 && head[0] == 0x89 && head[1] == 0x50 && head[2] == 0x4E && head[3] == 0x47)
            return SourceKind.Png;
        // RIFF container with WEBP at bytes 8 to 11; the RIFF size in bytes 4 to 7 is not checked.
        if (head.Length >= 12 && head[..4].SequenceEqual("RIFF"u8) && head[8..12].SequenceEqual("WEBP"u8))
            return SourceKind.WebP;
        if (head.Length >= 12 && head[4..8].SequenceEqual("ftyp"u8))
        {
            // A box size of 0 means the box runs to the end of the data, so the brands are read up
            // to the end of the header buffer.
            var boxSize = BinaryPrimitives.ReadUInt32BigEndian(head);
            // Capped at the buffer length, so a 32-byte ftyp box in a 64-byte header yields at
            // most offsets 8 through 28.
            var boxEnd = (int)Math.Min(boxSize == 0 ? head.Length : boxSize, head.Length);
            var brands = new List<string>();
            for (var i = 8; i + 4 <= boxEnd; i += 4)
                if (i != 12) brands.Add(System.Text.Encoding.ASCII.GetString(head.Slice(i, 4)));
            // AVIF is checked first because AVIF files also carry the HEIF brand mif1.
            if (brands.Any(AvifBrands.Contains)) return SourceKind.Avif;
            if (brands.Any(HeifBrands.Contains)) return SourceKind.Heif;
        }
        return SourceKind.Unknown;
    }

    public static SourceKind SniffFile(string path)
    {
        Span<byte> head = stackalloc byte[64];
        try
        {
            // A buffer size of 1 turns off FileStream buffering, because only the first 64 bytes
            // are read.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan);
            var read = stream.Read(head);
            // A file shorter than 64 bytes is sniffed on what was read; an empty file gives
            // Unknown.
            return Sniff(head[..read]);
        }
        catch (IOException) { return SourceKind.Unknown; }
        catch (UnauthorizedAccessException) { return SourceKind.Unknown; }
    }

    public static string Describe(SourceKind kind) => kind switch
    {
        SourceKind.WebP => "WebP",
        SourceKind.Heif => "HEIC",
        SourceKind.Avif => "AVIF",
        SourceKind.Jpeg => "JPG",
        SourceKind.Png => "PNG",
        _ => "file"
    };
}

public sealed record ScannedInput(string Path, SourceKind Kind);
