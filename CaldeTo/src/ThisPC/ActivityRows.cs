/*
 * Builds the rows of a sync activity list. List calls Build once for each item and asks the
 * caller's sourceName callback for an optional second line of text. It puts dividers between
 * consecutive rows and wraps the stack in a card.
 */
using System;
using System.Collections.Generic;
using CaldeTo.Core.Sync;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Views.Common;

namespace CaldeTo.Views.ThisPC;

/// <summary>Build one activity row: colored icon, text, time.</summary>
public static class ActivityRows
{
    public static Grid Build(SyncActivity item, string? sourceName)
    {
        // There are three columns: a fixed 22-pixel icon column, a star text column that takes
        // whatever width is left, and an auto column sized to the time label.
        var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 6, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        (string glyph, Windows.UI.Color color) = item.Kind switch
        {
            SyncActivityKind.Connect => ("\uE898", SyncUi.AccentColor),
            SyncActivityKind.Disconnect => ("\uE70F", SyncUi.PurpleColor),
            SyncActivityKind.Conflict => ("\uE74D", SyncUi.OrangeColor),
            SyncActivityKind.Deleted => ("\uE738", SyncUi.SecondaryColor),
            SyncActivityKind.Error => ("\uE783", SyncUi.RedColor),
            _ => ("\uE946", SyncUi.TealColor),
        };
        // Each kind listed in the switch gets its own glyph and color pair, and any other kind
        // falls back to the final teal pair.
        var icon = SyncUi.Icon(glyph, 14, new SolidColorBrush(color));
        icon.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(icon);

        var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(SyncUi.Middle(item.Text));
        // A null sourceName leaves out the secondary line, so the row holds only the main text.
        if (sourceName != null)
        {
            text.Children.Add(SyncUi.Text(sourceName, 11, null, SyncUi.Secondary));
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var time = SyncUi.Text(SyncUi.ShortTime(item.Date), 11, null, SyncUi.Secondary);
        time.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(time, 2);
        grid.Children.Add(time);
        return grid;
    }

    public static Border List(IReadOnlyList<SyncActivity> items, Func<SyncActivity, string?> sourceName)
    {
        var stack = new StackPanel();
        for (int i = 0; i < items.Count; i++)
        {
            // sourceName is called once per item. A divider follows every row except the last, so
            // three items give three rows and two dividers.
            stack.Children.Add(Build(items[i], sourceName(items[i])));
            if (i < items.Count - 1)
            {
                stack.Children.Add(SyncUi.Divider(34));
            }
        }
        return SyncUi.Card(stack, 16, 12);
    }
}
