using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VeltaVex.Core.Native;

/// <summary>Finds the native decoders (dav1d, libheif) by their bare names, beside the application
/// or in a runtimes/&lt;rid&gt;/native directory.</summary>
internal static class NativeFiles
{
    /// <summary>Libraries from the same directory that are loaded before the named one; libheif
    /// needs its HEVC decoder (libde265).</summary>
    private static readonly Dictionary<string, string[]> Siblings = new()
    {
        ["heif"] = ["de265"],
    };

    private static readonly object InitLock = new();
    private static bool _installed;

    public static void EnsureResolver()
    {
        lock (InitLock)
        {
            if (_installed) return;
            // The resolver can be set only once per assembly, so the flag under the lock guards
            // against a second call throwing.
            NativeLibrary.SetDllImportResolver(typeof(NativeFiles).Assembly, (name, _, _) =>
            {
                // Returning zero sends other names to the default probing.
                if (name is not ("dav1d" or "heif")) return IntPtr.Zero;
                foreach (string path in Candidates(name))
                {
                    if (!File.Exists(path)) continue;
                    string dir = Path.GetDirectoryName(path)!;
                    // Files whose names contain the sibling name are preloaded from the same
                    // directory so the dependency resolves without a system search path.
                    foreach (string sibling in Siblings.GetValueOrDefault(name, []))
                        foreach (string extra in Directory.GetFiles(dir, "*" + sibling + "*"))
                            NativeLibrary.TryLoad(extra, out _);
                    // A candidate that exists but fails to load falls through to the next one.
                    if (NativeLibrary.TryLoad(path, out var handle)) return handle;
                }
                return IntPtr.Zero;
            });
            _installed = true;
        }
    }

    /// <summary>Every spelling of the file name, under runtimes/&lt;rid&gt;/native (the process's
    /// runtime identifier, then os-arch) and directly in the application and assembly
    /// directories.</summary>
    public static IEnumerable<string> Candidates(string baseName)
    {
        bool win = OperatingSystem.IsWindows(), mac = OperatingSystem.IsMacOS();
        // Windows builds may be named with or without the lib prefix.
        string[] files = win ? ["lib" + baseName + ".dll", baseName + ".dll"]
            : mac ? ["lib" + baseName + ".dylib"]
            : ["lib" + baseName + ".so"];

        string os = win ? "win" : mac ? "osx" : "linux";
        string arch = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "arm64",
            var a => a.ToString().ToLowerInvariant(),
        };
        // The process runtime identifier may already be the plain os-arch form, so duplicates are
        // dropped.
        var rids = new[] { RuntimeInformation.RuntimeIdentifier, $"{os}-{arch}" }.Distinct();

        // Single-file or shadow-copied apps can have an empty or different assembly location,
        // hence both directories and the empty check.
        foreach (string dir in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(typeof(NativeFiles).Assembly.Location) ?? "" }.Distinct())
        {
            if (string.IsNullOrEmpty(dir)) continue;
            foreach (string file in files)
            {
                foreach (string rid in rids)
                    yield return Path.Combine(dir, "runtimes", rid, "native", file);
                yield return Path.Combine(dir, file);
            }
        }
    }
}
