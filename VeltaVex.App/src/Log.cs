using System;
using System.IO;

namespace VeltaVex.App;

/// <summary>
/// Quiet failure is the worst kind of failure for a tool people trust with their photos:
/// if a codec misbehaves we want the trail, not a shrug.
/// </summary>
public static class Log
{
    static readonly object Gate = new();

    /// <summary>
    /// Logging must never throw: a failure to write the log is swallowed so it cannot mask the
    /// error being logged.
    /// </summary>
    public static void Write(string text)
    {
        try
        {
            // The lock serialises appends from the dispatcher and background threads into one
            // file.
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.Folder);
                File.AppendAllText(Path.Combine(Settings.Folder, "log.txt"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}\n");
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
