/*
 * A Grid that can take keyboard focus, also on click, without drawing system focus visuals.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;

namespace CaldeTo.Views.Viewer;

internal sealed class ViewerRoot : Grid
{
    public ViewerRoot()
    {
        IsTabStop = true;
        UseSystemFocusVisuals = false;
        AllowFocusOnInteraction = true;
    }
}
