using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using CaldeTo.Views.Viewer;

namespace CaldeTo.Shell;

/// <summary>Work deferred on a UI dispatcher queue.</summary>
public static class UiDelay
{
    /// <summary>Runs <paramref name="action"/> on the queue after the given seconds.</summary>
    public static void After(DispatcherQueue queue, double seconds, Action action)
        => ViewerUi.After(queue, TimeSpan.FromSeconds(seconds), action);

    /// <summary>Runs <paramref name="action"/> on the queue once the left mouse button is up.</summary>
    public static void AfterMouseUp(DispatcherQueue queue, Action action)
    {
        // The button state is polled at about one frame, so the action follows the release closely.
        if ((GetAsyncKeyState(VK_LBUTTON) & 0x8000) == 0) { queue.TryEnqueue(() => action()); return; }
        ViewerUi.After(queue, TimeSpan.FromMilliseconds(16), () => AfterMouseUp(queue, action));
    }

    private const int VK_LBUTTON = 0x01;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
}
