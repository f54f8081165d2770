using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

using VeltaVex.Core;

namespace VeltaVex.App;

/// <summary>
/// What the program remembers across launches: the trial count and the output choices, so a
/// user sets them once. Kept as JSON in the folder that also holds the history, the key and the
/// log.
/// </summary>
public sealed class Settings
{
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VeltaVex");

    static string FilePath => Path.Combine(Folder, "settings.json");

    static readonly ConversionOptions Defaults = new();

    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    public int ConversionsDone { get; set; }
    public OutputFormat Format { get; set; } = Defaults.Format;
    public OutputMode Mode { get; set; } = Defaults.Mode;
    public string? OutputFolder { get; set; } = Defaults.OutputFolder;
    public bool SkipIfExists { get; set; } = Defaults.SkipIfExists;
    public bool KeepMetadata { get; set; } = Defaults.KeepMetadata;
    public bool KeepTimestamps { get; set; } = Defaults.KeepTimestamps;
    public int JpegQuality { get; set; } = Defaults.JpegQuality;

    public ConversionOptions ToOptions() => new()
    {
        Format = Format,
        Mode = Mode,
        OutputFolder = OutputFolder,
        SkipIfExists = SkipIfExists,
        KeepMetadata = KeepMetadata,
        KeepTimestamps = KeepTimestamps,
        JpegQuality = JpegQuality,
    };

    /// <summary>A missing or damaged file gives the defaults rather than stopping the start.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath)) return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json) ?? new();
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        { /* damaged settings fall back to the defaults */ }
        return new();
    }

    /// <summary>Write-to-temp-then-rename, as HistoryStore does, so a crash never truncates the file.</summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
