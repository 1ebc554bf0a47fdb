using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace CaldeTo.Views.Files;

/// <summary>
/// A thin draggable edge between two header cells. It asks for a horizontal-resize cursor
/// and nothing more; the drag itself is read from pointer capture on the owning grip.
/// </summary>
internal sealed class ResizeGrip : Grid
{
    public ResizeGrip()
    {
        // A transparent brush, not a null one, so the thin strip still takes pointer input and
        // shows the cursor.
        Background = new SolidColorBrush(Colors.Transparent);
        ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.SizeWestEast);
    }
}
