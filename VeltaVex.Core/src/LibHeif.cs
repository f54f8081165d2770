/*
 * Decodes the primary image of a HEIF file into a tightly packed 8-bit RGBA buffer through
 * P/Invoke into libheif. Decode allocates a context, reads the caller's array in place while it is
 * pinned, and takes the primary image handle. It then decodes that image to interleaved RGBA and
 * copies it row by row into a Frame. Each native object is released in a finally, in reverse order
 * of acquisition. Native calls are preceded by NativeFiles.EnsureResolver so that the bare name
 * resolves through its candidate paths.
 */
using System.Runtime.InteropServices;
using VeltaVex.Core.Native;

namespace VeltaVex.Core;

/// <summary>libheif decodes the HEVC inside HEIF/HEIC.</summary>
public static class LibHeif
{
    /// <summary>
    /// Bare name handed to NativeFiles' import resolver, which also loads the de265 libraries
    /// beside it.
    /// </summary>
    private const string Library = "heif";

    // libheif's heif_colorspace, heif_chroma and heif_channel values.
    private const int ColorspaceRgb = 1;
    private const int ChromaInterleavedRgba = 11;
    /// <summary>
    /// Interleaved RGBA is a single plane, so width, height and plane are all queried with this
    /// channel.
    /// </summary>
    private const int ChannelInterleaved = 10;

    public static string Version
    {
        // EnsureResolver must run before the first native call so the import is looked up through
        // NativeFiles; a null version pointer becomes "?".
        get { NativeFiles.EnsureResolver(); return Marshal.PtrToStringAnsi(heif_get_version()) ?? "?"; }
    }

    public static bool IsAvailable
    {
        // Failing to load or bind the library reports false instead of throwing; other exceptions
        // still propagate.
        get { try { return Version.Length > 0; } catch (DllNotFoundException) { return false; } catch (EntryPointNotFoundException) { return false; } catch (BadImageFormatException) { return false; } }
    }

    /// <summary>Decodes the primary image to 8-bit RGBA.</summary>
    public static unsafe Frame Decode(byte[] file)
    {
        NativeFiles.EnsureResolver();
        var ctx = heif_context_alloc();
        if (ctx == IntPtr.Zero) throw new OutOfMemoryException("libheif could not allocate a context");
        try
        {
            // Uses half the processor count, held between 1 and 4: 12 processors give 4, and 2 or
            // 1 give 1.
            heif_context_set_max_decoding_threads(ctx, Math.Clamp(Environment.ProcessorCount / 2, 1, 4));

            fixed (byte* data = file)
            {
                // The without-copy read keeps pointers into file, so the handle and image work
                // stays inside this fixed block, where the array is pinned.
                Check(heif_context_read_from_memory_without_copy(ctx, data, (nuint)file.Length, IntPtr.Zero), "read this HEIC");

                IntPtr handle = IntPtr.Zero;
                Check(heif_context_get_primary_image_handle(ctx, &handle), "find the primary image");
                try
                {
                    // The alpha flags come from the handle, before decoding.
                    var frame = new Frame
                    {
                        HasAlpha = heif_image_handle_has_alpha_channel(handle) != 0,
                        Premultiplied = heif_image_handle_is_premultiplied_alpha(handle) != 0,
                    };

                    IntPtr image = IntPtr.Zero;
                    // Requesting RGB colorspace with interleaved RGBA chroma yields four bytes per
                    // pixel in one plane.
                    Check(heif_decode_image(handle, &image, ColorspaceRgb, ChromaInterleavedRgba, IntPtr.Zero), "decode the HEVC image");
                    try
                    {
                        frame.Width = heif_image_get_width(image, ChannelInterleaved);
                        frame.Height = heif_image_get_height(image, ChannelInterleaved);
                        // stride is libheif's row pitch and may exceed Width*4, so rows are copied
                        // one at a time.
                        byte* plane = heif_image_get_plane_readonly(image, ChannelInterleaved, out int stride);
                        if (plane == null || frame.Width <= 0 || frame.Height <= 0)
                            throw new InvalidDataException("libheif returned no pixels");

                        // The output is packed: a 3x2 image gets Stride 12 and a 24-byte Rgba,
                        // whatever the native stride is.
                        frame.Stride = frame.Width * 4;
                        frame.Rgba = new byte[frame.Stride * frame.Height];
                        for (int y = 0; y < frame.Height; y++)
                            new ReadOnlySpan<byte>(plane + (long)y * stride, frame.Stride).CopyTo(frame.Rgba.AsSpan(y * frame.Stride));
                        return frame;
                    }
                    finally { heif_image_release(image); }
                }
                finally { heif_image_handle_release(handle); }
            }
        }
        finally { heif_context_free(ctx); }
    }

    /// <summary>
    /// Code 0 is success. Otherwise the library's message is used when present, or else code and
    /// subcode: code 5 with subcode 7 gives "libheif error 5.7".
    /// </summary>
    private static void Check(Error error, string what)
    {
        if (error.Code == 0) return;
        string? message = error.Message != IntPtr.Zero ? Marshal.PtrToStringAnsi(error.Message) : null;
        throw new InvalidDataException($"Could not {what}: {message ?? $"libheif error {error.Code}.{error.Subcode}"}");
    }

    /// <summary>
    /// After Decode, Rgba holds Height rows of Stride bytes, with Stride equal to Width*4.
    /// </summary>
    public sealed class Frame
    {
        public int Width, Height;
        public bool HasAlpha, Premultiplied;
        public byte[] Rgba = [];
        public int Stride;
    }

    /// <summary>
    /// Field order and types must match libheif's error struct for the by-value returns below to
    /// marshal.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Error
    {
        public int Code;
        public int Subcode;
        public IntPtr Message;
    }

    [DllImport(Library)] private static extern IntPtr heif_get_version();
    [DllImport(Library)] private static extern IntPtr heif_context_alloc();
    [DllImport(Library)] private static extern void heif_context_free(IntPtr ctx);
    [DllImport(Library)] private static extern void heif_context_set_max_decoding_threads(IntPtr ctx, int threads);
    /// <summary>
    /// mem is not copied and must stay valid while the context reads from it.
    /// </summary>
    [DllImport(Library)] private static extern unsafe Error heif_context_read_from_memory_without_copy(IntPtr ctx, byte* mem, UIntPtr size, IntPtr options);
    [DllImport(Library)] private static extern unsafe Error heif_context_get_primary_image_handle(IntPtr ctx, IntPtr* handle);
    [DllImport(Library)] private static extern void heif_image_handle_release(IntPtr handle);
    [DllImport(Library)] private static extern int heif_image_handle_has_alpha_channel(IntPtr handle);
    [DllImport(Library)] private static extern int heif_image_handle_is_premultiplied_alpha(IntPtr handle);
    [DllImport(Library)] private static extern unsafe Error heif_decode_image(IntPtr handle, IntPtr* image, int colorspace, int chroma, IntPtr options);
    [DllImport(Library)] private static extern void heif_image_release(IntPtr image);
    [DllImport(Library)] private static extern int heif_image_get_width(IntPtr image, int channel);
    [DllImport(Library)] private static extern int heif_image_get_height(IntPtr image, int channel);
    [DllImport(Library)] private static extern unsafe byte* heif_image_get_plane_readonly(IntPtr image, int channel, out int stride);
}
