using System.Buffers.Binary;
using System.Text;
using static VeltaVex.Core.IsoBmff;

namespace VeltaVex.Core;

/// <summary>
/// An AVIF file: the HEIF item structure (meta) plus item payloads and image properties.
/// </summary>
public sealed class AvifFile
{
    /// <summary>
    /// Colour fields from an nclx colr property; FullRange comes from the top bit of the byte that
    /// follows the three 16-bit codes.
    /// </summary>
    public sealed record Nclx(int Primaries, int Transfer, int Matrix, bool FullRange);
    /// <summary>
    /// Crop values from a clap property as numerator and denominator pairs; only the two offset
    /// numerators are signed.
    /// </summary>
    public sealed record Clap(uint WidthN, uint WidthD, uint HeightN, uint HeightD, int HorizOffN, uint HorizOffD, int VertOffN, uint VertOffD);
    public sealed record Grid(int Rows, int Columns, int OutputWidth, int OutputHeight);

    /// <summary>
    /// One HEIF item. It is filled in three passes: identity from infe, the payload from iloc, and
    /// properties from ipma associations. References from iref are applied last.
    /// </summary>
    public sealed class Item
    {
        public uint Id;
        public string Type = "";
        public string ContentType = "";
        /// <summary>
        /// Width and height from the ispe property, if it has one.
        /// </summary>
        public (int W, int H)? Ispe;
        public byte[]? Av1C;
        public Nclx? Nclx;
        public byte[]? Icc;
        /// <summary>
        /// The low two bits of irot, so a count of 90-degree steps from 0 to 3.
        /// </summary>
        public int Rotation;
        public int? MirrorAxis;
        public bool HasTransform;
        public Clap? Clap;
        public string? AuxType;
        public bool Premultiplied;
        /// <summary>
        /// The target item id of this item's first auxl reference.
        /// </summary>
        public uint? AlphaOf;
        /// <summary>
        /// The dimg target list, which replaces the empty default rather than being appended to it.
        /// </summary>
        public List<uint> Tiles = new();
        public byte[]? Payload;
    }

    /// <summary>pitm id.</summary>
    public uint PrimaryId { get; private init; }
    public IReadOnlyDictionary<uint, Item> Items { get; private init; } = new Dictionary<uint, Item>();
    public byte[]? Exif { get; private init; }
    public byte[]? Xmp { get; private init; }

    /// <summary>
    /// Throws when PrimaryId has no matching item, including the case where no av01 or grid item
    /// was found to fall back to.
    /// </summary>
    public Item Primary =>
        Items.TryGetValue(PrimaryId, out var item) ? item
        : throw new InvalidDataException("This AVIF has no primary image item");

    /// <summary>
    /// Returns the first item, in dictionary enumeration order, that is auxl-linked to itemId and
    /// whose auxC type contains "alpha" in any case. Returns null if none matches.
    /// </summary>
    public Item? AlphaFor(uint itemId) => Items.Values
        .FirstOrDefault(i => i.AlphaOf == itemId && i.AuxType?.Contains("alpha", StringComparison.OrdinalIgnoreCase) == true);

    public static AvifFile Read(byte[] file)
    {
        // Only the first top-level meta box is parsed. The +4 skips meta's version and flags,
        // since meta is a full box.
        foreach (var (type, offset, boxEnd) in Boxes(file, 0, file.Length))
            if (type == "meta")
                return ReadMeta(file, offset + 4, boxEnd);
        throw new InvalidDataException("No image items in this AVIF (missing meta box)");
    }

    private static AvifFile ReadMeta(byte[] file, int start, int end)
    {
        var span = file.AsSpan();
        var infe = new Dictionary<uint, (string Type, string ContentType)>();
        // Maps each item id to its iloc construction method, base offset and list of (offset,
        // length) extents.
        var iloc = new Dictionary<uint, (byte ConstructionMethod, ulong BaseOffset, List<(ulong O, ulong L)> Extents)>();
        (int Start, int End)? idat = null;
        uint pitm = 0;
        var props = new List<(string Type, int Start, int End)>();
        var ipma = new Dictionary<uint, List<(int Index, bool Essential)>>();
        var refs = new List<(string Type, uint From, List<uint> To)>();

        foreach (var (type, offset, boxEnd) in Boxes(span, start, end))
        {
            switch (type)
            {
                case "pitm":
                    // offset+4 skips version and flags. Version 0 stores a 16-bit item id and
                    // other versions a 32-bit id.
                    pitm = span[offset] == 0 ? BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 4))
                         : BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset + 4));
                    break;
                case "iinf": ReadIinf(span, offset, boxEnd, infe); break;
                case "iloc": ReadIloc(span, offset, boxEnd, iloc); break;
                // Only the byte range is kept here; item payloads stored in idat are resolved
                // later through Gather.
                case "idat": idat = (offset, boxEnd); break;
                case "iref": ReadIref(span, offset, boxEnd, refs); break;
                case "iprp":
                    foreach (var (pt, po, pEnd) in Boxes(span, offset, boxEnd))
                    {
                        // The ipco children are kept in file order because ipma refers to them by
                        // 1-based position.
                        if (pt == "ipco") props = Boxes(span, po, pEnd).ToList();
                        else if (pt == "ipma") ReadIpma(span, po, pEnd, ipma);
                    }
                    break;
            }
        }

        var items = new Dictionary<uint, Item>();
        byte[]? exif = null, xmp = null;

        // Items are created only from infe entries, so an id that appears only in iloc or ipma
        // produces no item.
        foreach (var (id, info) in infe)
        {
            var item = new Item { Id = id, Type = info.Type, ContentType = info.ContentType };
            if (iloc.TryGetValue(id, out var loc))
                item.Payload = Gather(file, loc, idat);
            if (ipma.TryGetValue(id, out var assoc))
                foreach (var (index, essential) in assoc)
                    if (index >= 1 && index <= props.Count)
                        Apply(item, span, props[index - 1]);
            // Only the first Exif item is kept. XMP is the payload of the first mime item whose
            // content type contains "rdf+xml".
            if (info.Type == "Exif" && exif is null) exif = TiffFromExifItem(item.Payload);
            else if (info.Type == "mime" && xmp == null && info.ContentType.Contains("rdf+xml", StringComparison.OrdinalIgnoreCase)) xmp = item.Payload;
            items[id] = item;
        }

        // References are applied after every item exists, so the order of iref and iinf in the
        // file does not matter. References from unknown items are dropped.
        foreach (var (type, from, to) in refs)
            if (items.TryGetValue(from, out var item))
                switch (type)
                {
                    // Only the first auxl target is recorded.
                    case "auxl": if (to.Count > 0) item.AlphaOf = to[0]; break;
                    case "dimg": item.Tiles = to; break;
                    case "prem": item.Premultiplied = true; break;
                }

        // When pitm is absent or 0, the first av01 or grid item in enumeration order becomes
        // primary. If there is none, the id is 0.
        var primary = pitm == 0 && items.Count > 0
            ? items.Values.FirstOrDefault(i => i.Type is "av01" or "grid")?.Id ?? 0
            : pitm;
        return new AvifFile { PrimaryId = primary, Items = items, Exif = exif, Xmp = xmp };
    }

    private static void Apply(Item item, ReadOnlySpan<byte> span, (string Type, int Start, int End) box)
    {
        var (type, s, e) = box;
        switch (type)
        {
            // After 4 bytes of version and flags come 32-bit width and height, so 12 bytes are
            // required.
            case "ispe" when e - s >= 12:
                item.Ispe = ((int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s + 4)),
                             (int)BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s + 8)));
                break;
            case "av1C":
                // The whole property is kept, including its 4-byte header, which Obus skips.
                item.Av1C = span.Slice(s, e - s).ToArray();
                break;
            case "colr" when e - s >= 4:
                // The first four bytes name the colour type. An nclx needs 11 bytes: the type,
                // three 16-bit codes and one flag byte. Only the first nclx and the first ICC
                // profile are kept.
                var ctype = Encoding.ASCII.GetString(span.Slice(s, 4));
                if (ctype == "nclx" && e - s >= 11 && item.Nclx is null)
                    item.Nclx = new Nclx(BinaryPrimitives.ReadUInt16BigEndian(span.Slice(s + 4)), BinaryPrimitives.ReadUInt16BigEndian(span.Slice(s + 6)),
                        BinaryPrimitives.ReadUInt16BigEndian(span.Slice(s + 8)), (span[s + 10] & 0x80) != 0);
                else if ((ctype == "rICC" || ctype == "prof") && item.Icc is null)
                    item.Icc = span.Slice(s + 4, e - s - 4).ToArray();
                break;
            case "irot" when e > s:
                // Both irot and imir set HasTransform, so callers can tell "no transform" apart
                // from rotation 0.
                item.Rotation = span[s] & 3;
                item.HasTransform = true;
                break;
            case "imir" when e > s:
                // The low bit of imir selects the mirror axis, 0 or 1.
                item.MirrorAxis = span[s] & 1;
                item.HasTransform = true;
                break;
            // clap has no version or flags, so its eight 32-bit fields start at s and need 32
            // bytes.
            case "clap" when e - s >= 32:
                item.Clap = new Clap(
                    BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s)), BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s + 4)),
                    BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s + 8)), BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s + 12)),
                    BinaryPrimitives.ReadInt32BigEndian(span.Slice(s + 16)), BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s + 20)),
                    BinaryPrimitives.ReadInt32BigEndian(span.Slice(s + 24)), BinaryPrimitives.ReadUInt32BigEndian(span.Slice(s + 28)));
                break;
            case "auxC":
                // auxC is a full box; the aux type string begins after its 4 header bytes and is
                // bounded by e.
                var p = s + 4;
                item.AuxType = CString(span, ref p, e);
                break;
        }
    }

    private static void ReadIref(ReadOnlySpan<byte> span, int start, int end,
        List<(string, uint, List<uint>)> refs)
    {
        // The iref version sets the width of every item id in the box. Each child box's type is
        // the reference type.
        int version = span[start];
        foreach (var (type, offset, boxEnd) in Boxes(span, start + 4, end))
        {
            int p = offset;
            uint from;
            if (version == 0)
            {
                from = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p)); p += 2;
            }
            else
            {
                from = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p)); p += 4;
            }
            int count = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p)); p += 2;
            var to = new List<uint>();
            // Reading stops at the child's end even if count claims more targets.
            for (int i = 0; i < count && p < boxEnd; i++)
                if (version == 0) { to.Add(BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p))); p += 2; }
                else { to.Add(BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p))); p += 4; }
            refs.Add((type, from, to));
        }
    }

    private static void ReadIpma(ReadOnlySpan<byte> span, int start, int end,
        Dictionary<uint, List<(int, bool)>> ipma)
    {
        int version = span[start];
        // Bit 0 of the flags selects 16-bit association entries, each holding a 15-bit index.
        // Otherwise entries are 8-bit with a 7-bit index.
        int flags = span[start + 3];
        int p = start + 4;
        uint count = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p)); p += 4;
        for (uint r = 0; r < count && p < end; r++)
        {
            uint id;
            if (version == 0) { id = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p)); p += 2; }
            else { id = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(p)); p += 4; }
            // The association count is a single byte.
            int n = span[p++];
            var list = new List<(int, bool)>();
            for (int i = 0; i < n && p < end; i++)
                if ((flags & 1) != 0)
                {
                    var v = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(p)); p += 2;
                    // For example, 0x8003 gives index 3 marked essential.
                    list.Add((v & 0x7FFF, (v & 0x8000) != 0));
                }
                else
                {
                    var v = span[p++];
                    // For example, 0x82 gives index 2 marked essential.
                    list.Add((v & 0x7F, (v & 0x80) != 0));
                }
            // A repeated item id replaces the earlier association list.
            ipma[id] = list;
        }
    }

    /// <summary>grid item: rows/columns stored minus one and the output size in pixels.</summary>
    public static Grid ReadGrid(byte[] payload)
    {
        if (payload.Length < 8) throw new InvalidDataException("Damaged AVIF grid description");
        // Bit 0 of the flags byte selects 32-bit output sizes instead of 16-bit ones.
        bool wide = (payload[1] & 1) != 0;
        // Stored values are one less than the count, so a stored 0 means 1 row.
        int rows = payload[2] + 1, columns = payload[3] + 1;
        int width, height;
        if (wide)
        {
            // The wide form needs 4 header bytes plus two 32-bit sizes.
            if (payload.Length < 12) throw new InvalidDataException("Damaged AVIF grid description");
            width = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(4));
            height = (int)BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(8));
        }
        else
        {
            width = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(4));
            height = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(6));
        }
        return new Grid(rows, columns, width, height);
    }

    /// <summary>The OBU stream for an item: av1C configOBUs + payload.</summary>
    public static byte[] Obus(Item item)
    {
        if (item.Payload is null) throw new InvalidDataException("AVIF image item without data");
        var cfg = item.Av1C;
        // The first 4 bytes of av1C are the configuration record header. Any bytes after them are
        // configOBUs placed in front of the payload. Without them, the payload array itself is
        // returned.
        if (cfg is not null && cfg.Length > 4)
        {
            var span = cfg.AsSpan(4);
            if (span.Length > 0)
            {
                var result = new byte[span.Length + item.Payload.Length];
                span.CopyTo(result);
                item.Payload.CopyTo(result, span.Length);
                return result;
            }
        }
        return item.Payload;
    }
}
