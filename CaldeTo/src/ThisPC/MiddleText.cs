using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CaldeTo.Views.Search;
using Windows.UI.Text;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// One line of text trimmed in the middle, or at the head, so the end of a name or path stays
/// readable; the full text is the tooltip.
/// </summary>
public sealed class MiddleText : Grid
{
    public MiddleText(string text, double size, FontWeight weight, Brush? brush, bool head)
    {
        var trimmed = new TrimmedText
        {
            Trim = head ? TrimmedText.Mode.Head : TrimmedText.Mode.Middle,
            TextSize = size,
            TextWeight = weight,
            Text = text,
        };
        if (brush is not null) trimmed.TextForeground = brush;
        Children.Add(trimmed);
        ToolTipService.SetToolTip(this, text);
    }
}
