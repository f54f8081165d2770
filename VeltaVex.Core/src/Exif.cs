using System.Buffers.Binary;
using System.Text;

namespace VeltaVex.Core;

/// <summary>
/// The slice of TIFF/EXIF that the converter needs to read and repair: the
/// orientation decides where the picture lands, the datetime and GPS fields are
/// the metadata people actually want to keep.
///
/// Offsets are relative to the start of the TIFF blob everywhere in this type.
/// </summary>
public static class Exif
{
    public const ushort TagMake = 0x010F;
    public const ushort TagModel = 0x0110;
    public const ushort TagOrientation = 0x0112;
    public const ushort TagDateTime = 0x0132;
    public const ushort TagExifIfd = 0x8769;
    public const ushort TagGpsIfd = 0x8825;
    public const ushort TagDateTimeOriginal = 0x9003;
    public const ushort TagGpsLatitude = 0x0002;

    /// <summary>Drops a leading "Exif\0\0" application-segment header if present.</summary>
    public static byte[]? StripJpegHeader(byte[]? blob)
    {
        if (blob is null) return null;
        return blob.Length >= 6 && blob.AsSpan(0, 6).SequenceEqual("Exif\0\0"u8) ? blob[6..] : blob;
    }

    /// <summary>True when the blob starts with a TIFF header in either byte order.</summary>
    public static bool IsTiff(ReadOnlySpan<byte> tiff) =>
        tiff.Length >= 8 && ((tiff[..2].SequenceEqual("II"u8) && tiff[2] == 0x2A && tiff[3] == 0x00)
                          || (tiff[..2].SequenceEqual("MM"u8) && tiff[2] == 0x00 && tiff[3] == 0x2A));

    private static bool BigEndian(ReadOnlySpan<byte> tiff) => tiff[0] == 'M';

    private static ushort U16(ReadOnlySpan<byte> s, int at, bool be) =>
        be ? BinaryPrimitives.ReadUInt16BigEndian(s[at..]) : BinaryPrimitives.ReadUInt16LittleEndian(s[at..]);

    private static uint U32(ReadOnlySpan<byte> s, int at, bool be) =>
        be ? BinaryPrimitives.ReadUInt32BigEndian(s[at..]) : BinaryPrimitives.ReadUInt32LittleEndian(s[at..]);

    public readonly record struct Entry(ushort Tag, ushort Type, uint Count, int ValueField);

    /// <summary>
    /// Reads the IFD at <paramref name="ifdOffset"/> (relative to the TIFF
    /// start). A bad offset or a malformed entry yields whatever was readable
    /// so far — the callers treat absence as "no usable metadata".
    /// </summary>
    public static List<Entry> Entries(byte[] tiff, long ifdOffset)
    {
        var entries = new List<Entry>();
        // IFD offsets below 8 would point into the TIFF header itself.
        if (!IsTiff(tiff) || ifdOffset < 8 || ifdOffset + 2 > tiff.Length) return entries;
        var be = BigEndian(tiff);
        var count = U16(tiff, (int)ifdOffset, be);
        var at = (int)ifdOffset + 2;
        // Each entry is 12 bytes; the loop stops at the buffer end even if the declared count is
        // larger.
        for (var i = 0; i < count && at + 12 <= tiff.Length; i++, at += 12)
            entries.Add(new Entry(U16(tiff, at, be), U16(tiff, at + 2, be), U32(tiff, at + 4, be), at + 8));
        return entries;
    }

    /// <summary>IFD 0 of a TIFF blob, or -1 when there is none.</summary>
    public static long Ifd0(byte[] tiff) => IsTiff(tiff) ? U32(tiff, 4, BigEndian(tiff)) : -1;

    private static Entry? Find(byte[] tiff, long ifd, ushort tag)
    {
        foreach (var entry in Entries(tiff, ifd))
            if (entry.Tag == tag) return entry;
        return null;
    }

    /// <summary>Follows a pointer tag in IFD 0 (EXIF sub-IFD or GPS) to its IFD, or -1.</summary>
    private static long SubIfd(byte[] tiff, ushort pointerTag)
    {
        var entry = Find(tiff, Ifd0(tiff), pointerTag);
        // Type 4 is LONG and 13 is IFD; any other type is not read as a pointer.
        return entry is { Type: 4 or 13 } e ? U32(tiff, e.ValueField, BigEndian(tiff)) : -1;
    }

    /// <summary>
    /// Searches IFD 0, then the EXIF and GPS sub-IFDs. The date and coordinates
    /// live in the sub-IFDs, not in IFD 0.
    /// </summary>
    public static Entry? FindAnywhere(byte[] tiff, ushort tag)
    {
        // An offset of 0 or -1 means the IFD is missing.
        Entry? FindIn(long ifd) => ifd > 0 ? Find(tiff, ifd, tag) : null;
        if (!IsTiff(tiff)) return null;
        return Find(tiff, Ifd0(tiff), tag) ?? FindIn(SubIfd(tiff, TagExifIfd)) ?? FindIn(SubIfd(tiff, TagGpsIfd));
    }

    public static string? GetAscii(byte[] tiff, ushort tag)
    {
        if (tiff is null || FindAnywhere(tiff, tag) is not { Type: 2 } e) return null;
        var be = BigEndian(tiff);
        // Count is capped at the blob length so a huge count cannot overflow the int cast.
        var length = (int)Math.Min(e.Count, tiff.Length);
        // ASCII values of up to 4 bytes sit inline in the entry; longer ones are stored at the
        // offset held there.
        var at = length <= 4 ? e.ValueField : (int)U32(tiff, e.ValueField, be);
        // Compared as at > Length - length so an offset near int.MaxValue cannot overflow the sum.
        if (at < 0 || at > tiff.Length - length) return null;
        return Encoding.ASCII.GetString(tiff, at, length).TrimEnd('\0').Trim();
    }

    /// <summary>The orientation tag, or null when it is absent or malformed.</summary>
    public static ushort? GetOrientation(byte[] tiff)
    {
        // Only IFD 0 is searched, and only type 3 (SHORT) counts; a malformed type yields null.
        if (tiff is null || Find(tiff, Ifd0(tiff), TagOrientation) is not { Type: 3 } e) return null;
        return U16(tiff, e.ValueField, BigEndian(tiff));
    }

    /// <summary>
    /// Rewrites the orientation tag in a copy of the blob. Used after the
    /// pixels have been rotated, so that the embedded block no longer
    /// describes a second rotation.
    /// </summary>
    public static byte[] WithOrientation(byte[] tiff, ushort value)
    {
        // Works on a copy so the caller's blob stays unchanged; with no SHORT orientation tag the
        // copy comes back unmodified.
        var copy = (byte[])tiff.Clone();
        if (Find(copy, Ifd0(copy), TagOrientation) is { Type: 3 } e)
        {
            if (BigEndian(copy)) BinaryPrimitives.WriteUInt16BigEndian(copy.AsSpan(e.ValueField), value);
            else BinaryPrimitives.WriteUInt16LittleEndian(copy.AsSpan(e.ValueField), value);
        }
        return copy;
    }
}
