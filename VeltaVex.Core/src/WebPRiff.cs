using System.Buffers.Binary;

namespace VeltaVex.Core;

/// <summary>Walk the RIFF chunks of a WebP file for an EXIF (or XMP) side chunk, and read the VP8X header flags.</summary>
public static class WebPRiff
{
    public static Info Read(string path) => Read(File.ReadAllBytes(path));

    public static Info Read(byte[] file)
    {
        byte[]? exif = null, xmp = null;
        bool alpha = false, animated = false;

        // Anything without the RIFF/WEBP header yields an empty Info rather than an error.
        if (file.Length < 12 || !file.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !file.AsSpan(8, 4).SequenceEqual("WEBP"u8))
            return new Info(null, null, false, false);

        // The chunk sizes are advisory: a muxer can write one that's wrong (too big, even), so clamp every read to what
        // the rest of the file actually holds.
        int riffEnd = Math.Min(file.Length, 8 + (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(4)), (uint)(int.MaxValue - 8)));
        int p = 12;
        // A trailing fragment shorter than a chunk header ends the walk instead of being read.
        while (p + 8 <= riffEnd)
        {
            var fourcc = file.AsSpan(p, 4);
            // Clamping to the bytes left before riffEnd keeps the span in bounds even when the
            // declared size overruns the file.
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(p + 4)), (uint)(riffEnd - p - 8));
            var chunk = file.AsSpan(p + 8, size);

            if (fourcc.SequenceEqual("VP8X"u8) && size >= 4)
            {
                // Bit 0x02 of the first VP8X flag byte marks animation and bit 0x10 marks alpha.
                animated = (chunk[0] & 0x02) != 0;
                alpha = (chunk[0] & 0x10) != 0;
            }
            else if (fourcc.SequenceEqual("ALPH"u8)) alpha = true;
            else if (fourcc.SequenceEqual("EXIF"u8) && exif is null) exif = Exif.StripJpegHeader(chunk.ToArray());
            else if (fourcc.SequenceEqual("XMP "u8) && xmp is null) xmp = chunk.ToArray();

            // Chunks are padded to an even length, so an odd size skips one extra byte; a 5-byte
            // chunk advances p by 8 + 5 + 1 = 14.
            p += 8 + size + (size & 1);
        }

        if (exif is not null && !Exif.IsTiff(exif)) exif = null; // a corrupt chunk isn't worth carrying
        return new Info(exif, xmp, alpha, animated);
    }

    public sealed record Info(byte[]? Exif, byte[]? Xmp, bool DeclaresAlpha, bool Animated);
}
