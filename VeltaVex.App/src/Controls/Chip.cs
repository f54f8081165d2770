using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using VeltaVex.Core;

namespace VeltaVex.App.Controls;

/// <summary>The colours a chip takes, so a long queue can be read at a glance.</summary>
public enum Tone { Neutral, Primary, Mint, Amber, Rose }

/// <summary>
/// The small coloured label of the row list, for a file's kind and for its state.
/// </summary>
public sealed class Chip : Border
{
    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(Chip), new PropertyMetadata("", (d, e) => ((Chip)d)._label.Text = (string)e.NewValue));

    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(
        nameof(Tone), typeof(Tone), typeof(Chip), new PropertyMetadata(Tone.Neutral, (d, e) => ((Chip)d).Paint((Tone)e.NewValue)));

    readonly TextBlock _label = new() { FontSize = 11 };

    public Chip()
    {
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(8, 1, 8, 1);
        HorizontalAlignment = HorizontalAlignment.Left;
        Child = _label;
        Paint(Tone.Neutral);
    }

    public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
    public Tone Tone { get => (Tone)GetValue(ToneProperty); set => SetValue(ToneProperty, value); }

    /// <summary>Each convertible kind gets its own colour; plain formats stay neutral.</summary>
    public static Tone ToneFor(SourceKind kind) => kind switch
    {
        SourceKind.WebP => Tone.Primary,
        SourceKind.Heif => Tone.Mint,
        SourceKind.Avif => Tone.Amber,
        _ => Tone.Neutral,
    };

    void Paint(Tone tone)
    {
        var (back, fore) = tone switch
        {
            Tone.Primary => (Color.FromRgb(0xDC, 0xE8, 0xFF), Color.FromRgb(0x1D, 0x4E, 0xD8)),
            Tone.Mint => (Color.FromRgb(0xD7, 0xF5, 0xE9), Color.FromRgb(0x04, 0x78, 0x57)),
            Tone.Amber => (Color.FromRgb(0xFD, 0xEF, 0xD3), Color.FromRgb(0xB4, 0x53, 0x09)),
            Tone.Rose => (Color.FromRgb(0xFD, 0xE0, 0xE4), Color.FromRgb(0xBE, 0x12, 0x3C)),
            _ => (Color.FromRgb(0xEC, 0xEE, 0xF1), Color.FromRgb(0x4B, 0x55, 0x63)),
        };
        Background = new SolidColorBrush(back);
        _label.Foreground = new SolidColorBrush(fore);
    }
}
