using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Settings;

/// <summary>
/// One settings group: a card holding <see cref="SettingsForm"/> rows, with separators between
/// the visible ones. Separators are rebuilt whenever a row's visibility changes, so a hidden row
/// never leaves two separators side by side; a group with no visible rows collapses.
/// </summary>
public sealed class SettingsGroup : StackPanel
{
    private readonly List<UIElement> _rows = [];

    public SettingsGroup(IEnumerable<UIElement> rows)
    {
        Style = SettingsStyles.Group;
        foreach (var row in rows) Add(row);
    }

    public void Add(UIElement row)
    {
        _rows.Add(row);
        // The callback is never unregistered, so a row added here keeps this group alive as long
        // as the row lives.
        row.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => Rebuild());
        Rebuild();
    }

    private void Rebuild()
    {
        // All children are rebuilt each time, and hidden rows stay in the panel, so order follows
        // _rows. A separator goes only before the second and later visible rows.
        Children.Clear();
        var first = true;
        foreach (var row in _rows)
        {
            if (row.Visibility == Visibility.Visible)
            {
                if (!first) Children.Add(Separator());
                first = false;
            }
            Children.Add(row);
        }
        // After the loop, first is still true only when no row was visible.
        Visibility = first ? Visibility.Collapsed : Visibility.Visible;
    }

    private static Microsoft.UI.Xaml.Shapes.Rectangle Separator() =>
        new() { Style = SettingsStyles.Separator };
}
