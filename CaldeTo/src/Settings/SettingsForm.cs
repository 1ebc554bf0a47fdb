/*
 * Builds settings UI in code. Form is the padded outer stack, and Section stacks an optional
 * header, a SettingsGroup card of rows and an optional footer. The Row overloads lay out a
 * three-column grid of glyph, title and trailing control, which ToggleRow and ValueRow fill in.
 * Button, Switch and SmallProgress create standalone controls with shared sizes, paddings and
 * styles taken from SettingsStyles. Each builder returns a freshly created element, and the class
 * holds no state beyond its two layout constants.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using MUXControls = Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Settings;

/// <summary>Small builders shared by the settings bodies.</summary>
public static class SettingsForm
{
    public static readonly Thickness FormPadding = new(20, 18, 20, 22);
    public const double SectionSpacing = 18;

    public static MUXControls.StackPanel Form() => new()
    {
        Padding = FormPadding,
        Spacing = SectionSpacing,
        VerticalAlignment = VerticalAlignment.Top,
    };

    public static MUXControls.StackPanel Section(object? header, IEnumerable<UIElement> rows, object? footer = null)
    {
        var stack = new MUXControls.StackPanel { Spacing = 0 };
        if (header is not null)
        {
            // A header that is already a UIElement is used as it is; any other object becomes
            // header text through ToString, with a null result treated as empty.
            var headerEl = header as UIElement ?? HeaderText(header.ToString() ?? "");
            // The margin is applied only when the element still has the all-zero default, so a
            // margin the caller set survives; HeaderText already carries this same margin.
            if (headerEl is FrameworkElement f && f.Margin == default) f.Margin = new Thickness(10, 0, 10, 7);
            stack.Children.Add(headerEl);
        }
        // The rows go into a SettingsGroup card, which places separators between visible rows and
        // collapses once a rebuild finds none visible.
        stack.Children.Add(new SettingsGroup(rows));
        if (footer is not null)
        {
            UIElement footerEl = footer as UIElement ?? Footer(footer.ToString() ?? "");
            stack.Children.Add(footerEl);
        }
        return stack;
    }

    /// <summary>
    /// Lets callers pass rows inline; this form never has a footer.
    /// </summary>
    public static MUXControls.StackPanel Section(object? header, params UIElement[] rows) => Section(header, rows, null);

    public static TextBlock HeaderText(string text) => new()
    {
        Text = text, FontSize = 13, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10, 0, 10, 7),
    };

    /// Optional leading glyph too, in the secondary icon style.
    public static FrameworkElement Footer(string text, string? glyph = null)
    {
        // Without a glyph the text block itself takes the 10/7/10/0 margin and is returned alone.
        var t = new TextBlock
        {
            Text = text, FontSize = 11,
            TextWrapping = TextWrapping.Wrap, Style = SettingsStyles.SecondaryText,
        };
        if (glyph is null)
        {
            t.Margin = new Thickness(10, 7, 10, 0);
            return t;
        }
        // With a glyph the margin moves to the grid; the icon sits in the Auto column and the text
        // fills the star column, so wrapped lines stay to the right of the icon.
        var row = new MUXControls.Grid
        {
            ColumnSpacing = 6,
            Margin = new Thickness(10, 7, 10, 0),
            ColumnDefinitions =
            {
                new MUXControls.ColumnDefinition { Width = GridLength.Auto },
                new MUXControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
            },
        };
        // The icon is top-aligned with a 2-pixel drop, keeping it beside the first line when the
        // text wraps.
        row.Children.Add(new MUXControls.FontIcon
        {
            Glyph = glyph, FontSize = 11, Style = SettingsStyles.SecondaryIcon,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0),
        });
        MUXControls.Grid.SetColumn(t, 1);
        row.Children.Add(t);
        return row;
    }

    public static MUXControls.Grid Row(string title, string? subtitle = null, UIElement? trailing = null, string? glyph = null) =>
        Row(Title(title, subtitle), trailing, glyph);

    /// For rows whose title is more than a plain string.
    public static MUXControls.Grid Row(UIElement title, UIElement? trailing = null, string? glyph = null)
    {
        // The columns are an Auto glyph column, a star title column and an Auto trailing column;
        // because the title takes the remaining width, a long title wraps instead of pushing the
        // trailing control away.
        var grid = new MUXControls.Grid
        {
            ColumnSpacing = 10, Padding = new Thickness(12, 9, 12, 9), MinHeight = 40,
            ColumnDefinitions =
            {
                new MUXControls.ColumnDefinition { Width = GridLength.Auto },
                new MUXControls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new MUXControls.ColumnDefinition { Width = GridLength.Auto },
            },
        };
        // The icon gets no column set, so it lands in column 0.
        if (glyph is not null)
            grid.Children.Add(new MUXControls.FontIcon { Glyph = glyph, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
        if (title is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
        // The title must be a FrameworkElement, and the same holds for trailing below, because the
        // casts throw for any other UIElement.
        MUXControls.Grid.SetColumn((FrameworkElement)title, 1);
        grid.Children.Add(title);
        if (trailing is not null)
        {
            if (trailing is FrameworkElement tf) { tf.VerticalAlignment = VerticalAlignment.Center; tf.HorizontalAlignment = HorizontalAlignment.Right; }
            MUXControls.Grid.SetColumn((FrameworkElement)trailing, 2);
            grid.Children.Add(trailing);
        }
        return grid;
    }

    public static MUXControls.StackPanel Title(string title, string? subtitle = null)
    {
        var titles = new MUXControls.StackPanel { Spacing = 2 };
        titles.Children.Add(new TextBlock { Text = title, FontSize = 13, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrEmpty(subtitle))
            titles.Children.Add(new TextBlock { Text = subtitle, FontSize = 11, TextWrapping = TextWrapping.Wrap, Style = SettingsStyles.SecondaryText });
        return titles;
    }

    public static MUXControls.Grid ToggleRow(string title, string subtitle, bool isOn, Func<bool, bool> set) =>
        ToggleRow(title, subtitle, isOn, set, out _);

    public static MUXControls.Grid ToggleRow(string title, string subtitle, bool isOn, Func<bool, bool> set, out MUXControls.ToggleSwitch toggle)
    {
        var sw = Switch(isOn);
        // Setting IsOn raises Toggled again, and this flag makes that echoed event return early
        // instead of calling set a second time.
        var updating = false;
        sw.Toggled += (_, _) =>
        {
            if (updating) return;
            // set receives the requested state and returns the state actually applied. For
            // example, if the user turns the switch on and set returns false, the switch is put
            // back to off.
            var applied = set(sw.IsOn);
            if (applied != sw.IsOn) { updating = true; sw.IsOn = applied; updating = false; }
        };
        // The switch has empty On/Off content, so the row title becomes its screen-reader name.
        SetAccessibleName(sw, title);
        toggle = sw;
        return Row(title, subtitle, sw);
    }

    /// <summary>
    /// The shell's switch style, in one place: empty On/Off content, no minimum width and a margin
    /// that pulls the knob towards the row's edge.
    /// </summary>
    public static MUXControls.ToggleSwitch Switch(bool isOn) => new()
    {
        IsOn = isOn,
        OnContent = "",
        OffContent = "",
        MinWidth = 0,
        Margin = new Thickness(0, -4, -10, -4),
    };

    /// <summary>
    /// The value is the trailing element: secondary text, ends-trimmed with an ellipsis, and
    /// selectable for copying only when asked.
    /// </summary>
    public static MUXControls.Grid ValueRow(string title, string value, bool selectable = false, string? glyph = null) => Row(title,
        trailing: new TextBlock { Text = value, FontSize = 13, IsTextSelectionEnabled = selectable, Style = SettingsStyles.SecondaryText, TextTrimming = TextTrimming.CharacterEllipsis }
    , glyph: glyph);

    /// <summary>A row holding a single widget, right-aligned and vertically centred, padded like
    /// the other settings rows.</summary>
    public static MUXControls.Grid TrailingRow(UIElement element)
    {
        var grid = new MUXControls.Grid
        {
            Padding = new Thickness(12, 7, 12, 7),
            MinHeight = 40,
        };
        // Only a FrameworkElement can be aligned; any other element is added with its own layout.
        if (element is FrameworkElement f)
        {
            f.HorizontalAlignment = HorizontalAlignment.Right;
            f.VerticalAlignment = VerticalAlignment.Center;
        }
        grid.Children.Add(element);
        return grid;
    }

    public static MUXControls.Button Button(string text, string? glyph = null, bool destructive = false)
    {
        // The content stays the plain string unless a glyph is given, in which case it becomes an
        // icon-and-text stack.
        object content = text;
        if (glyph is not null)
        {
            content = new MUXControls.StackPanel
            {
                Orientation = MUXControls.Orientation.Horizontal,
                Spacing = 6,
                Children = { new MUXControls.FontIcon { Glyph = glyph, FontSize = 13 }, new TextBlock { Text = text } },
            };
        }
        var b = new MUXControls.Button { Content = content, FontSize = 13, Padding = new Thickness(11, 4, 11, 5) };
        if (destructive) b.Style = SettingsStyles.DestructiveButton;
        // The automation name is the text in both cases, so a screen reader still reads the label
        // when the content is a panel.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(b, text);
        return b;
    }

    /// <summary>
    /// The fraction is clamped to the 0..1 range, so 1.4 shows a full bar and -0.2 shows an empty
    /// one.
    /// </summary>
    public static MUXControls.ProgressBar SmallProgress(double fraction = 0) => new()
    {
        Minimum = 0, Maximum = 1,
        Value = Math.Clamp(fraction, 0, 1),
        MinHeight = 4,
    };

    /// Names the control for the screen reader without restyling it.
    private static void SetAccessibleName(DependencyObject element, string name) =>
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element, name);
}
