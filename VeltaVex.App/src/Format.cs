/*
 * Turns byte counts, file counts and durations into short UI strings, using 1024-based units.
 */
using System;
using System.Windows;

namespace VeltaVex.App;

public static class Format
{
    /// <summary>
    /// 1023 gives "1023 B", 1536 gives "1.5 KB", and anything from 1 GiB up gets two decimals.
    /// </summary>
    public static string Bytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024d:0.#} KB",
        < 1024 * 1024 * 1024 => $"{bytes / 1024d / 1024:0.#} MB",
        _ => $"{bytes / 1024d / 1024 / 1024:0.##} GB",
    };

    public static string Files(int n) => n == 1
        ? "1 file"
        : $"{n} files";

    /// <summary>
    /// 90 seconds gives "1 min 30 s", and 0.4 seconds gives "400 ms".
    /// </summary>
    public static string Duration(TimeSpan t) => t.TotalSeconds switch
    {
        < 1 => $"{t.TotalMilliseconds:0} ms",
        < 60 => $"{t.TotalSeconds:0.#} s",
        _ => $"{(int)t.TotalMinutes} min {t.Seconds} s",
    };
}
