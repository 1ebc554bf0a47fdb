using Microsoft.UI.Xaml.Media;
using CaldeTo.Core.PhotoEdit;

namespace CaldeTo.Views.Viewer.Editor;

/// <summary>The part of the crop rectangle being dragged. None (0) is no handle.</summary>
public enum CropHandle { None, Move, Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }

/// <summary>The editor's two tabs: the sliders and styles, or the crop frame.</summary>
public enum EditorMode { Adjust, Crop }

/// <summary>What <see cref="EditorPanel"/> drives: the editor's history, its tools and its save and cancel.</summary>
internal interface IPhotoEditorHost
{
    PhotoEditHistory History { get; }
    bool CanReplaceOriginal { get; }
    void SetMode(EditorMode mode);
    void Auto();
    void SetAspect(double? ratio, bool original);
    void RotateQuarter(int direction);
    void Flip();
    void ResetGeometry();
    PhotoAdjustments WithStraighten(PhotoAdjustments a, double degrees);
    Task<ImageSource> StyleThumbnailAsync(PhotoStyle style, CancellationToken ct);
    void Save(bool replace);
    void Cancel();
}
