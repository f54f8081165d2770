/*
 * Keeps a queue of rows built from remembered history, start-up files, dropped paths and picked
 * files, and hands the queued rows to the Core converter as one batch. One Settings object, loaded
 * at construction, feeds the licence state, backs the options panel and supplies each batch's
 * conversion options. A batch marks its rows Working, applies progress reports as they arrive and
 * then the final outcomes in order, counts converted files against the trial, and saves history
 * and settings; closing the window saves both again. The licence text and the codec strip are
 * refreshed at start-up, after every batch, and after an activation or a codec re-check.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using Microsoft.Win32;
using VeltaVex.Core;

namespace VeltaVex.App;

/// <summary>
/// The one window: the queue, the output options, the licence and the codec help. It joins the
/// program's parts; the work itself happens in the Core's Converter.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by the licence state, the options panel binding and ToOptions, so whatever the panel
    /// changes is what the next batch converts with.
    /// </summary>
    readonly Settings _settings = Settings.Load();
    readonly LicenseState _license;
    /// <summary>The bundled decoders first; Windows' own codecs are the last resort.</summary>
    readonly Converter _converter = new(
        [new AvifDecoder(), new HeifDecoder(), new WebPDecoder(), new WindowsCodecDecoder()], new RecycleBin());
    readonly ObservableCollection<FileRow> _rows = new();
    /// <summary>
    /// Set only while a batch runs; OnCancel reaches the batch through it and the finally block
    /// clears it.
    /// </summary>
    CancellationTokenSource? _batch;

    public MainWindow()
    {
        InitializeComponent();
        Title += " " + App.Version;
        // Built here rather than as a field initializer because it needs _settings, which is
        // already loaded by the time the body runs.
        _license = new LicenseState(_settings);
        FormatBox.ItemsSource = Enum.GetValues<OutputFormat>();
        ModeBox.ItemsSource = Enum.GetValues<OutputMode>();
        OptionsPanel.DataContext = _settings;
        RowList.ItemsSource = _rows;
        // Add compares only against Queued or Working rows, so a remembered row in a finished
        // state does not stop the same path from being queued again.
        foreach (var record in HistoryStore.Load()) _rows.Add(new FileRow(record));
        Add(App.StartupFiles);
        ShowLicence();
        ShowCodecStrip();
    }

    /// <summary>A path already waiting in the queue is not queued twice.</summary>
    void Add(IEnumerable<string> paths)
    {
        // The path comparison ignores case. Rows that are done, failed, skipped or cancelled do
        // not count, so a finished file can be converted again.
        foreach (var input in InputScanner.Scan(paths))
            if (!_rows.Any(r => r.State is RowState.Queued or RowState.Working && string.Equals(r.Path, input.Path, StringComparison.OrdinalIgnoreCase)))
                _rows.Add(new FileRow(input));
    }

    void OnDrop(object sender, DragEventArgs e)
    {
        // Drops that carry no file list, such as plain text, are ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths) Add(paths);
    }

    void OnAdd(object sender, RoutedEventArgs e)
    {
        // Each input extension gets a leading star, and the extensions are joined by semicolons.
        // All files stays offered because the scanner sniffs the bytes of each file it is given.
        var dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = "Images|" + string.Join(";", FormatSniffer.InputExtensions.Select(x => "*" + x)) + "|All files|*.*",
        };
        if (dialog.ShowDialog(this) == true) Add(dialog.FileNames);
    }

    async void OnConvert(object sender, RoutedEventArgs e)
    {
        // A snapshot: rows added while the batch runs stay Queued and wait for the next Convert.
        var queued = _rows.Where(r => r.State == RowState.Queued).ToList();
        // The trial converts no more than it has left.
        if (!_license.IsUnlocked)
        {
            if (_license.TrialRemaining == 0)
            {
                StatusText.Text = $"The free trial of {LicenseState.TrialConversions} conversions is over. Buy a licence to convert more.";
                return;
            }
            // For example, with 3 trial conversions left and 10 rows queued, only the first 3 are
            // sent and the other 7 stay Queued.
            queued = queued.Take(_license.TrialRemaining).ToList();
        }
        // Returns before any row or button is touched, so nothing needs restoring.
        if (queued.Count == 0) return;

        // Marking the rows Working before the await makes Add refuse these paths while the batch
        // is running.
        foreach (var row in queued) row.State = RowState.Working;
        ConvertButton.IsEnabled = false;
        CancelButton.IsEnabled = true;
        StatusText.Text = $"Converting {Format.Files(queued.Count)}…";
        _batch = new CancellationTokenSource();
        var watch = Stopwatch.StartNew();
        try
        {
            // Created on this thread, so each report is applied here, not on the pool thread.
            var progress = new Progress<FileOutcome>(outcome => queued.First(r => r.Path == outcome.Source).Apply(outcome));
            // The rows' own paths and kinds are passed on, so the files are not scanned again.
            var outcomes = await _converter.ConvertManyAsync(
                queued.Select(r => new ScannedInput(r.Path, r.Kind)), _settings.ToOptions(), progress, _batch.Token);

            // The outcomes keep the queue's order; files that never started come back cancelled.
            for (var i = 0; i < outcomes.Count; i++)
            {
                // Every outcome is applied a second time here, including cancelled ones for files
                // that never started. Only Converted counts against the trial, so skipped and
                // failed files do not use it up.
                queued[i].Apply(outcomes[i]);
                if (outcomes[i].Status == OutcomeStatus.Converted) _license.CountConversion();
                if (outcomes[i].Status == OutcomeStatus.Failed) Log.Write($"Failed {outcomes[i].Source}: {outcomes[i].Message}");
            }
            // One group per status, in the order each status first appears, followed by the
            // elapsed time.
            StatusText.Text = string.Join(", ", outcomes.GroupBy(o => o.Status).Select(g => $"{g.Key}: {Format.Files(g.Count())}"))
                + $" in {Format.Duration(watch.Elapsed)}";
            Chime.Play();
            SaveHistory();
            _settings.Save();
        }
        finally
        {
            // Also runs when the converter throws, so the buttons and licence text are restored
            // even without the success path's history and settings save.
            _batch.Dispose();
            _batch = null;
            ConvertButton.IsEnabled = true;
            CancelButton.IsEnabled = false;
            ShowLicence();
            ShowCodecStrip();
        }
    }

    /// <summary>
    /// Only asks for cancellation. The await in OnConvert still completes, with cancelled outcomes
    /// for files that had not started.
    /// </summary>
    void OnCancel(object sender, RoutedEventArgs e) => _batch?.Cancel();

    void ShowLicence()
    {
        LicenceText.Text = _license.IsUnlocked
            ? $"Licensed to {_license.Holder}"
            : $"Trial: {_license.TrialRemaining} of {LicenseState.TrialConversions} free conversions left";
        ActivatePanel.Visibility = _license.IsUnlocked ? Visibility.Collapsed : Visibility.Visible;
    }

    void OnActivate(object sender, RoutedEventArgs e)
    {
        // The licence text is refreshed whether or not the key was accepted.
        var result = _license.TryActivate(KeyBox.Text);
        if (!result.Ok) MessageBox.Show(this, result.Message, "VeltaVex", MessageBoxButton.OK, MessageBoxImage.Warning);
        ShowLicence();
    }

    void OnBuy(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(LicenseState.BuyUrl) { UseShellExecute = true });

    /// <summary>Shown while a row needs a codec, with the Store listings its message names.</summary>
    void ShowCodecStrip()
    {
        // Distinct kinds, so ten HEIC rows still give a single HEIC message.
        var kinds = _rows.Where(r => r.State == RowState.CodecMissing).Select(r => r.Kind).Distinct().ToList();
        CodecStrip.Visibility = kinds.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CodecText.Text = string.Join("\n", kinds.Select(Codecs.MissingMessage));
        // Both HEVC buttons appear and disappear together, only when a HEIF row is waiting on a
        // codec.
        HevcButton.Visibility = HevcManufacturerButton.Visibility =
            kinds.Contains(SourceKind.Heif) ? Visibility.Visible : Visibility.Collapsed;
        Av1Button.Visibility = kinds.Contains(SourceKind.Avif) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Each Store button carries its listing as a string in Tag.
    /// </summary>
    void OnStore(object sender, RoutedEventArgs e) => Codecs.OpenStore((string)((Button)sender).Tag);

    /// <summary>After installing a codec the user need not restart: the probe runs again.</summary>
    void OnCheckAgain(object sender, RoutedEventArgs e)
    {
        Codecs.ForgetProbe();
        foreach (var row in _rows.Where(r => r.State == RowState.CodecMissing))
        {
            // Rows only go back to the queue here, with their size as the detail; nothing is
            // converted until Convert is pressed.
            row.State = RowState.Queued;
            row.Detail = Format.Bytes(row.InputBytes);
        }
        ShowCodecStrip();
    }

    /// <summary>The finished rows, newest first, so the cap drops the oldest.</summary>
    void SaveHistory() => HistoryStore.Save(_rows
        .Where(r => r.State is not (RowState.Queued or RowState.Working))
        .OrderByDescending(r => r.When)
        .Select(r => r.ToRecord()));

    protected override void OnClosing(CancelEventArgs e)
    {
        // Also runs mid-batch; SaveHistory's filter leaves out the Working rows.
        SaveHistory();
        _settings.Save();
        base.OnClosing(e);
    }
}
