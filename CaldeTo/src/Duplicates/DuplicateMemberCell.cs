/*
 * Builds one fixed-size slot for a duplicate copy: a 150-pixel thumbnail layered under a coloured
 * stroke and a round badge, wrapped in a focus ring, with a state line and a two-line caption
 * below. The constructor builds the element tree once, and Update later restyles it from the
 * selection, keeper and focus flags and the caption the caller passes in. Selected means marked
 * for deletion: red stroke, dimmed thumbnail, delete glyph and "Se eliminará"; otherwise a green
 * check and "Se conserva", with the green stroke only on the keeper.
 */
using System.Numerics;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Search;
using CaldeTo.Views.Search;

namespace CaldeTo.Views.Duplicates;

/// <summary>One copy in the side-by-side comparison.</summary>
internal sealed class DuplicateMemberCell : StackPanel
{
    /// <summary>
    /// Side length of the square thumbnail, which also fixes the caption width.
    /// </summary>
    private const double Side = 150;
    private readonly CloudThumb _thumb;
    private readonly Border _stroke;
    private readonly Border _badge;
    private readonly FontIcon _badgeIcon;
    private readonly Border _focusRing;
    private readonly TextBlock _state;
    private readonly TextBlock _caption;

    public DuplicateMember Member { get; }

    public DuplicateMemberCell(DuplicateMember member)
    {
        Member = member;
        Spacing = 3;
        HorizontalAlignment = HorizontalAlignment.Left;

        _thumb = new CloudThumb { RelPath = member.Path, Width = Side, Height = Side,
            CornerRadius = new CornerRadius(10) };
        // Stroke drawn over the thumbnail; not hit-testable, so pointer input passes through to
        // the thumbnail and cell.
        _stroke = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(3),
            IsHitTestVisible = false };

        _badge = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Margin = new Thickness(5),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        };
        _badgeIcon = new FontIcon { FontSize = 11, Foreground = new SolidColorBrush(Colors.White),
            FontWeight = Microsoft.UI.Text.FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        _badge.Child = _badgeIcon;
        _badge.Shadow = new Microsoft.UI.Xaml.Media.ThemeShadow();
        // Raising the badge 4 units on the Z axis gives the ThemeShadow a depth to cast from.
        _badge.Translation = new Vector3(0, 0, 4);

        // Grid children stack in order: thumbnail at the bottom, stroke over it, badge on top.
        var stack = new Grid
        {
            Width = Side, Height = Side,
            Children = { _thumb, _stroke, _badge },
        };
        // The ring is always 2 pixels wide with padding; Update only switches its brush to
        // transparent, so focus changes never shift the layout.
        _focusRing = new Border { CornerRadius = new CornerRadius(13), BorderThickness = new Thickness(2),
            Padding = new Thickness(3), BorderBrush = SearchUi.Accent, IsHitTestVisible = false,
            Child = stack };

        _state = new TextBlock { FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Margin = new Thickness(3, 0, 3, 0) };
        // Fixed width with wrapping and MaxLines 2, so long captions end in an ellipsis instead of
        // widening the slot.
        _caption = new TextBlock { FontSize = 11, Width = Side, MaxLines = 2,
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = SearchUi.Secondary, Margin = new Thickness(3, 0, 3, 0) };

        Children.Add(_focusRing);
        Children.Add(_state);
        Children.Add(_caption);

        // A transparent Background is what makes the whole slot hittable without painting
        // anything.
        Background = new SolidColorBrush(Colors.Transparent);

        ToolTipService.SetToolTip(this, member.Item.Name);
    }

    /// <summary>State flips colour, icon and label together, never colour alone.</summary>
    public void Update(bool selected, bool isKeeper, bool focused, string caption)
    {
        var red = SearchUi.Red;
        var green = SearchUi.Green;
        // An unselected non-keeper gets no stroke at all.
        _stroke.BorderBrush = selected ? red : isKeeper ? green : null;
        _thumb.Opacity = selected ? 0.75 : 1;
        _badge.Background = selected ? red : green;
        _badgeIcon.Glyph = selected ? "\uE74D" : "\uE73E"; // Delete : CheckMark
        // Transparent rather than null keeps the ring's space and look consistent when unfocused.
        _focusRing.BorderBrush = focused ? SearchUi.Accent : new SolidColorBrush(Colors.Transparent);
        _state.Text = selected ? Core.Localization.Loc.T("Se eliminará") : Core.Localization.Loc.T("Se conserva");
        _state.Foreground = selected ? red : green;
        _caption.Text = caption;
    }
}
