using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Media.Imaging;

using VeltaVex.Core;

namespace VeltaVex.App;

/// <summary>
/// "Can this machine decode modern formats" is answered by trying to decode a real sample
/// instead of checking whether a codec pack is installed. The probing is local and the
/// samples ride inside the app.
/// </summary>
public static class Codecs
{
    /// <summary>
    /// Store product ids passed to OpenStore; each maps to one of the extensions named in
    /// MissingMessage.
    /// </summary>
    public const string HeifStoreId = "9PMMSR1CGPWG";
    public const string HevcStoreId = "9NMZLZ57R3T7";
    public const string HevcManufacturerStoreId = "9N4WGH0Z6VHQ";
    public const string Av1StoreId = "9MVZQVXJBQ9V";

    static Status? _cached;

    /// <summary>
    /// The result is cached for the process until ForgetProbe clears it, since each probe decodes
    /// two images.
    /// </summary>
    public static Status Probe() => _cached ??= new Status(
        CanDecode(App.Fixture("probe.heic")),
        CanDecode(App.Fixture("probe.avif")));

    /// <summary>A user who installs codecs should not have to restart the app to notice.</summary>
    public static void ForgetProbe() => _cached = null;

    static bool CanDecode(byte[]? bytes)
    {
        // A missing bundled sample counts as "cannot decode", so the UI errs toward asking for
        // codecs.
        if (bytes is null) return false;
        try
        {
            using var stream = new MemoryStream(bytes);
            var decoder = BitmapDecoder.Create(stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            // A decoder that opens but yields no frame or a zero width is treated as unusable.
            return decoder.Frames.Count > 0 && decoder.Frames[0].PixelWidth > 0;
        }
        catch (Exception e) when (e is NotSupportedException or FileFormatException
                                  or System.Runtime.InteropServices.COMException or IOException)
        { return false; }
    }

    public static string MissingMessage(SourceKind kind) => kind switch
    {
        SourceKind.Heif => "Windows needs the free HEIF Image Extensions and the HEVC Video Extensions to open HEIC photos.",
        SourceKind.Avif => "Windows needs the free HEIF Image Extensions and the AV1 Video Extension to open AVIF images.",
        _ => "Windows has no decoder for this file.",
    };

    /// <summary>
    /// Falls back to the web listing when the store protocol handler is unavailable.
    /// </summary>
    public static void OpenStore(string productId)
    {
        try
        {
            Process.Start(new ProcessStartInfo($"ms-windows-store://pdp/?ProductId={productId}") { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        { Process.Start(new ProcessStartInfo($"https://apps.microsoft.com/detail/{productId}") { UseShellExecute = true }); }
    }

    public sealed record Status(bool Heic, bool Avif);
}
