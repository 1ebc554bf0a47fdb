using Microsoft.UI.Xaml.Controls;
using CaldeTo.Core.Search;
using CaldeTo.Core.WebDav;
using Windows.Foundation;

namespace CaldeTo.Views.Duplicates;

/// <summary>One duplicate group — everything the screen shows and the actions use, resolved
/// once so nothing re-reads the database per paint. <see cref="Distances"/> holds the
/// distances between pairs of members.</summary>
internal sealed class DuplicateGroupVM
{
    public required string Id { get; init; }
    /// <summary>
    /// The first member is the keeper; with no members this yields null despite the non-null type.
    /// </summary>
    public DuplicateMember Keeper => Members.FirstOrDefault()!;
    public required List<DuplicateMember> Members { get; set; }
    /// <summary>Why the keeper won, in the order the engine weighs them.</summary>
    public required List<KeepReason> Reasons { get; set; }
    /// <summary>The widest distance this group reaches.</summary>
    public float MaxDistance { get; init; }
    public required Dictionary<string, float> Distances { get; init; }

    /// <summary>The date of the oldest copy.</summary>
    public DateTimeOffset Date => Members.Count == 0
        ? ContentIndexStore.DistantPast
        : Members.Min(m => m.Date);

    /// <summary>How far apart two members of this group are — independent of which one the
    /// scan treats as the original. Null when the pair has no stored distance.</summary>
    public float? Distance(string a, string b)
    {
        // The key puts the ordinally smaller path first, so Distance(a, b) and Distance(b, a) find
        // the same entry, e.g. "x|y" for both.
        if (Distances.TryGetValue(string.CompareOrdinal(a, b) < 0 ? $"{a}|{b}" : $"{b}|{a}", out var exact))
            return exact;
        return null;
    }
}

/// <summary>Lays the duplicates out in a uniform grid — every slot has the same width, at most
/// <see cref="Max"/>, no matter how short the title beneath it runs.</summary>
internal sealed class AdaptiveGridPanel : Panel
{
    public double Min { get; set; } = 150;
    public double Max { get; set; } = 160;
    public double Spacing { get; set; } = 14;

    private (int Columns, double Cell) Columns(double available)
    {
        // With unbounded width every child sits in one row at the maximum cell width.
        if (double.IsInfinity(available))
            return (Math.Max(1, Children.Count), Max);
        // Columns are as many as fit at Min width; e.g. 500 px with spacing 14 gives floor(514 /
        // 164) = 3.
        var n = Math.Max(1, (int)Math.Floor((available + Spacing) / (Min + Spacing)));
        // Cells grow to share leftover width but never past Max; for 3 columns in 500 px, (500 -
        // 28) / 3 ≈ 157.3.
        var cell = Math.Min(Max, (available - Spacing * (n - 1)) / n);
        return (n, cell);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var (cols, cell) = Columns(availableSize.Width);
        double height = 0, rowHeight = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            Children[i].Measure(new Size(cell, double.PositiveInfinity));
            rowHeight = Math.Max(rowHeight, Children[i].DesiredSize.Height);
            // A row closes on its last column or on the final child, so a partial last row still
            // counts.
            if (i % cols == cols - 1 || i == Children.Count - 1)
            {
                // No spacing follows the last row, so the measured height has no trailing gap.
                height += rowHeight + (i == Children.Count - 1 ? 0 : Spacing);
                rowHeight = 0;
            }
        }
        return new Size(double.IsInfinity(availableSize.Width)
            ? cols * cell + (cols - 1) * Spacing : availableSize.Width, height);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var (cols, cell) = Columns(finalSize.Width);
        double y = 0, rowHeight = 0;
        for (var i = 0; i < Children.Count; i++)
        {
            var col = i % cols;
            var child = Children[i];
            // Centres a narrower child within its cell.
            var width = Math.Min(child.DesiredSize.Width, cell);
            child.Arrange(new Rect(col * (cell + Spacing) + (cell - width) / 2, y, width, child.DesiredSize.Height));
            rowHeight = Math.Max(rowHeight, child.DesiredSize.Height);
            // Arrange adds spacing after every row, including the last, which only shifts nothing
            // below it.
            if (col == cols - 1 || i == Children.Count - 1) { y += rowHeight + Spacing; rowHeight = 0; }
        }
        return finalSize;
    }
}
