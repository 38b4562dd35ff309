/*
 * Turns one compare row into bindable values: absent numbers and text become empty strings, the
 * row kind picks each side's background and marker, and each side's changed spans travel with a
 * stronger brush in a HighlightSpec. A TextBlock bound through the attached DiffHighlight.Spec
 * property rebuilds its highlighters from that spec whenever the value changes.
 */
using DevDock.Core.Diff;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DevDock.ViewModels;

/// <summary>One row of the side-by-side compare view.</summary>
public sealed class DiffRowViewModel
{
    /// <summary>
    /// Row tints use alpha 48 of 255 and the absent side 24, whereas the span brushes below use
    /// 110, so a changed span stands out over its row's tint.
    /// </summary>
    private static readonly SolidColorBrush Removed = new(Color.FromArgb(48, 239, 68, 68));
    private static readonly SolidColorBrush Added = new(Color.FromArgb(48, 34, 197, 94));
    private static readonly SolidColorBrush Changed = new(Color.FromArgb(48, 234, 179, 8));
    private static readonly SolidColorBrush Missing = new(Color.FromArgb(24, 128, 128, 128));
    private static readonly SolidColorBrush RemovedSpan = new(Color.FromArgb(110, 239, 68, 68));
    private static readonly SolidColorBrush AddedSpan = new(Color.FromArgb(110, 34, 197, 94));

    public DiffRowViewModel(DiffRow row)
    {
        // A null number or text becomes an empty string, so the bindings never receive null.
        LeftNumber = row.LeftNumber?.ToString() ?? "";
        RightNumber = row.RightNumber?.ToString() ?? "";
        LeftText = row.Left ?? "";
        RightText = row.Right ?? "";
        (LeftBack, RightBack, Marker) = row.Kind switch
        {
            DiffKind.Deleted => (Removed, Missing, "−"),
            DiffKind.Added => (Missing, Added, "+"),
            DiffKind.Modified => (Changed, Changed, "~"),
            _ => ((Brush?)null, (Brush?)null, ""),
        };
        // Left spans always take the red span brush and right spans the green one, whatever the
        // row kind, and a spec is built even for a row with no changes.
        LeftHighlight = new HighlightSpec(row.LeftChanges, RemovedSpan);
        RightHighlight = new HighlightSpec(row.RightChanges, AddedSpan);
    }

    public string LeftNumber { get; }
    public string RightNumber { get; }
    public string LeftText { get; }
    public string RightText { get; }
    public Brush? LeftBack { get; }
    public Brush? RightBack { get; }
    public string Marker { get; }
    public HighlightSpec LeftHighlight { get; }
    public HighlightSpec RightHighlight { get; }
}

/// <summary>The changed spans of one side of a row and the brush that marks them.</summary>
public sealed record HighlightSpec(IReadOnlyList<DiffSpan> Spans, Brush Brush);

/// <summary>The attached property <c>Spec</c> marks a TextBlock's changed spans with text highlighters.</summary>
public static class DiffHighlight
{
    public static readonly DependencyProperty SpecProperty = DependencyProperty.RegisterAttached(
        "Spec", typeof(HighlightSpec), typeof(DiffHighlight), new PropertyMetadata(null, OnSpecChanged));

    public static HighlightSpec? GetSpec(TextBlock element) => (HighlightSpec?)element.GetValue(SpecProperty);

    public static void SetSpec(TextBlock element, HighlightSpec? value) => element.SetValue(SpecProperty, value);

    private static void OnSpecChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var block = (TextBlock)d;
        // Clearing first means a TextBlock given a new spec, or a null or empty one, loses the
        // previous spec's marks.
        block.TextHighlighters.Clear();
        if (e.NewValue is not HighlightSpec { Spans.Count: > 0 } spec) return;
        // One highlighter carries every span, since all share one brush; a span with Start 4 and
        // Length 3 marks characters 4 to 6.
        var highlighter = new TextHighlighter { Background = spec.Brush };
        foreach (var span in spec.Spans)
            highlighter.Ranges.Add(new TextRange { StartIndex = span.Start, Length = span.Length });
        block.TextHighlighters.Add(highlighter);
    }
}
