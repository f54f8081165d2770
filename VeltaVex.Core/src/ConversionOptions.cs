namespace VeltaVex.Core;

/// <summary>
/// The choices that shape one conversion; the defaults keep the original and its metadata and
/// put a good-quality copy beside it.
/// </summary>
public sealed record ConversionOptions
{
    public OutputFormat Format { get; init; } = OutputFormat.Auto;
    public OutputMode Mode { get; init; } = OutputMode.BesideOriginal;
    /// <summary>Used only by <see cref="OutputMode.Folder"/>.</summary>
    public string? OutputFolder { get; init; }
    public bool SkipIfExists { get; init; }
    public bool KeepMetadata { get; init; } = true;
    public bool KeepTimestamps { get; init; } = true;
    public int JpegQuality { get; init; } = 90;
}

/// <summary>
/// The result for one file, so a batch can report every file without any one of them throwing.
/// </summary>
public sealed record FileOutcome(
    string Source,
    SourceKind Kind,
    string? Output,
    OutcomeStatus Status,
    string? Message,
    long InputBytes,
    long OutputBytes,
    TimeSpan Elapsed);
