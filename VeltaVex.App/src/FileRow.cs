/*
 * Holds one bindable list row per file, raising PropertyChanged for WPF. A row comes either from a
 * fresh scan, where convertibility picks Queued or Skipped, or from a HistoryRecord restored
 * as-is. ToRecord turns it back into a record for saving. Apply copies a conversion outcome onto
 * the row and rebuilds its Detail text. A State change also notifies the derived StateText,
 * StateTone, IsDone and IsWorking.
 */
using System;
using System.ComponentModel;
using System.IO;

using VeltaVex.App.Controls;
using VeltaVex.Core;

namespace VeltaVex.App;

public sealed class FileRow : INotifyPropertyChanged
{
    public FileRow(ScannedInput input)
    {
        Path = input.Path;
        Kind = input.Kind;
        Name = System.IO.Path.GetFileName(input.Path);
        Folder = System.IO.Path.GetDirectoryName(input.Path) ?? "";
        // If the length can't be read, InputBytes stays 0, and a convertible row then shows "0 B".
        try { InputBytes = new FileInfo(input.Path).Length; }
        catch (IOException) { }
        // Kinds that need no conversion start as Skipped, with a detail such as "Already a …"
        // instead of a size.
        State = FormatSniffer.IsConvertible(Kind) ? RowState.Queued : RowState.Skipped;
        Detail = FormatSniffer.IsConvertible(Kind) ? Format.Bytes(InputBytes) : $"Already a {FormatSniffer.Describe(Kind)}";
    }

    /// <summary>Rows remembered from an earlier session start finished, so relaunching the
    /// app shows what already went through without forcing a reconvert.</summary>
    public FileRow(HistoryRecord record)
    {
        Path = record.Path;
        Kind = record.Kind;
        Name = System.IO.Path.GetFileName(record.Path);
        Folder = System.IO.Path.GetDirectoryName(record.Path) ?? "";
        InputBytes = record.InputBytes;
        Output = record.Output;
        OutputBytes = record.OutputBytes;
        // Backing fields are set directly, so restored State and Detail raise no notifications.
        // When keeps the recorded time instead of DateTime.Now.
        _state = record.State;
        _detail = record.Detail;
        When = record.When;
    }

    public HistoryRecord ToRecord() => new(
        Path, Kind, Output, InputBytes, OutputBytes, State, Detail, When);

    public string Path { get; }
    public string Name { get; }
    public string Folder { get; }
    public SourceKind Kind { get; }
    public long InputBytes { get; }
    public string KindText => FormatSniffer.Describe(Kind).ToUpperInvariant();
    public Tone KindTone => Chip.ToneFor(Kind);
    public bool Convertible => FormatSniffer.IsConvertible(Kind);

    RowState _state;
    public RowState State
    {
        get => _state;
        set
        {
            // Setting the same state again raises nothing.
            if (_state == value) return;
            _state = value;
            Notify();
            // The derived properties have no setters, so the UI only refreshes them through these
            // explicit notifications.
            Notify(nameof(StateText));
            Notify(nameof(StateTone));
            Notify(nameof(IsDone));
            Notify(nameof(IsWorking));
        }
    }

    string _detail = "";
    /// <summary>
    /// Unlike State, Detail notifies on every set, even when the value is unchanged.
    /// </summary>
    public string Detail { get => _detail; set { _detail = value; Notify(); } }
    public DateTime When { get; private set; } = DateTime.Now;
    public string? Output { get; private set; }
    public long OutputBytes { get; private set; }

    public bool IsDone => State == RowState.Done;
    public bool IsWorking => State == RowState.Working;

    public string StateText => State switch
    {
        RowState.Queued => "Queued",
        RowState.Working => "Converting",
        RowState.Done => "Done",
        RowState.Skipped => "Skipped",
        RowState.Failed => "Failed",
        RowState.CodecMissing => "Needs codec",
        RowState.Cancelled => "Cancelled",
        _ => "",
    };

    public Tone StateTone => State switch
    {
        RowState.Done => Tone.Mint,
        RowState.Working => Tone.Primary,
        RowState.Failed or RowState.CodecMissing => Tone.Rose,
        RowState.Skipped or RowState.Cancelled => Tone.Amber,
        _ => Tone.Neutral,
    };

    public void Apply(FileOutcome outcome)
    {
        Output = outcome.Output;
        OutputBytes = outcome.OutputBytes;
        // Any status not listed, failures included, ends as Failed.
        State = outcome.Status switch
        {
            OutcomeStatus.Converted => RowState.Done,
            OutcomeStatus.Skipped => RowState.Skipped,
            OutcomeStatus.CodecMissing => RowState.CodecMissing,
            OutcomeStatus.Cancelled => RowState.Cancelled,
            _ => RowState.Failed,
        };
        // Suppose a.heic of 2,621,440 bytes converts to a.jpg of 819,200 bytes. The detail reads
        // "2.5 MB → 800 KB · JPG". If the output stem differs, as in "a (1).jpg", it appends " ·
        // saved as a (1).jpg". Outcomes other than Converted show their message, or else
        // StateText.
        Detail = outcome.Status == OutcomeStatus.Converted
            ? $"{Format.Bytes(outcome.InputBytes)} → {Format.Bytes(outcome.OutputBytes)} · {System.IO.Path.GetExtension(outcome.Output ?? "").TrimStart('.').ToUpperInvariant()}"
              + (outcome.Output is { } saved
                 && !string.Equals(System.IO.Path.GetFileNameWithoutExtension(saved), System.IO.Path.GetFileNameWithoutExtension(Path), StringComparison.OrdinalIgnoreCase)
                  ? $" · saved as {System.IO.Path.GetFileName(saved)}"
                  : "")
            : outcome.Message ?? StateText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the property name when a setter calls Notify() with no argument.
    /// </summary>
    void Notify([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
