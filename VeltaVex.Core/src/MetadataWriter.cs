using System.Buffers.Binary;
using System.IO.Hashing;
using System.Text;

namespace VeltaVex.Core;

/// <summary>
/// Puts the EXIF and XMP blocks back into a freshly encoded file, because the encoders write
/// pixels only and the metadata is what people want to keep. A null block adds nothing.
/// </summary>
public static class MetadataWriter
{
    private const int MaxSegmentPayload = ushort.MaxValue - 2;

    /// <summary>APP1 segments after SOI, and after the JFIF APP0 when there is one; a block too
    /// big for one segment is left out.</summary>
    public static byte[] Jpeg(byte[] encoded, byte[]? exif, byte[]? xmp)
    {
        var at = 2;
        if (encoded.Length >= at + 9 && encoded[at] == 0xFF && encoded[at + 1] == 0xE0
            && encoded.AsSpan(at + 4, 5).SequenceEqual("JFIF\0"u8))
            at += 2 + BinaryPrimitives.ReadUInt16BigEndian(encoded.AsSpan(at + 2));

        using var output = new MemoryStream();
        output.Write(encoded, 0, at);
        Segment(output, "Exif\0\0"u8, exif);
        Segment(output, "http://ns.adobe.com/xap/1.0/\0"u8, xmp);
        output.Write(encoded, at, encoded.Length - at);
        return output.ToArray();
    }

    private static void Segment(Stream output, ReadOnlySpan<byte> header, byte[]? block)
    {
        if (block is null || header.Length + block.Length > MaxSegmentPayload) return;
        Span<byte> marker = [0xFF, 0xE1, 0, 0];
        BinaryPrimitives.WriteUInt16BigEndian(marker[2..], (ushort)(2 + header.Length + block.Length));
        output.Write(marker);
        output.Write(header);
        output.Write(block);
    }

    /// <summary>An eXIf chunk and an iTXt chunk (keyword XML:com.adobe.xmp), both before the first
    /// IDAT.</summary>
    public static byte[] Png(byte[] encoded, byte[]? exif, byte[]? xmp)
    {
        var at = 8;
        while (at + 8 <= encoded.Length && !encoded.AsSpan(at + 4, 4).SequenceEqual("IDAT"u8))
            at += 12 + (int)BinaryPrimitives.ReadUInt32BigEndian(encoded.AsSpan(at));

        using var output = new MemoryStream();
        output.Write(encoded, 0, at);
        if (exif is not null) Chunk(output, "eXIf"u8, exif);
        // keyword, then compression flag and method 0, an empty language tag and translated keyword
        if (xmp is not null) Chunk(output, "iTXt"u8, [.. Encoding.ASCII.GetBytes("XML:com.adobe.xmp"), 0, 0, 0, 0, 0, .. xmp]);
        output.Write(encoded, at, encoded.Length - at);
        return output.ToArray();
    }

    private static void Chunk(Stream output, ReadOnlySpan<byte> type, byte[] data)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(number, (uint)data.Length);
        output.Write(number);
        var crc = new Crc32();
        crc.Append(type);
        crc.Append(data);
        output.Write(type);
        output.Write(data);
        BinaryPrimitives.WriteUInt32BigEndian(number, crc.GetCurrentHashAsUInt32());
        output.Write(number);
    }
}
