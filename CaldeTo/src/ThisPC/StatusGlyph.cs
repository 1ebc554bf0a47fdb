/*
 * A 14-pixel status indicator that spins a ring while the status is active and shows a glyph
 * otherwise, with the status headline as its tooltip.
 */
using CaldeTo.Core.Sync;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace CaldeTo.Views.ThisPC;

public sealed class StatusGlyph : Grid
{
    private readonly ProgressRing _ring;
    private readonly FontIcon _icon;

    public StatusGlyph()
    {
        _ring = new ProgressRing { Width = 12, Height = 12, IsActive = true, MinWidth = 0, MinHeight = 0 };
        _icon = new FontIcon { FontSize = 12 };
        Width = 14;
        Height = 14;
        VerticalAlignment = VerticalAlignment.Center;
        Children.Add(_ring);
        Children.Add(_icon);
    }

    /// <param name="onDark">Señal sobre fondo oscuro (filas seleccionadas): colores saturados.</param>
    public void Update(SyncStatus s, Brush? onDark = null)
    {
        bool active = s.IsActive;
        _ring.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
        _ring.IsActive = active;
        _icon.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        if (!active)
        {
            _icon.Glyph = SyncUi.Symbol(s);
            // Synced always gets green at 0.85. Warning uses onDark when it is given. Every other
            // case, including Warning without onDark, gets the status tint.
            _icon.Foreground = s.Phase.Kind == SyncPhaseKind.Synced
                ? new SolidColorBrush(SyncUi.WithAlpha(SyncUi.GreenColor, 0.85))
                : (s.Phase.Kind == SyncPhaseKind.Warning && onDark != null)
                    ? onDark
                    : new SolidColorBrush(SyncUi.TintColor(s));
        }
        // Without onDark, the ring keeps the foreground it already had.
        if (onDark != null)
        {
            _ring.Foreground = onDark;
        }
        ToolTipService.SetToolTip(this, s.Headline);
    }
}
