using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Viewer;

/// <summary>
/// Punto de entrada al visor de medios de la pestaña Archivos.
/// </summary>
public static class MediaViewer
{
    /// <summary>
    /// One shared window, created on first open and reused afterwards.
    /// </summary>
    private static MediaViewerWindow? _window;

    public static void Open(IReadOnlyList<DavItem> items, int startIndex)
    {
        OpenImpl(items, startIndex);
    }

    public static void Close()
    {
        CloseImpl();
    }

    private static void OpenImplPartial(IReadOnlyList<DavItem> items, int startIndex, ref bool handled)
    {
        // Opening without a delete callback; deletions are still reported through ItemDeleted.
        Open(items, startIndex, onDeleted: null);
        handled = true;
    }

    private static void CloseImplPartial()
    {
        _window?.CloseViewer();
        MediaStreamProxy.Shared.ForgetAll();
    }

    private static void OpenImpl(IReadOnlyList<DavItem> items, int startIndex)
    {
        var handled = false;
        OpenImplPartial(items, startIndex, ref handled);
    }

    private static void CloseImpl() { CloseImplPartial(); }

    /// <summary>
    /// La ventana del visor se reutiliza entre aperturas, así que no puede
    /// recibir el callback de borrado en el Present: la pestaña se suscribe y
    /// filtra por el origen.
    /// </summary>
    public static event Action<DavItem>? ItemDeleted;

    public static void NotifyDeleted(DavItem item) => ItemDeleted?.Invoke(item);

    public static void Open(IReadOnlyList<DavItem> items, int startIndex, Action<DavItem>? onDeleted)
    {
        if (items.Count == 0) return;
        // An out-of-range index is clamped, so -1 opens the first item and a large one opens the
        // last.
        var start = items[Math.Clamp(startIndex, 0, items.Count - 1)];
        if (App.Current.Session.Client is null) return;

        var media = items.Where(i => !i.IsFolder && i.IsMedia).ToList();
        // Only non-folder media are shown, but the start item is kept at the front even if it is
        // not media, so the viewer always has it.
        if (!media.Any(i => i.Id == start.Id)) media.Insert(0, start);

        // El render de la pestaña (repinte DWM de ~20 cajas) va a toda máquina con
        // el botón aún deprimido y robaba el foco a la ventana del visor, que quedaba
        // atascada detrás hasta el siguiente clic. Se difiere al mouse-up.
        //
        // Es una ventana que se reutiliza entre aperturas.
        var window = _window ??= new MediaViewerWindow();
        CaldeTo.Shell.UiDelay.AfterMouseUp(window.DispatcherQueue, () =>
        {
            // Checked again because the session can end between the click and the mouse-up.
            if (App.Current.Session.Client is null) return;
            window.Present(media, start.Id, onDeleted);
        });
    }
}
