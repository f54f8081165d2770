using System;
using System.IO;

using VeltaVex.Core;
using static VeltaVex.Core.Licensing;

namespace VeltaVex.App;

/// <summary>
/// The whole licensing surface the UI is allowed to see. A Store build is always unlocked.
/// </summary>
public sealed class LicenseState
{
    public const int TrialConversions = 25;
    public const string BuyUrl = "https://shop.example/buy/";

    readonly Settings _settings;
    Payload? _payload;

    static string KeyFile => System.IO.Path.Combine(Settings.Folder, "license.key");

    public LicenseState(Settings settings)
    {
        _settings = settings;
        // Store builds skip local key verification entirely.
        if (App.IsStoreBuild) return;
        // Any key that fails verification or cannot be read leaves the app locked rather than
        // raising.
        try
        {
            if (File.Exists(KeyFile))
            {
                // The key is checked against today's date, so a key valid for a date range can
                // stop unlocking on a later launch.
                var r = Licensing.Verify(File.ReadAllText(KeyFile), DateOnly.FromDateTime(DateTime.Today), "AwmhPQ3K+nVv+0Ol/R8tMF2LNgM690EN337KbO98zdc=");
                if (r.Ok) _payload = r.Payload;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { /* unreadable key == unactivated, not a crash */ }
    }

    public bool IsUnlocked => App.IsStoreBuild || _payload is not null;
    public string Holder => _payload?.Name ?? "";

    /// <summary>
    /// Never negative: once 25 conversions are counted the remaining trial stays at 0.
    /// </summary>
    public int TrialRemaining => Math.Max(0, TrialConversions - _settings.ConversionsDone);

    public void CountConversion()
    {
        _settings.ConversionsDone++;
        // During the trial every conversion is saved; once unlocked, every tenth keeps the
        // count honest across crashes without hitting the disk at queue speed.
        if (!IsUnlocked || _settings.ConversionsDone % 10 == 0) _settings.Save();
    }

    public Result TryActivate(string key)
    {
        // The key is verified before anything is written, so an invalid key never replaces a saved
        // one.
        var result = Licensing.Verify(key, DateOnly.FromDateTime(DateTime.Today), "AwmhPQ3K+nVv+0Ol/R8tMF2LNgM690EN337KbO98zdc=");
        if (!result.Ok) return result;
        // The trimmed key is saved, so surrounding whitespace from a paste does not reach the
        // file.
        try { Directory.CreateDirectory(Settings.Folder); File.WriteAllText(KeyFile, key.Trim()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return new Result(false, $"The key is valid but could not be saved: {e.Message}", result.Payload); }
        _payload = result.Payload;
        return result;
    }
}
