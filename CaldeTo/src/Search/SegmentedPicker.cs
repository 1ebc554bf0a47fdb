/*
 * A row of equally wide tappable segments, one per title, with one segment highlighted as
 * selected. A tap selects its segment and raises SelectionChanged with the new index; setting
 * SelectedIndex in code repaints without raising the event. The selection starts at index 0, so
 * the first segment is highlighted from construction.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;

namespace CaldeTo.Views.Search;
public sealed class SegmentedPicker : UserControl
{
    private readonly Border _frame = new();
    private readonly Grid _row = new() { ColumnSpacing = 2 };
    private readonly List<Border> _segments = new();
    /// <summary>
    /// Starts at 0, so setting SelectedIndex to 0 on a new picker does nothing; indexes are not
    /// range-checked, and an out-of-range one highlights no segment.
    /// </summary>
    private int _selected;

    public event Action<int>? SelectionChanged;

    public SegmentedPicker(params string[] titles)
    {
        _frame.CornerRadius = new CornerRadius(7);
        _frame.Padding = new Thickness(2);
        _frame.Background = SearchUi.PrimaryOpacity(0.07);
        _frame.Child = _row;
        Content = _frame;

        for (int i = 0; i < titles.Length; i++)
        {
            _row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The for-loop variable is shared across iterations, so without this copy every tap
            // handler would see the final value of i.
            int index = i;
            var segment = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 3, 10, 3),
                Child = new TextBlock { Text = titles[i], FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis },
                Background = new SolidColorBrush(Colors.Transparent),
            };
            segment.Tapped += (_, _) => Select(index, notify: true);

            Grid.SetColumn(segment, i);
            _segments.Add(segment);
            _row.Children.Add(segment);
        }

        // The picker itself is skipped in tab order.
        IsTabStop = false;
        Refresh();
    }

    public int SelectedIndex
    {
        get => _selected;
        set => Select(value, notify: false);
    }

    private void Select(int index, bool notify)
    {
        // Reselecting the current index neither repaints nor notifies, so tapping the active
        // segment raises no event.
        if (index == _selected) return;
        _selected = index;
        Refresh();

        if (notify) SelectionChanged?.Invoke(index);
    }

    /// <summary>
    /// Repaints every segment: the selected one gets an opaque fill chosen by theme and a
    /// half-pixel outline, the rest are transparent with no border.
    /// </summary>
    private void Refresh()
    {
        bool dark = Application.Current.RequestedTheme == ApplicationTheme.Dark;

        for (int i = 0; i < _segments.Count; i++)
        {
            bool selected = i == _selected;

            _segments[i].Background = selected
                ? new SolidColorBrush(dark ? Color.FromArgb(0xFF, 0x63, 0x63, 0x66) : Colors.White)
                : new SolidColorBrush(Colors.Transparent);

            _segments[i].BorderBrush = selected ? SearchUi.PrimaryOpacity(0.1) : null;
            _segments[i].BorderThickness = new Thickness(selected ? 0.5 : 0);
        }
    }
}
