/*
 * Lays out children left to right and starts a new row whenever the next child would pass the
 * available width, with Spacing between chips and between rows. The measure and arrange passes
 * both call the private Arrange helper, which splits the visible children into rows from their
 * DesiredSize, so the widths it uses are the ones from the latest measure. Collapsed children are
 * skipped and take no spacing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Protect;

/// <summary>Wraps chips onto as many rows as their width requires, keeping the gaps fixed.</summary>
internal sealed class ProtectChipFlow : Panel
{
    /// <summary>Space kept between neighbouring chips and between rows.</summary>
    public double Spacing { get; set; } = 8;

    protected override Size MeasureOverride(Size availableSize)
    {
        foreach (UIElement child in Children)
        {
            // Each child is measured with unbounded space so it reports its natural width; a chip
            // wider than the panel keeps that width.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        }

        List<(List<UIElement> Row, double Width, double Height)> rows = Arrange(availableSize.Width);
        // Height is the sum of row heights plus one Spacing between each pair of rows: rows of 30
        // and 32 with Spacing 8 give 70, and no rows give 0.
        double height = rows.Sum(static r => r.Height) + Spacing * Math.Max(rows.Count - 1, 0);
        double width = rows.Count == 0 ? 0 : rows.Max(static r => r.Width);
        // With infinite width the widest row is reported; otherwise the panel claims the whole
        // available width.
        return new Size(double.IsInfinity(availableSize.Width) ? width : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double y = 0;
        foreach ((List<UIElement> row, _, double rowHeight) in Arrange(finalSize.Width))
        {
            double x = 0;
            foreach (UIElement child in row)
            {
                Size size = child.DesiredSize;
                child.Arrange(new Rect(x, y, size.Width, size.Height));
                // The gap is added after every child, including the last; that trailing amount is
                // never used.
                x += size.Width + Spacing;
            }

            y += rowHeight + Spacing;
        }

        return finalSize;
    }

    private List<(List<UIElement> Row, double Width, double Height)> Arrange(double width)
    {
        List<(List<UIElement> Row, double Width, double Height)> rows = [];
        List<UIElement> current = [];
        double rowWidth = 0, rowHeight = 0;

        foreach (UIElement child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }

            Size size = child.DesiredSize;
            double next = current.Count == 0 ? size.Width : rowWidth + Spacing + size.Width;
            // A child opens a new row only when the current row already holds one, so a chip wider
            // than the limit gets a row to itself rather than leaving an empty row. Example: width
            // 100, chips of 60 and 50, Spacing 8: 60 + 8 + 50 = 118 > 100, so the 50 chip starts
            // row two.
            if (next > width && current.Count > 0)
            {
                rows.Add((current, rowWidth, rowHeight));
                current = [child];
                rowWidth = size.Width;
                rowHeight = size.Height;
            }
            else
            {
                current.Add(child);
                rowWidth = next;
                rowHeight = Math.Max(rowHeight, size.Height);
            }
        }

        if (current.Count > 0)
        {
            rows.Add((current, rowWidth, rowHeight));
        }

        return rows;
    }
}
