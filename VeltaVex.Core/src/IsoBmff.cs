/*
 * Pulls the Exif and XMP bytes out of an HEIF/AVIF file held fully in memory. Read walks the
 * top-level boxes to the first meta box. ReadMeta then scans its children: ReadIinf fills an
 * item-id to type map, ReadIloc fills an item-id to location map, and the idat payload range is
 * remembered. Items found in both maps are joined into one array by Gather, and the Exif item is
 * trimmed to its TIFF header. Boxes returns (type, payload start, end) offsets into the same
 * array, so the helpers all pass absolute offsets.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace VeltaVex.Core;

/// <summary>Reads the metadata stored as items of an HEIF/AVIF container: the TIFF inside an
/// <c>Exif</c> item and the XMP packet of an rdf+xml item.</summary>
public static class IsoBmff
{
    /// <summary>
    /// Either array is null when no matching item exists, or when its bytes could not be gathered
    /// or checked.
    /// </summary>
    public sealed record Metadata(byte[]? Exif, byte[]? Xmp);

    public static Metadata Read(string path) => Read(File.ReadAllBytes(path));

    /// <summary>
    /// Only the first top-level meta box is used. A file with none, or whose box sizes run past the
    /// array before meta, yields both fields null.
    /// </summary>
    public static Metadata Read(byte[] file)
    {
        var span = file.AsSpan();
        foreach (var (type, payload, end) in Boxes(span, 0, span.Length))
            if (type is "meta")
                return ReadMeta(file, payload + 4, end); // meta is a FullBox: version + flags
        return new Metadata(null, null);
    }

    /// <summary>
    /// start and end bound the meta payload after its FullBox header. All children are parsed
    /// before any item is resolved, so iinf, iloc and idat may come in any order.
    /// </summary>
    private static Metadata ReadMeta(byte[] file, int start, int end)
    {
        var span = file.AsSpan();
        var items = new Dictionary<uint, (string Type, string ContentType)>();
        var locations = new Dictionary<uint, (byte Method, ulong Base, List<(ulong Offset, ulong Length)> Extents)>();
        (int Start, int End)? idat = null;

        foreach (var (type, p, e) in Boxes(span, start, end))
            switch (type)
            {
                case "iinf": ReadIinf(span, p, e, items); break;
                case "iloc": ReadIloc(span, p, e, locations); break;
                // Only the last idat seen is kept; Gather uses its payload range for construction
                // method 1.
                case "idat": idat = (p, e); break;
            }

        byte[]? exif = null, xmp = null;
        // When several Exif or XMP items exist, the first one that succeeds in enumeration order
        // is kept; the null checks skip later ones.
        foreach (var (id, (type, contentType)) in items)
            if (locations.TryGetValue(id, out var loc))
            {
                // An Exif item that fails Gather or the TIFF check leaves exif null, so a later
                // Exif item can still be tried.
                if (type == "Exif" && exif is null) exif = TiffFromExifItem(Gather(file, loc, idat));
                else if (type == "mime" && xmp is null && contentType.Contains("rdf+xml", StringComparison.OrdinalIgnoreCase))
                    xmp = Gather(file, loc, idat);
            }
        return new Metadata(exif, xmp);
    }

    /// <summary>Exif items start with a 4-byte offset to the TIFF header, which may be preceded by
    /// an optional "Exif\0\0" marker.</summary>
    internal static byte[]? TiffFromExifItem(byte[]? payload)
    {
        // Eight bytes is the minimum: the 4-byte offset plus a TIFF byte-order mark and magic.
        if (payload is null || payload.Length < 8) return null;
        // The offset is clamped to Length-4 so start never passes the end. For example, a 20-byte
        // payload with offset 0xFFFFFFFF gives offset 16 and start 20, and the length check below
        // then returns null.
        int offset = (int)Math.Min(BinaryPrimitives.ReadUInt32BigEndian(payload), (uint)(payload.Length - 4));
        int start = 4 + offset;
        // The marker is skipped only when it sits at start, so an offset pointing at "Exif\0\0"
        // and one pointing straight at the TIFF header both work.
        if (payload.Length - start >= 6 && payload.AsSpan(start, 6).SequenceEqual("Exif\0\0"u8))
            start += 6;
        if (payload.Length - start < 8) return null;
        var tiff = payload.AsSpan(start);
        // The copy runs from the byte-order mark to the end of the item; data not starting with II
        // or MM is rejected.
        return tiff[..2].SequenceEqual("II"u8) || tiff[..2].SequenceEqual("MM"u8) ? tiff.ToArray() : null;
    }

    /// <summary>
    /// Concatenates an item's extents in order. Method 0 offsets count from the start of the file
    /// and method 1 offsets from the start of the idat payload. Any other method, or method 1 with
    /// no idat, returns null. An extent that starts before its range or runs past its limit makes
    /// the whole item null rather than truncated.
    /// </summary>
    internal static byte[]? Gather(byte[] file, (byte Method, ulong Base, List<(ulong Offset, ulong Length)> Extents) loc, (int Start, int End)? idat)
    {
        using var ms = new MemoryStream();
        foreach (var (offset, length) in loc.Extents)
        {
            long absolute;
            long limit;
            if (loc.Method == 0)
            {
                absolute = (long)(loc.Base + offset);
                limit = file.Length;
            }
            else if (loc.Method == 1 && idat is { } i)   // offsets into the file's idat box
            {
                absolute = i.Start + (long)(loc.Base + offset);
                limit = i.End;
            }
            else
                return null; // other construction methods are not handled

            // A length of 0 means the extent runs to the limit. For example, method 1 with idat
            // payload 100..300, base 0, offset 50 and length 0 gives absolute 150 and len 150.
            long len = length == 0 ? limit - absolute : (long)length;
            if (absolute < 0 || len < 0 || absolute + len > limit) return null;
            ms.Write(file, (int)absolute, (int)len);
        }
        // An item whose extents add up to no bytes is reported as null.
        return ms.Length == 0 ? null : ms.ToArray();
    }

    /// <summary>
    /// Fills items from the infe children of iinf, keyed by item id; a repeated id keeps the last
    /// entry.
    /// </summary>
    internal static void ReadIinf(ReadOnlySpan<byte> span, int start, int end, Dictionary<uint, (string Type, string ContentType)> items)
    {
        byte version = span[start];
        int p = start + 4;   // version + flags
        // entry_count is 16-bit at version 0 and 32-bit otherwise. It is skipped because the child
        // boxes are walked up to end instead.
        p += version == 0 ? 2 : 4;
        foreach (var (type, q, e) in Boxes(span, p, end))
        {
            if (type != "infe") continue;
            byte v = span[q];
            int r = q + 4;   // infe carries its own FullBox header
            // infe versions 0 and 1 carry no item_type field, so their entries are ignored.
            if (v < 2) continue;
            uint id;
            // Version 2 stores a 16-bit item_ID; version 3 and later store a 32-bit one.
            if (v == 2) { id = BinaryPrimitives.ReadUInt16BigEndian(span[r..]); r += 2; }
            else { id = BinaryPrimitives.ReadUInt32BigEndian(span[r..]); r += 4; }
            r += 2; // item_protection_index
            string itemType = Ascii(span.Slice(r, 4)); r += 4;
            CString(span, ref r, e);                 // item_name
            // content_type follows the name only for mime items; other types record an empty
            // string.
            string contentType = itemType == "mime" ? CString(span, ref r, e) : "";
            items[id] = (itemType, contentType);
        }
    }

    /// <summary>
    /// Fills locations keyed by item id. Field widths come from nibbles: at version 0, bytes 0x44
    /// 0x40 give 4-byte offsets, lengths and base offset and no index field.
    /// </summary>
    internal static void ReadIloc(ReadOnlySpan<byte> span, int start, int end, Dictionary<uint, (byte Method, ulong Base, List<(ulong Offset, ulong Length)> Extents)> locations)
    {
        // construction_method and index_size only exist at versions 1 and 2.
        byte version = span[start];
        int p = start + 4;
        byte sizes = span[p++];
        int offsetSize = sizes >> 4, lengthSize = sizes & 0x0F;
        byte more = span[p++];
        int baseSize = more >> 4, indexSize = version is 1 or 2 ? more & 0x0F : 0;
        uint count = version < 2 ? BinaryPrimitives.ReadUInt16BigEndian(span[p..]) : BinaryPrimitives.ReadUInt32BigEndian(span[p..]);
        p += version < 2 ? 2 : 4;

        // The loop also stops once p reaches end, whatever count says.
        for (uint i = 0; i < count && p < end; i++)
        {
            uint id = version < 2 ? BinaryPrimitives.ReadUInt16BigEndian(span[p..]) : BinaryPrimitives.ReadUInt32BigEndian(span[p..]);
            p += version < 2 ? 2 : 4;
            byte method = 0;
            if (version is 1 or 2)
            {
                // construction_method is the low 4 bits of a 16-bit field.
                method = (byte)(BinaryPrimitives.ReadUInt16BigEndian(span[p..]) & 0x0F);
                p += 2;
            }
            p += 2; // data_reference_index
            ulong baseOffset = ReadSized(span, ref p, baseSize);
            ushort extentCount = BinaryPrimitives.ReadUInt16BigEndian(span[p..]);
            p += 2;
            var extents = new List<(ulong, ulong)>();
            for (int x = 0; x < extentCount; x++)
            {
                // item_reference_index is read only to advance p; its value is not kept.
                if (indexSize > 0) ReadSized(span, ref p, indexSize);
                ulong offset = ReadSized(span, ref p, offsetSize);
                ulong length = ReadSized(span, ref p, lengthSize);
                extents.Add((offset, length));
            }
            // A repeated id replaces the earlier location.
            locations[id] = (method, baseOffset, extents);
        }
    }

    /// <summary>
    /// Reads a big-endian field of 4 or 8 bytes. Any other size returns 0 and still moves p forward
    /// by size.
    /// </summary>
    private static ulong ReadSized(ReadOnlySpan<byte> span, ref int p, int size)
    {
        ulong v = size switch
        {
            4 => BinaryPrimitives.ReadUInt32BigEndian(span[p..]),
            8 => BinaryPrimitives.ReadUInt64BigEndian(span[p..]),
            _ => 0,   // 0 is how iloc says "size absent"
        };
        p += size;
        return v;
    }

    /// <summary>
    /// Lists the sibling boxes between start and end as a fully built list. Payload is the offset
    /// after the header, and End is the offset after the box.
    /// </summary>
    internal static IEnumerable<(string Type, int Payload, int End)> Boxes(ReadOnlySpan<byte> span, int start, int end)
    {
        var boxes = new List<(string, int, int)>();
        int p = start;
        while (p + 8 <= end)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(span[p..]);
            string type = Ascii(span.Slice(p + 4, 4));
            int header = 8;
            // Size 1 means a 64-bit largesize follows the type, making the header 16 bytes.
            if (size == 1)
            {
                if (p + 16 > end) break;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(span[(p + 8)..]);
                header = 16;
            }
            else if (size == 0)
                size = end - p;
            // A size smaller than its own header, or one running past end, stops the walk and
            // drops later siblings. For example, at p=0 with end 100, a size of 120 returns what
            // was listed so far.
            if (size < header || p + size > end) break;

            boxes.Add((type, p + header, (int)(p + size)));
            p += (int)size;
        }
        return boxes;
    }

    private static string Ascii(ReadOnlySpan<byte> bytes) => Encoding.ASCII.GetString(bytes);

    /// <summary>
    /// Reads a NUL-terminated UTF-8 string from p without passing end, and leaves p after the
    /// terminator when one was found.
    /// </summary>
    internal static string CString(ReadOnlySpan<byte> span, ref int p, int end)
    {
        int start = p;
        while (p < end && span[p] != 0) p++;
        string s = Encoding.UTF8.GetString(span[start..p]);
        if (p < end) p++; // terminator
        return s;
    }
}
