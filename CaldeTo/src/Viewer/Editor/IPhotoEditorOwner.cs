using CaldeTo.Core.WebDav;

namespace CaldeTo.Views.Viewer.Editor;

/// <summary>The window that hosts the photo editor: its client, and where a closed or saved edit goes.</summary>
public interface IPhotoEditorOwner
{
    WebDavClient? Client { get; }
    void EditorClosed();
    void EditorSaved(DavItem original, string editedPath, string name, bool replace);
}
