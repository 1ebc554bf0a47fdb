/*
 * Provides two custom panels. AdaptiveGrid sets visible children into equal-width columns whose
 * count follows the available width. FlowPanel places children left to right at their desired
 * sizes and starts a new row when the next child would overflow. In AdaptiveGrid, the measure pass
 * stores each row's height in _rowHeights and the arrange pass reads those heights back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTo.Core.Sync;

using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// Panel that arranges children in adaptive columns.
/// </summary>
public sealed class AdaptiveGrid : Panel
{
    public double MinItemWidth { get; set; } = 100;
    public double MaxItemWidth { get; set; } = double.PositiveInfinity;
    public double Spacing { get; set; } = 8;
    public double RowSpacing { get; set; } = 8;
    public bool Square { get; set; }
    public int MaxColumns { get; set; }
    private readonly List<double> _rowHeights = new List<double>();

    /// <summary>
    /// Computes as many columns as fit at MinItemWidth with Spacing between them, capped by
    /// MaxColumns when it is positive. The items then share the width, each capped at MaxItemWidth.
    /// For example, width 330, MinItemWidth 100 and Spacing 8 give floor(338/108)=3 columns of
    /// (330-16)/3 ≈ 104.67.
    /// </summary>
    private (int Columns, double ItemWidth) Layout(double width)
    {
        // An unbounded or non-positive width falls back to a single column at MinItemWidth.
        if (double.IsInfinity(width) || width <= 0)
        {
            return (1, MinItemWidth);
        }
        int columns = Math.Max(1, (int)Math.Floor((width + Spacing) / (MinItemWidth + Spacing)));
        if (MaxColumns > 0)
        {
            columns = Math.Min(columns, MaxColumns);
        }
        double itemWidth = Math.Min(MaxItemWidth, (width - (columns - 1) * Spacing) / columns);
        return (columns, Math.Max(0, itemWidth));
    }

    protected override Size MeasureOverride(Size available)
    {
        var (columns, itemWidth) = Layout(available.Width);
        _rowHeights.Clear();
        double rowHeight = 0;
        int index = 0;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }
            // When Square is set, each cell and its row height equal the item width, whatever the
            // content's own size.
            child.Measure(new Size(itemWidth, Square ? itemWidth : double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Square ? itemWidth : child.DesiredSize.Height);
            // index counts only visible children, so collapsed ones leave no gap. A row closes
            // each time the count reaches a multiple of columns.
            if (++index % columns == 0)
            {
                _rowHeights.Add(rowHeight);
                rowHeight = 0;
            }
        }
        // A partly filled last row still records its height.
        if (index % columns != 0)
        {
            _rowHeights.Add(rowHeight);
        }
        double height = _rowHeights.Sum() + Math.Max(0, _rowHeights.Count - 1) * RowSpacing;
        // With an unbounded width, Layout yields one column, so this is MinItemWidth when any
        // child is visible and -Spacing otherwise, clamped to 0 below.
        double width = double.IsInfinity(available.Width) ? Math.Min(index, columns) * (itemWidth + Spacing) - Spacing : available.Width;
        return new Size(Math.Max(0, width), height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (columns, itemWidth) = Layout(finalSize.Width);
        int index = 0;
        double y = 0;
        foreach (var child in Children)
        {
            if (child.Visibility == Visibility.Collapsed)
            {
                continue;
            }
            int row = index / columns;
            int column = index % columns;
            if (column == 0 && row > 0)
            {
                y += _rowHeights[row - 1] + RowSpacing;
            }
            // If measure recorded fewer rows than arrange finds, the child's desired height is
            // used instead.
            double height = row < _rowHeights.Count ? _rowHeights[row] : child.DesiredSize.Height;
            child.Arrange(new Rect(column * (itemWidth + Spacing), y, itemWidth, height));
            index++;
        }
        return finalSize;
    }
}

/// <summary>
/// Panel that flows its children horizontally, wrapping to a new row when it runs out
/// of width.
/// </summary>
public sealed class FlowPanel : Panel
{
    public double Spacing { get; set; } = 8;

    protected override Size MeasureOverride(Size available)
    {
        double x = 0, y = 0, rowHeight = 0, maxWidth = 0;
        foreach (var child in Children)
        {
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size size = child.DesiredSize;
            // Only a child that isn't first in its row (x > 0) wraps, so a child wider than the
            // panel still sits alone on a row.
            if (x > 0 && x + size.Width > available.Width)
            {
                y += rowHeight + Spacing;
                x = 0;
                rowHeight = 0;
            }
            x += size.Width + Spacing;
            rowHeight = Math.Max(rowHeight, size.Height);
            // x carries a trailing Spacing after each child, which is subtracted here when
            // tracking the widest row.
            maxWidth = Math.Max(maxWidth, x - Spacing);
        }
        return new Size(double.IsInfinity(available.Width) ? maxWidth : available.Width, Children.Count == 0 ? 0 : y + rowHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double x = 0, y = 0, rowHeight = 0;
        foreach (var child in Children)
        {
            Size size = child.DesiredSize;
            // Arrange repeats measure's wrap rule against the final width, using the sizes from
            // measure.
            if (x > 0 && x + size.Width > finalSize.Width)
            {
                y += rowHeight + Spacing;
                x = 0;
                rowHeight = 0;
            }
            child.Arrange(new Rect(x, y, size.Width, size.Height));
            x += size.Width + Spacing;
            rowHeight = Math.Max(rowHeight, size.Height);
        }
        return finalSize;
    }
}
