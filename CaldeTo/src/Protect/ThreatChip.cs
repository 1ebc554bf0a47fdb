/*
 * Shows a pill with a threat's icon and title whose colors and icon follow the blocked flag passed
 * to Update. The icon and the text share one foreground brush, so animating that brush recolors
 * both together. A null _blocked marks a chip that has never been updated, and its first Update
 * applies the colors at once instead of fading from the new, empty brushes.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.Protect;
using CaldeTo.Views.Common;

namespace CaldeTo.Views.Protect;

/// <summary>Pill chip for one threat, shown green with a check when it is blocked.</summary>
internal sealed class ThreatChip : Grid
{
    private readonly SolidColorBrush _foreground = new();
    private readonly SolidColorBrush _background = new();
    private readonly ProtectGlyph _icon;
    private bool? _blocked;

    public ShieldThreat Threat { get; }

    public ThreatChip(ShieldThreat threat)
    {
        Threat = threat;
        CornerRadius = Corners.Of(8);
        Padding = new Thickness(12, 6, 12, 6);
        Background = _background;

        StackPanel row = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        _icon = new ProtectGlyph(ProtectSymbol.MinusCircle, 14, _foreground) { VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(_icon);
        row.Children.Add(new TextBlock
        {
            Text = threat.Title(),
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Foreground = _foreground,
            VerticalAlignment = VerticalAlignment.Center,
        });

        Children.Add(row);
    }

    public void Update(bool blocked, bool dark, double seconds)
    {
        var ink = blocked ? ShieldAppearance.Green(dark) : SecondaryText(dark);
        var fade = _blocked is null ? 0 : seconds;
        ProtectAnim.Color(_foreground, ink, fade);
        // The 0.12 factor is divided by the ink's alpha fraction: for the light-theme secondary
        // ink with alpha 0x9E (158), 0.12 / (158 / 255) gives about 0.194, while a fully opaque
        // ink keeps 0.12.
        ProtectAnim.Color(_background, ShieldAppearance.WithAlpha(ink, 0.12 / (ink.A / 255d)), fade);
        // The symbol swaps instantly; only the two brushes fade.
        _icon.Symbol = blocked ? ProtectSymbol.CheckmarkCircleFill : ProtectSymbol.MinusCircle;
        _blocked = blocked;
    }

    private static Windows.UI.Color SecondaryText(bool dark) => dark
        ? Windows.UI.Color.FromArgb(0xC5, 0xFF, 0xFF, 0xFF)
        : Windows.UI.Color.FromArgb(0x9E, 0x00, 0x00, 0x00);
}
