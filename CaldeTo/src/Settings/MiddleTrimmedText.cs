using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace CaldeTo.Views.Settings;

/// <summary>
/// Single-line text that trims in the middle ("head" + "…" + "tail") when it doesn't fit.
///
/// TextBlock only ends-trims, which hides the tail of a long path, usually the part that matters.
/// Only the rendering shortens; <see cref="Text"/> keeps the full value.
///
/// Implementation is a brute-force shrink: measure the whole string at its natural width, and if it
/// overflows, binary-search the kept-character count until the trimmed form fits.
/// </summary>
public sealed class MiddleTrimmedText : Panel
{
    public MiddleTrimmedText()
    {
        Block = new TextBlock { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.None };
        Children.Add(Block);
    }

    public TextBlock Block { get; }

    /// <summary>
    /// Null is stored as an empty string, so Fit and Trim never see null.
    /// </summary>
    public string Text { get => (string)(GetValue(TextProperty) ?? ""); set => SetValue(TextProperty, value ?? ""); }

    /// <summary>
    /// Report no width of its own so the column decides it, instead of sizing to the text. The caller
    /// must give the column a *fixed* width when using this.
    /// </summary>
    public bool FillsWidth { get => (bool)GetValue(FillsWidthProperty); set => SetValue(FillsWidthProperty, value); }

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(nameof(Text), typeof(string), typeof(MiddleTrimmedText),
            new PropertyMetadata("", (d, _) => ((MiddleTrimmedText)d).InvalidateMeasure()));

    public static readonly DependencyProperty FillsWidthProperty =
        DependencyProperty.Register(nameof(FillsWidth), typeof(bool), typeof(MiddleTrimmedText),
            new PropertyMetadata(false, (d, _) => ((MiddleTrimmedText)d).InvalidateMeasure()));

    protected override Size MeasureOverride(Size availableSize)
    {
        var fitted = Fit(availableSize.Width);
        // Reporting zero width lets a fixed column set the width instead of the text, while the
        // height is still taken from the fitted text.
        return FillsWidth && !double.IsInfinity(availableSize.Width)
            ? new Size(0, fitted.Height)
            : new Size(Math.Min(fitted.Width, availableSize.Width), fitted.Height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Arrange can hand over a width other than the one measured, for example a star column;
        // refit only when they differ by more than half a pixel so rounding noise doesn't redo the
        // search.
        if (Math.Abs(finalSize.Width - _fittedWidth) > 0.5)
        {
            Fit(finalSize.Width);
        }
        Block.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
        return finalSize;
    }

    /// <summary>
    /// NaN compares unequal to every width, so the first arrange always refits.
    /// </summary>
    private double _fittedWidth = double.NaN;

    /// <summary>
    /// Settle on the *longest* kept-character count whose trimmed form still fits. Every measure is
    /// unconstrained, so a pass's answer doesn't depend on what the previous pass set.
    /// </summary>
    private Windows.Foundation.Size Fit(double width)
    {
        _fittedWidth = width;
        var natural = new Size(double.PositiveInfinity, double.PositiveInfinity);
        var full = Text;
        Block.Text = full;
        Block.Measure(natural);
        if (double.IsInfinity(width) || Block.DesiredSize.Width <= width)
            return Block.DesiredSize;

        // Invariant: a count of lo always fits (0 gives just "…"), and hi is the largest count not
        // yet ruled out. Nothing is kept above the full length, because Trim returns the string
        // unchanged there.
        int lo = 0, hi = full.Length;
        while (lo < hi)
        {
            // Rounding up lets "lo = mid" always advance; with (lo + hi) / 2 the loop would spin
            // forever once hi == lo + 1.
            int mid = (lo + hi + 1) / 2;
            Block.Text = Trim(full, mid);
            Block.Measure(natural);
            if (Block.DesiredSize.Width <= width)
                lo = mid;
            else
                hi = mid - 1;
        }
        // The loop's last measure may have been a count that failed, so re-apply the winning count
        // before reporting its size.
        Block.Text = Trim(full, lo);
        Block.Measure(natural);
        return Block.DesiredSize;
    }

    public static string Trim(string s, int keep)
    {
        if (keep >= s.Length) return s;
        // Keeping nothing still shows the ellipsis, so a too-narrow slot is never blank.
        if (keep <= 0) return "…";
        // The odd character goes to the head: keep 5 gives head 3, tail 2, so "abcdefgh" becomes
        // "abc…gh".
        int head = (keep + 1) / 2, tail = keep - head;
        // Don't split a surrogate pair — emoji and some CJK would otherwise render as U+FFFD.
        if (head > 0 && char.IsHighSurrogate(s[head - 1])) head--;
        int from = s.Length - tail;
        if (tail > 0 && from < s.Length && char.IsLowSurrogate(s[from])) from++;
        return s[..head] + "…" + s[from..];
    }
}
