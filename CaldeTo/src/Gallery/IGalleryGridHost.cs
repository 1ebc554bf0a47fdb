using CaldeTo.Core.WebDav;
using Microsoft.UI.Xaml;

namespace CaldeTo.Views.Gallery;

/// <summary>
/// What the grid asks of the page that hosts it: the client for thumbnails and the actions its
/// keys, clicks and menus start.
/// </summary>
public interface IGalleryGridHost
{
    WebDavClient? Client { get; }
    void SelectionChanged(IReadOnlyCollection<string> addedIds);
    void Open(DavItem item);
    void OpenSelected();
    void QuickLook();
    void Delete(IReadOnlyList<DavItem> items);
    void Escape();
    void Zoom(int step);
    void ShowContextMenu(IReadOnlyList<DavItem> items, FrameworkElement anchor, Windows.Foundation.Point point);
}
