using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using VeltaVex.Core;

namespace VeltaVex.App;

/// <summary>
/// The remembered rows, kept together in one JSON file under the settings folder. Capped
/// because a power user's queue must not grow forever.
/// </summary>
public sealed record HistoryRecord(
    string Path,
    SourceKind Kind,
    string? Output,
    long InputBytes,
    long OutputBytes,
    RowState State,
    string Detail,
    DateTime When);

public static class HistoryStore
{
    /// <summary>
    /// Save writes only the first 300 records in the order given, so callers must put the rows to
    /// keep first.
    /// </summary>
    public const int Cap = 300;

    static string FilePath => System.IO.Path.Combine(Settings.Folder, "history.json");

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    public static List<HistoryRecord> Load()
    {
        try
        {
            // A file holding the JSON literal null deserialises to null and is turned into an
            // empty list.
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<List<HistoryRecord>>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { /* drop the damaged remembrance, keep the app */ }
        return new();
    }

    /// <summary>Write-to-temp-then-rename: a crash mid-write must not leave the remembered
    /// list of a user's photos truncated.</summary>
    public static void Save(IEnumerable<HistoryRecord> records)
    {
        try
        {
            Directory.CreateDirectory(Settings.Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(records.Take(Cap).ToList(), Json));
            // The rename replaces the old file in one step; if anything earlier fails, the
            // previous history stays as it was and the stray .tmp is overwritten next time.
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
