using System.Runtime.InteropServices;
using VeltaVex.Core.Native;

namespace VeltaVex.Core;

// The slice of dav1d's C API needed here: settings, AV1 OBU input, and picture
// read-out. dav1d decodes every AVIF item kind, including still-picture OBUs and
// image-sequence frames.
//
// NativeFiles resolves the "dav1d" library name for each platform.
//
// dav1d_data and dav1d_picture are C structs with user-data pointers in the middle
// and the last position. The struct layouts below follow ABI 7.1.0; sequence
// header fields are read at fixed byte offsets.
public static class Dav1d
{
    private const string Library = "dav1d";

    // dav1d reports "try again" as a negated errno, and the supported desktop
    // targets disagree on the number: 11 on Windows and Linux, 35 on Darwin,
    // so both codes are accepted.
    private const int EAgainWindowsLinux = -11;
    /// <summary>
    /// Both values are treated as try again on every platform, not only on the platform that owns
    /// each value.
    /// </summary>
    private const int EAgainMac = -35;

    // ABI 7.1.0 Dav1dSequenceHeader field offsets.
    private const int SeqLayoutOffset = 12;
    private const int SeqPriOffset = 16;
    private const int SeqTrcOffset = 20;
    private const int SeqMtrxOffset = 24;
    private const int SeqHbdOffset = 32;
    private const int SeqColorRangeOffset = 33;

    // Room for Dav1dSettings; dav1d_default_settings fills it.
    private const int SettingsBytes = 256;

    [DllImport(Library)]
    private static extern nint dav1d_version();

    [DllImport(Library)]
    private static unsafe extern void dav1d_default_settings(byte* settings);

    [DllImport(Library)]
    private static unsafe extern int dav1d_open(nint* context, byte* settings);

    [DllImport(Library)]
    private static unsafe extern void dav1d_close(nint* context);

    [DllImport(Library)]
    private static unsafe extern byte* dav1d_data_create(Data* data, nuint size);

    [DllImport(Library)]
    private static unsafe extern void dav1d_data_unref(Data* data);

    [DllImport(Library)]
    private static unsafe extern int dav1d_send_data(nint context, Data* data);

    [DllImport(Library)]
    private static unsafe extern int dav1d_get_picture(nint context, Picture* picture);

    [DllImport(Library)]
    private static unsafe extern void dav1d_picture_unref(Picture* picture);

    public static string Version
    {
        get
        {
            NativeFiles.EnsureResolver();
            // The native version string is copied into a managed string; a null pointer shows as a
            // question mark.
            return Marshal.PtrToStringAnsi(dav1d_version()) ?? "?";
        }
    }

    public static bool IsAvailable
    {
        get
        {
            // Any load failure means unavailable; other exceptions still propagate.
            try { return Version.Length > 0; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
            catch (BadImageFormatException) { return false; }
        }
    }

    public enum Layout
    {
        I400 = 0,
        I420 = 1,
        I422 = 2,
        I444 = 3
    }

    /// <summary>
    /// One decoded AV1 frame, copied out of dav1d-owned memory so the native
    /// buffers can be released immediately. 8-bit planes are one byte per
    /// sample; 10-bit planes keep their samples up in a ushort.
    /// </summary>
    public sealed class Frame
    {
        public int Width;
        public int Height;
        public int BitDepth;
        public Layout Layout;
        public bool FullRange;
        public int Primaries;
        public int Transfer;
        public int Matrix;

        public ushort[] Y = Array.Empty<ushort>();
        public ushort[] U = Array.Empty<ushort>();
        public ushort[] V = Array.Empty<ushort>();
        public int ChromaWidth;
        public int ChromaHeight;
    }

    /// <summary>
    /// Decode one AV1 data unit (an OBU stream: still-picture or image-sequence
    /// frame) with a single worker and no frame threading.
    /// </summary>
    public static unsafe Frame Decode(ReadOnlySpan<byte> obus)
    {
        NativeFiles.EnsureResolver();

        var settings = stackalloc byte[SettingsBytes];
        dav1d_default_settings(settings);
        *(int*)(settings + 0) = 1; // n_threads
        *(int*)(settings + 4) = 1; // max_frame_delay

        nint context = 0;
        var openResult = dav1d_open(&context, settings);
        if (openResult < 0)
        {
            throw new InvalidDataException($"dav1d could not start (error {openResult})");
        }

        try
        {
            Data data = default;
            var buffer = dav1d_data_create(&data, (nuint)obus.Length);
            // A null buffer leaves data empty, so the finally block below does not unref it.
            if (buffer == null)
            {
                throw new OutOfMemoryException("dav1d could not allocate the input buffer");
            }

            obus.CopyTo(new Span<byte>(buffer, obus.Length));

            try
            {
                Picture pic = default;
                var pendingWhileEmpty = 0;
                while (true)
                {
                    // Once dav1d has consumed all input, Size reaches 0 and the loop only drains
                    // pictures.
                    var sendResult = data.Size > 0 ? dav1d_send_data(context, &data) : 0;
                    if (sendResult < 0 && !IsAgain(sendResult))
                    {
                        throw new InvalidDataException($"dav1d rejected the AV1 data (error {sendResult})");
                    }

                    var pictureResult = dav1d_get_picture(context, &pic);
                    if (pictureResult == 0)
                    {
                        // The picture is copied into managed arrays before unref, because the
                        // planes belong to dav1d.
                        try { return Copy(&pic); }
                        finally { dav1d_picture_unref(&pic); }
                    }

                    if (!IsAgain(pictureResult))
                    {
                        throw new InvalidDataException($"dav1d could not decode the image (error {pictureResult})");
                    }

                    // Try again with input still pending loops straight back to send more data.
                    if (data.Size == 0)
                    {
                        // No picture ready and nothing left to send: the data unit
                        // held no decodable frame (a header-only or empty unit).
                        if (++pendingWhileEmpty > 64)
                        {
                            throw new InvalidDataException("dav1d produced no picture for this AVIF item");
                        }
                    }
                }
            }
            finally
            {
                // Unref only while dav1d has not consumed the data; once sent in full, dav1d owns
                // and releases it.
                if (data.Size > 0)
                {
                    dav1d_data_unref(&data);
                }
            }
        }
        finally
        {
            // Runs whether decoding succeeds or throws, so the context never outlives the call.
            dav1d_close(&context);
        }
    }

    private static bool IsAgain(int code) =>
        code == EAgainMac || code == EAgainWindowsLinux;

    private static unsafe Frame Copy(Picture* pic)
    {
        var width = pic->P.W;
        var height = pic->P.H;
        var bpc = pic->P.Bpc;
        var layout = (Layout)pic->P.Layout;

        var frame = new Frame
        {
            Width = width,
            Height = height,
            BitDepth = bpc,
            Layout = layout
        };

        if (pic->SeqHdr != 0)
        {
            var seq = (byte*)pic->SeqHdr;
            frame.Primaries = *(int*)(seq + SeqPriOffset);
            frame.Transfer = *(int*)(seq + SeqTrcOffset);
            frame.Matrix = *(int*)(seq + SeqMtrxOffset);
            // Without a sequence header, primaries, transfer and matrix stay 0 and the range stays
            // limited.
            frame.FullRange = seq[SeqColorRangeOffset] != 0;
        }

        frame.Y = CopyPlane((byte*)pic->Data0, pic->Stride0, width, height, bpc);

        if (layout != Layout.I400)
        {
            var subX = layout != Layout.I444 ? 1 : 0;
            var subY = layout == Layout.I420 ? 1 : 0;
            // Rounds odd sizes up: a 4:2:0 image 5 pixels wide has 3 chroma columns.
            frame.ChromaWidth = (width + subX) >> subX;
            frame.ChromaHeight = (height + subY) >> subY;
            frame.U = CopyPlane((byte*)pic->Data1, pic->Stride1, frame.ChromaWidth, frame.ChromaHeight, bpc);
            // Both chroma planes share one stride in dav1d, so U and V both read Stride1.
            frame.V = CopyPlane((byte*)pic->Data2, pic->Stride1, frame.ChromaWidth, frame.ChromaHeight, bpc);
        }

        return frame;
    }

    // Stride is in bytes (dav1d's aligned line stride) for both 8-bit and
    // high-bitdepth pictures.
    private static unsafe ushort[] CopyPlane(byte* source, nint stride, int width, int height, int bpc)
    {
        // Any depth above 8 is read as two-byte samples.
        var result = new ushort[width * height];
        for (var y = 0; y < height; y++)
        {
            // Stride is a byte count, so row addressing is the same for 8-bit and high-bitdepth
            // planes.
            var row = source + y * stride;
            var dst = y * width;
            if (bpc == 8)
            {
                for (var x = 0; x < width; x++)
                {
                    result[dst + x] = row[x];
                }
            }
            else
            {
                var samples = (ushort*)row;
                for (var x = 0; x < width; x++)
                {
                    result[dst + x] = samples[x];
                }
            }
        }

        return result;
    }

    // Dav1dUserData { const uint8_t *data; Dav1dRef *ref; } and Dav1dDataProps
    // ({ i64 timestamp, i64 duration, i64 offset; size_t size;
    // Dav1dUserData user_data; }).
    [StructLayout(LayoutKind.Sequential)]
    private struct UserData
    {
        public nint Data;
        public nint Ref;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataProps
    {
        public long Timestamp;
        public long Duration;
        public long Offset;
        public nuint Size;
        public UserData User;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Data
    {
        /// <summary>
        /// Field order must match the C struct exactly; dav1d reads and writes Size and Ref through
        /// this pointer.
        /// </summary>
        public nint Ptr;
        public nuint Size;
        public nint Ref;
        public DataProps Props;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PictureParameters
    {
        public int W;
        public int H;
        public int Layout;
        public int Bpc;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Picture
    {
        /// <summary>
        /// Layout must match the native Dav1dPicture field for field, including reserved slots,
        /// since dav1d writes the whole struct.
        /// </summary>
        public nint SeqHdr;
        public nint FrameHdr;
        public nint Data0;
        public nint Data1;
        public nint Data2;
        public nint Stride0;
        public nint Stride1;
        public PictureParameters P;
        public DataProps M;
        public nint ContentLight;
        public nint MasteringDisplay;
        public nint ItutT35;
        public nuint NItutT35;
        public nuint Reserved0;
        public nuint Reserved1;
        public nuint Reserved2;
        public nuint Reserved3;
        public nint FrameHdrRef;
        public nint SeqHdrRef;
        public nint ContentLightRef;
        public nint MasteringDisplayRef;
        public nint ItutT35Ref;
        public nuint ReservedRef0;
        public nuint ReservedRef1;
        public nuint ReservedRef2;
        public nuint ReservedRef3;
        public nint Ref;
        public nint AllocatorData;
    }
}
