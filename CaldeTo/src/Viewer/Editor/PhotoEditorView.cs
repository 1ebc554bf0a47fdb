/*
 * Runs a photo editor: a preview stage with before and after images and a crop overlay, next to an
 * EditorPanel column that works through the public host methods. Edits are written to
 * PhotoEditHistory, and its Changed event calls RequestRender. That call bumps a counter so that a
 * single loop snapshots the state on the UI thread, renders it on a worker through cached
 * downscaled pipelines, and presents the result. Layout sizes the image box from the last
 * presented image rather than the current history, which keeps the crop overlay aligned with what
 * is on screen. Saving renders the full-resolution pixels into a temp JPEG for the owner, and the
 * _closed flag stops late renders and continuations after Close.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using CaldeTo.Core.Account;
using CaldeTo.Core.Infrastructure;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Net;
using CaldeTo.Core.PhotoEdit;
using CaldeTo.Core.WebDav;
using CaldeTo.Views.Common;
using Windows.System;

namespace CaldeTo.Views.Viewer.Editor;

// Editor de fotos: la previsualización se renderiza a la escala de pantalla (hasta 2560 px de lado mayor) y, al guardar, la historia se vuelve a aplicar sobre el pixmap original a resolución completa.
internal sealed class PhotoEditorView : Grid, IPhotoEditorHost
{
    // Límite de área del original cargado.
    public const int MaxPixels = 40_000_000;
    /// <summary>
    /// Upper bound, in physical pixels, for the preview's long side; Snapshot clamps its target
    /// into the range 64 to 2560.
    /// </summary>
    private const int MaxPreviewSide = 2560;

    /// <summary>
    /// Margin in DIPs kept on each side of the uncropped image in Crop mode; Snapshot and Layout
    /// apply the same value so the render size and the box size agree.
    /// </summary>
    private const double CropInset = 22;

    private readonly DavItem _item;
    private readonly string _originalPath;
    /// <summary>
    /// Source for every pipeline and for the saved file; also used as the lock object that
    /// serializes thumbnail rendering.
    /// </summary>
    private readonly PhotoPixels _full;
    private readonly IPhotoEditorOwner _owner;

    public PhotoEditHistory History { get; } = new();

    private readonly Grid _stage = new() { Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 14, 14, 16)) };

    private readonly Grid _area = new() { Margin = new Thickness(28, 44, 28, 64) };
    /// <summary>
    /// Holds the after image, the before image and the badge so they are positioned and rotated
    /// together; Layout places it by its Margin.
    /// </summary>
    private readonly Grid _box = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
    private readonly Image _after = new() { Stretch = Stretch.Fill };
    private readonly Image _before = new() { Stretch = Stretch.Fill, Visibility = Visibility.Collapsed };
    /// <summary>
    /// Lives in _area rather than _box, so the straighten rotation does not apply to it; Layout
    /// places it in area coordinates.
    /// </summary>
    private readonly CropSurface _crop = new() { Visibility = Visibility.Collapsed };
    private readonly RotateTransform _rotate = new();
    private readonly TextBlock _busyText = new() { FontSize = 13, Foreground = new SolidColorBrush(Colors.White), VerticalAlignment = VerticalAlignment.Center };
    private readonly EditorPanel _panel;
    private readonly RectangleGeometry _stageClip = new();
    private readonly Border _beforeBadge;
    private readonly Border _busy;
    private readonly Button _compare;

    private EditorMode _mode = EditorMode.Adjust;
    /// <summary>
    /// Locked crop ratio as width over height, or null when the crop is free; DragCrop enforces it
    /// and RotateQuarter inverts it.
    /// </summary>
    private double? _aspect;
    /// <summary>
    /// Unrotated geometry that repeated straighten changes start from, paired with the last
    /// constrained result, so each new angle is constrained from the same base instead of from the
    /// crop the previous angle already shrank.
    /// </summary>
    private PhotoGeometry _straightenBase;
    private PhotoGeometry _straightenResult;

    private readonly PhotoAdjustments _start = PhotoAdjustments.None;

    private bool _comparing;
    private bool _closed;
    private bool _saving;
    private bool _dialogOpen;

    // La imagen MOSTRADA (y contra la que se pinta el recorte) la marca el último render que llegó, aunque los controles ya se hayan movido varias veces desde que se encoló.
    private EditorMode _shownMode;
    /// <summary>
    /// Null until the first after-image is presented, and Layout does nothing until then.
    /// </summary>
    private PhotoGeometry _shownGeometry;

    /// <summary>
    /// Request counter and the last ticket rendered; the loop runs until they match, so a burst of
    /// requests collapses into renders of the latest state.
    /// </summary>
    private int _requested;
    private int _done;
    private bool _rendering;
    /// <summary>
    /// DIPs per oriented full-resolution pixel in the displayed box; DragCrop divides pointer
    /// deltas by it to work in image pixels.
    /// </summary>
    private double _boxScale = 1;
    /// <summary>
    /// Separate cached pipelines for the two modes, used only inside Execute on the worker, one job
    /// at a time; PipelineFor replaces them when the required scale drifts.
    /// </summary>
    private PhotoPipeline _adjustPipe;
    private PhotoPipeline _cropPipe;
    /// <summary>
    /// Lazily created inside lock(_full) by StyleThumbnailAsync.
    /// </summary>
    private PhotoPixels _thumbSource;
    private PhotoPipeline _thumbPipe;
    private WriteableBitmap _afterBitmap;
    private WriteableBitmap _beforeBitmap;
    /// <summary>
    /// Null at first, so the first history change always counts as a geometry change.
    /// </summary>
    private PhotoGeometry _lastGeometry;
    /// <summary>
    /// All drag deltas are measured from this geometry, so each move recomputes the crop from the
    /// start of the drag instead of accumulating.
    /// </summary>
    private PhotoGeometry _dragStart = PhotoGeometry.Identity;

    public PhotoEditorView(DavItem item, string originalPath, PhotoPixels full, IPhotoEditorOwner owner)
    {
        _item = item;
        _originalPath = originalPath;
        _full = full;
        _owner = owner;

        RequestedTheme = ElementTheme.Dark;
        Background = new SolidColorBrush(Colors.Black);
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The baseline is _start, which is what HasChanges compares against.
        History.Reset(_start);

        _box.Children.Add(_after);
        _box.Children.Add(_before);
        _area.Children.Add(_box);
        _area.Children.Add(_crop);

        // A resize re-fits the box and requests a render at the new target size.
        _area.SizeChanged += (_, _) =>
        {
            Layout();
            RequestRender();
        };
        _stage.Children.Add(_area);

        // Keeps the rotated box from drawing outside the stage, over the panel column.
        _stage.Clip = _stageClip;
        _stage.SizeChanged += (_, e) => _stageClip.Rect = new Windows.Foundation.Rect(0, 0, e.NewSize.Width, e.NewSize.Height);
        _stage.Children.Add(new TextBlock
        {
            Text = item.Name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(20, 12, 20, 0),
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 255, 255, 255)),
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        // Antes/después mientras se mantiene pulsado; fuera del modo Ajustar el botón no se muestra.
        var compare = new Button { Padding = new Thickness(12, 6, 14, 6), CornerRadius = Corners.Of(8), IsTabStop = false, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 16), Background = new SolidColorBrush(Windows.UI.Color.FromArgb(36, 255, 255, 255)), BorderThickness = new Thickness(0) };
        compare.Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new FontIcon { Glyph = "\uE7B3", FontSize = 14 },
                new TextBlock { Text = Loc.T("Mantén pulsado para ver el original"), FontSize = 12 }
            }
        };
        ToolTipService.SetToolTip(compare, Loc.T("Original (mantén pulsada la tecla \\)"));
        // Registered with handledEventsToo so the Button's own pointer handling cannot swallow the
        // events; release, capture loss and exit all end the comparison.
        compare.AddHandler(PointerPressedEvent, new PointerEventHandler((_, _) => SetComparing(true)), true);
        compare.AddHandler(PointerReleasedEvent, new PointerEventHandler((_, _) => SetComparing(false)), true);
        compare.AddHandler(PointerCaptureLostEvent, new PointerEventHandler((_, _) => SetComparing(false)), true);
        compare.AddHandler(PointerExitedEvent, new PointerEventHandler((_, _) => SetComparing(false)), true);
        _compare = compare;
        _stage.Children.Add(compare);

        _beforeBadge = new Border
        {
            Child = new TextBlock { Text = Loc.T("Original"), FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = new SolidColorBrush(Colors.White) },
            Padding = new Thickness(10, 4, 10, 4),
            CornerRadius = Corners.Of(5),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10),
            Visibility = Visibility.Collapsed
        };
        // Added inside _box so the badge sits on the image's corner.
        _box.Children.Add(_beforeBadge);

        _busy = new Border
        {
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = new SolidColorBrush(Colors.White) },
                    _busyText
                }
            },
            Padding = new Thickness(20, 12, 20, 12),
            CornerRadius = Corners.Of(12),
            Background = ViewerUi.UltraThinDark(),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed
        };
        _stage.Children.Add(_busy);

        Children.Add(_stage);

        _panel = new EditorPanel(this);
        SetColumn(_panel, 1);
        Children.Add(_panel);

        // DragEnded calls History.Commit, closing the sequence of Set calls that DragCrop made
        // during the drag.
        _crop.DragStarted += _ => _dragStart = History.Current.Geometry;
        _crop.Dragged += (handle, dx, dy) => DragCrop(handle, dx / _boxScale, dy / _boxScale);
        _crop.DragEnded += () => History.Commit();

        History.Changed += OnHistoryChanged;
        // The first layout and render run once the area has a real size.
        Loaded += (_, _) =>
        {
            Layout();
            RequestRender();
        };
    }

    // Carga el original y, si pasa de MaxPixels, lo reduce a esa área.
    public static PhotoPixels LoadOriginal(string path)
    {
        var full = PhotoFile.Load(path);
        // Example: 8000x6000 is 48M pixels, so scale is sqrt(40/48), about 0.913, and the long
        // side becomes about 7302. That gives roughly 7302x5477, about 40M.
        long px = (long)full.Width * full.Height;
        if (px <= MaxPixels) return full;
        double scale = Math.Sqrt((double)MaxPixels / px);
        return full.Downscale((int)(Math.Max(full.Width, full.Height) * scale));
    }

    /// <summary>
    /// Size of the full image under g's orientation; crop fractions are relative to this pixel
    /// space.
    /// </summary>
    private (int w, int h) Oriented(PhotoGeometry g) => g.Oriented(_full.Width, _full.Height);

    /// <summary>
    /// Physical pixels per DIP, or 1 while the view is not attached to a XamlRoot.
    /// </summary>
    private double RasterScale => XamlRoot?.RasterizationScale ?? 1;

    /// <summary>
    /// Record comparison: moving every value back to the baseline counts as no changes.
    /// </summary>
    public bool HasChanges => History.Current != _start;

    // --- Historia y render ---------------------------------------------------

    private void OnHistoryChanged()
    {
        if (_closed) return;
        // Si la geometría ya no es la que produjo el último enderezado, su base deja de valer.
        var g = History.Current.Geometry;
        if (_straightenResult is not null && g != _straightenResult) _straightenBase = null;

        // Crop mode re-places the overlay at once from the current geometry, without waiting for a
        // new render.
        bool geometryChanged = g != _lastGeometry;
        _lastGeometry = g;
        if (_mode == EditorMode.Crop) Layout();
        if (geometryChanged) _panel.InvalidateStyleThumbnails();   // Las miniaturas de estilos dependen de la geometría.
        RequestRender();
    }

    private void RequestRender()
    {
        if (_closed) return;
        _requested++;
        // A loop already running picks up the new ticket on its next check.
        if (!_rendering) _ = RenderLoopAsync();
    }

    private async Task RenderLoopAsync()
    {
        _rendering = true;
        try
        {
            while (_done != _requested && !_closed)
            {
                // The ticket is taken before the snapshot, so requests that arrive during a render
                // leave _done behind _requested and cause one more pass. Example: requests 2 and 3
                // arrive while ticket 1 renders, so the next pass takes ticket 3 and skips 2.
                int ticket = _requested;
                var job = Snapshot();
                // An area too small to render marks the request done; the next resize requests
                // again.
                if (job is null) { _done = ticket; break; }

                (PhotoPixels pixels, int[] r, int[] g, int[] b)? result = null;
                // A failed render is logged and its ticket is still marked done, so the loop does
                // not retry the same state endlessly.
                try { result = await Task.Run(() => Execute(job)); }
                catch (Exception ex) { Log.Write("editor", "previsualización: " + ex.Message); }

                // Checked after the await so a late result is not presented after Close cleared
                // the image sources.
                if (_closed) break;
                if (result is { } output) Present(job, output.pixels, output.r, output.g, output.b);
                _done = ticket;
            }
        }
        finally
        {
            _rendering = false;
        }
    }

    // --- Snapshot de la historia actual (UI) ----------------------------------

    private RenderJob Snapshot()
    {
        // Reads XAML and history state, so it runs on the UI thread before Task.Run.
        double availW = _area.ActualWidth, availH = _area.ActualHeight;
        if (availW < 8 || availH < 8) return null;
        var g = History.Current.Geometry;

        double cropW, cropH, inset, rawW, rawH;
        // Crop mode shows the whole oriented image with the crop drawn as an overlay; the other
        // modes show the cropped output size.
        if (_mode == EditorMode.Crop)
        {
            (rawW, rawH) = Oriented(g);
            inset = CropInset; cropW = rawW; cropH = rawH;
        }
        else
        {
            inset = 0;
            (cropW, cropH) = PhotoPipeline.OutputSize(g, _full.Width, _full.Height);
        }

        // Example: a 1000x700 area and a 4000x3000 output give scale min(0.25, 0.233) = 0.233; at
        // raster scale 1.5 the target is about 1400 px.
        double scale = Math.Min((availW - 2 * inset) / cropW, (availH - 2 * inset) / cropH);
        int target = (int)Math.Ceiling(Math.Max(cropW, cropH) * scale * RasterScale);
        // The original keeps the current geometry, so the before image matches the after image's
        // crop and rotation.
        bool before = _comparing && _mode == EditorMode.Adjust;
        var adjustments = before ? _start with { Geometry = g } : History.Current;
        return new RenderJob(_mode, adjustments, Math.Clamp(target, 64, MaxPreviewSide), before);
    }

    // --- Ejecución fuera de la UI: todo lo que toque los pixels corre aquí, nunca en el hilo de la ventana ---

    private (PhotoPixels pixels, int[] r, int[] g, int[] b) Execute(RenderJob job)
    {
        var a = job.Adjustments;
        var g = a.Geometry;
        // Runs on a worker thread and touches only _full and the cached pipelines.
        var (w, h) = Oriented(g);

        if (job.Mode == EditorMode.Crop)
        {
            // Relative to the whole oriented image and capped at 1, so the preview never upscales.
            double outScale = Math.Min(1.0, (double)job.TargetLong / Math.Max(w, h));
            _cropPipe = PipelineFor(_cropPipe, outScale);
            // Keeps only quarter turns and flip; straighten is shown by the RenderTransform in
            // Layout, and the crop by the overlay.
            var noCrop = new PhotoGeometry { QuarterTurns = g.QuarterTurns, FlipHorizontal = g.FlipHorizontal };
            // El viñeteado y el grano se retiran mientras se encuadra.
            var values = a with { Geometry = noCrop, Vignette = 0, Grain = 0 };
            // Empty histograms tell Present to leave the panel's histogram alone.
            return (_cropPipe.Render(values, bgra: true), [], [], []);
        }

        // Example: oriented 6000x4000 with a half-by-half crop gives a long side of 3000; a target
        // of 1400 gives scale 0.467, and PipelineFor sizes the source to a long side of 2800.
        double longSide = Math.Max(g.CropWidth * w, g.CropHeight * h);
        double scale = Math.Min(1.0, job.TargetLong / longSide);
        _adjustPipe = PipelineFor(_adjustPipe, scale);
        var pixels = _adjustPipe.Render(a, bgra: true);
        // The original gets no histogram, so the panel keeps showing the edited one.
        if (job.Before) return (pixels, [], [], []);

        var (r, cg, b) = PhotoAnalysis.Histogram(pixels, true);
        return (pixels, r, cg, b);
    }

    private PhotoPipeline PipelineFor(PhotoPipeline current, double scale)
    {
        int full = Math.Max(_full.Width, _full.Height);
        int target = Math.Min(full, (int)Math.Ceiling(full * scale));
        if (current is not null)
        {
            int curr = Math.Max(current.Source.Width, current.Source.Height);
            // Reusa el pipeline mientras su tamaño sirva para la escala pedida.
            if (curr >= target * 0.98 && (curr <= target * 1.3 || curr == full && target >= full * 0.98)) return current;
        }
        return new PhotoPipeline(_full.Downscale(target));
    }

    // --- Presentación (UI) ----------------------------------------------------

    private void Present(RenderJob job, PhotoPixels pixels, int[] r, int[] g, int[] b)
    {
        if (job.Before)
        {
            // Only the before image changes, and Layout is not called. ShowBefore(_comparing)
            // keeps it hidden if the key or button was released before the render arrived.
            _beforeBitmap = ToBitmap(pixels, _beforeBitmap);
            _before.Source = _beforeBitmap;
            ShowBefore(_comparing);
            return;
        }

        _afterBitmap = ToBitmap(pixels, _afterBitmap);
        _after.Source = _afterBitmap;
        // These record the job that produced this image, which may lag behind the current history.
        _shownMode = job.Mode;
        _shownGeometry = job.Adjustments.Geometry;
        if (r.Length > 0) _panel.Histogram.Update(r, g, b);

        // El tamaño final depende de la geometría de ESTA imagen, no de la actual.
        Layout();
    }

    private static WriteableBitmap ToBitmap(PhotoPixels p, WriteableBitmap reuse)
    {
        // WriteableBitmap has fixed dimensions, so a bitmap is reused only when its size matches.
        // The raw copy relies on the pixels already being BGRA, which is why preview renders pass
        // bgra: true.
        var bmp = reuse is not null && reuse.PixelWidth == p.Width && reuse.PixelHeight == p.Height ? reuse : new WriteableBitmap(p.Width, p.Height);
        using (var s = bmp.PixelBuffer.AsStream())
        {
            s.Position = 0;
            s.Write(p.Rgb, 0, p.Rgb.Length);
        }
        bmp.Invalidate();
        return bmp;
    }

    // Encaja la caja con la última imagen mostrada en cuanto hay alguna; antes no tiene sentido situar nada.
    private void Layout()
    {
        double aw = _area.ActualWidth, ah = _area.ActualHeight;
        // The box size comes from the shown geometry, while the straighten angle and crop
        // rectangle come from the current geometry.
        if (aw <= 0 || ah <= 0 || _shownGeometry is not { } shown) return;
        var current = History.Current.Geometry;

        // Right after switching to Crop, the shown image is still the cropped output, so the
        // overlay stays collapsed until a crop render arrives.
        bool shownAsCrop = _shownMode is EditorMode.Crop && _mode is EditorMode.Crop;
        double w, h, inset = 0;
        if (shownAsCrop)
        {
            var (rw, rh) = Oriented(shown);
            w = rw; h = rh; inset = CropInset;
        }
        else
            (w, h) = PhotoPipeline.OutputSize(shown, _full.Width, _full.Height);

        // Same fit formula as Snapshot, so the box's DIP size matches the rendered bitmap's size
        // divided by the raster scale.
        double scale = Math.Min((aw - 2 * inset) / w, (ah - 2 * inset) / h);
        double width = w * scale, height = h * scale;
        double left = (aw - width) / 2, top = (ah - height) / 2;

        _box.Width = width;
        _box.Height = height;
        _box.Margin = new Thickness(left, top, 0, 0);
        _boxScale = scale;

        if (shownAsCrop)
        {
            // El enderezado gira la caja entera alrededor de su centro.
            _rotate.Angle = current.Straighten;
            _rotate.CenterX = width / 2;
            _rotate.CenterY = height / 2;
            _box.RenderTransform = _rotate;

            bool orientationSettled = shown.QuarterTurns == current.QuarterTurns && shown.FlipHorizontal == current.FlipHorizontal;
            _crop.Opacity = orientationSettled ? 1 : 0;   // Mientras la imagen mostrada no tenga aún el giro o volteo actual, el overlay se oculta.
            _crop.Visibility = Visibility.Visible;
            // Crop fractions map into box coordinates, offset by the box's origin in the area,
            // because _crop is a sibling of _box.
            _crop.Place(new Windows.Foundation.Rect(left + current.CropX * width, top + current.CropY * height, current.CropWidth * width, current.CropHeight * height));
        }
        else
        {
            _box.RenderTransform = null;
            _crop.Visibility = Visibility.Collapsed;
        }
    }

    // --- Interacción ----------------------------------------------------------

    private void SetComparing(bool on)
    {
        // A release is always allowed to hide the original, even when it is ignored otherwise.
        // Pressing only requests a render; the original appears when Present receives it.
        if (on == _comparing || _mode != EditorMode.Adjust) { if (!on) ShowBefore(false); return; }
        _comparing = on;
        if (on) RequestRender(); else ShowBefore(false);
    }

    private void ShowBefore(bool show)
    {
        _before.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        _beforeBadge.Visibility = _before.Visibility;
    }

    public void SetMode(EditorMode mode)
    {
        // The modes render differently, so a switch ends the comparison, re-fits the box and
        // requests a new render.
        if (mode == _mode) return;
        _mode = mode;
        _compare.Visibility = mode == EditorMode.Adjust ? Visibility.Visible : Visibility.Collapsed;
        SetComparing(false);
        Layout();
        RequestRender();
    }

    public async void Auto()
    {
        var current = History.Current;
        var full = _full;
        // The analysis runs on a 640 px downscale, and next is derived from the state captured
        // before the await. Commit before Set makes the automatic result its own history step.
        var next = await Task.Run(() => PhotoAnalysis.Auto(full.Downscale(640), current));
        if (_closed) return;
        History.Commit();
        History.Set(next);
    }

    public void SetAspect(double? ratio, bool original)
    {
        var g = History.Current.Geometry;
        var (w, h) = Oriented(g);
        // Example: 6000x4000 after one quarter turn is oriented 4000x6000, so the ratio is 0.667.
        // A null ratio only unlocks the aspect and leaves the geometry as it is.
        if (original) ratio = (double)w / h;
        _aspect = ratio;
        if (ratio is not { } r) return;
        _straightenBase = null;
        History.Commit();
        History.Set(History.Current with { Geometry = PhotoGeometryMath.WithAspect(g, r, w, h) });
    }

    public void RotateQuarter(int direction)
    {
        // A quarter turn swaps width and height, so a locked 3/2 becomes 2/3.
        if (_aspect is { } r) _aspect = 1 / r;
        History.Commit();
        History.Set(History.Current with { Geometry = PhotoGeometryMath.Rotate(History.Current.Geometry, direction) });
    }

    public void Flip()
    {
        History.Commit();
        History.Set(History.Current with { Geometry = PhotoGeometryMath.Flip(History.Current.Geometry) });
    }

    public void ResetGeometry()
    {
        _aspect = null;
        _straightenBase = null;
        History.Commit();
        History.Set(History.Current with { Geometry = PhotoGeometry.Identity });
    }

    public PhotoAdjustments WithStraighten(PhotoAdjustments a, double degrees)
    {
        var g = a.Geometry;
        // A new base is taken only when the geometry is not the last straighten result. Example:
        // moving from 2° to 5° finds g equal to the 2° result and constrains 5° from the same
        // unrotated base. Only the returned adjustments change; history is left to the caller.
        if (_straightenBase is null || g != _straightenResult) _straightenBase = g with { Straighten = 0 };
        var (w, h) = Oriented(g);
        var resolved = PhotoGeometryMath.Constrain(_straightenBase with { Straighten = degrees }, w, h);
        _straightenResult = resolved;
        return a with { Geometry = resolved };
    }

    /// <summary>
    /// Case-insensitive; for any other extension Save(true) returns without a prompt.
    /// </summary>
    public bool CanReplaceOriginal => Path.GetExtension(_item.Name).ToLowerInvariant() is ".jpg" or ".jpeg" or ".jpe";

    public async Task<ImageSource> StyleThumbnailAsync(PhotoStyle style, CancellationToken ct)
    {
        var geometry = History.Current.Geometry;
        var full = _full;
        var pixels = await Task.Run(() =>
        {
            ct.ThrowIfCancellationRequested();
            // The lock serializes concurrent thumbnail requests on the shared lazy source and
            // pipeline.
            lock (_full)
            {
                _thumbSource ??= full.Downscale(320);
                _thumbPipe ??= new PhotoPipeline(_thumbSource);
                return _thumbPipe.Render(style.Values with { Geometry = geometry }, bgra: true, ct: ct);
            }
        }, ct);
        // Cancellation can surface as an exception from the await, or as a null result when it
        // comes after rendering; a closed view also yields null.
        return _closed || ct.IsCancellationRequested ? null : ToBitmap(pixels, null);
    }

    private void DragCrop(CropHandle handle, double dx, double dy)
    {
        var s = _dragStart;
        var (w, h) = Oriented(s);

        double left = s.CropX * w, top = s.CropY * h, right = left + s.CropWidth * w, bottom = top + s.CropHeight * h;
        // The crop cannot become smaller than 16 image pixels or 56 DIPs on screen; at a box scale
        // of 0.2 that is 280 px.
        double min = Math.Max(16, 56 / _boxScale);

        PhotoGeometry g;
        if (handle == CropHandle.Move)
        {
            // Each axis is applied in turn, and each step passes through TowardsFitting from the
            // previous geometry.
            var moved = PhotoGeometryMath.TowardsFitting(s, s with { CropX = (left + dx) / w }, w, h);
            g = PhotoGeometryMath.TowardsFitting(moved, moved with { CropY = (top + dy) / h }, w, h);
        }
        else
        {
            var movesLeft = handle is CropHandle.Left or CropHandle.TopLeft or CropHandle.BottomLeft;
            var movesRight = handle is CropHandle.Right or CropHandle.TopRight or CropHandle.BottomRight;
            var movesTop = handle is CropHandle.Top or CropHandle.TopLeft or CropHandle.TopRight;
            var movesBottom = handle is CropHandle.Bottom or CropHandle.BottomLeft or CropHandle.BottomRight;

            // These clamps keep the opposite edges at least min apart.
            if (movesLeft) left = Math.Min(left + dx, right - min);
            if (movesRight) right = Math.Max(right + dx, left + min);
            if (movesTop) top = Math.Min(top + dy, bottom - min);
            if (movesBottom) bottom = Math.Max(bottom + dy, top + min);

            if (_aspect is { } ratio)
            {
                double cw = right - left, ch = bottom - top;
                if ((movesLeft || movesRight) && (movesTop || movesBottom))
                {
                    // A corner grows the smaller side to match the ratio, while the edges opposite
                    // the handle stay anchored. Example: ratio 1.5 with a 300x300 box gives cw =
                    // 450.
                    if (cw / ch > ratio) ch = cw / ratio; else cw = ch * ratio;
                    if (movesLeft) left = right - cw; else right = left + cw;
                    if (movesTop) top = bottom - ch; else bottom = top + ch;
                }
                else if (movesLeft || movesRight)
                {
                    // A side handle drives the width; the height follows the ratio and stays
                    // centred on the starting crop's vertical centre.
                    ch = cw / ratio;
                    double cy = (s.CropY + s.CropHeight / 2) * h;
                    top = cy - ch / 2; bottom = cy + ch / 2;
                }
                else
                {
                    cw = ch * ratio;
                    double cx = (s.CropX + s.CropWidth / 2) * w;
                    left = cx - cw / 2; right = cx + cw / 2;
                }
            }

            // The result is converted back to fractions, then pulled toward a valid crop relative
            // to the drag's start.
            g = s with { CropX = left / w, CropY = top / h, CropWidth = (right - left) / w, CropHeight = (bottom - top) / h };
            g = PhotoGeometryMath.TowardsFitting(s, g, w, h);
        }

        // A manual crop invalidates the straighten base.
        _straightenBase = null;
        History.Set(History.Current with { Geometry = g }, "crop");
    }

    public bool HandleKeyDown(VirtualKey key, bool ctrl, bool shift, bool repeat)
    {
        // Returns false while a dialog or a save is in progress, so the key is left unhandled.
        if (_dialogOpen || _saving) return false;
        if (ctrl)
        {
            switch (key)
            {
                // Ctrl+Z commits pending changes before undoing; Ctrl+Shift+Z and Ctrl+Y redo.
                // Auto-repeat is ignored for save, Escape and compare.
                case VirtualKey.Z: if (shift) History.Redo(); else { History.Commit(); History.Undo(); } return true;
                case VirtualKey.Y: History.Redo(); return true;
                case VirtualKey.S: if (!repeat) Save(false); return true;
                default: return false;
            }
        }
        switch ((int)key)
        {
            case (int)VirtualKey.Escape: if (!repeat) Cancel(); return true;
            case 220: if (!repeat) SetComparing(true); return true;   // tecla «\»
            default: return false;
        }
    }

    public bool HandleKeyUp(VirtualKey key)
    {
        if ((int)key != 220) return false;   // tecla «\»
        SetComparing(false);
        return true;
    }

    // --- Guardar como / sustituir ---------------------------------------------

    // La foto editada se escribe en Temp y se entrega al propietario, como copia nueva o para reemplazar el original.
    public async void Save(bool replace)
    {
        // Does nothing while saving, while a dialog is open or without a client. Commit runs
        // before HasChanges is checked.
        if (_saving || _dialogOpen || _owner.Client is not { } client) return;
        History.Commit();
        if (!HasChanges)
        {
            await MessageAsync(Loc.T("No hay cambios que guardar"), Loc.T("Mueve algún ajuste, recorta o elige un estilo antes de guardar."));
            return;
        }
        // Replacing stops when the file is not a JPEG or the confirmation is not accepted.
        if (replace && (!CanReplaceOriginal || await ConfirmAsync(Loc.F("¿Reemplazar \"%@\"?", _item.Name), Loc.T("La foto editada sustituirá al original en el servidor. Nextcloud guarda la versión anterior en el historial de versiones del archivo."), Loc.T("Reemplazar")) == false))
        {
            return;
        }

        // _saving blocks keys, Cancel and a second Save, and SetBusy disables the panel.
        _saving = true;
        SetBusy(Loc.T("Guardando…"));
        try
        {
            string name = _item.Name;
            if (!replace)
            {
                await NextcloudTunnel.WaitIfNeededAsync();
                // The sibling names let EditedName pick a new name that is not already used in the
                // folder.
                var existing = (await client.ListAsync(_item.ParentPath)).Select(i => i.Name).ToList();
                name = PhotoFile.EditedName(_item.Name, Loc.T("editada"), existing);
            }

            // State is copied into locals before Task.Run, so the worker reads no fields.
            var adjustments = History.Current;
            var full = _full;
            var original = _originalPath;
            var modified = _item.Modified;
            string output = Path.Combine(AppPaths.Temp, "editor-" + Guid.NewGuid().ToString("N") + ".jpg");
            await Task.Run(() =>
            {
                // Pipeline propio a resolución completa, sin compartir nada con el de la previsualización.
                var pipe = new PhotoPipeline(full);
                var pixels = pipe.Render(adjustments, bgra: false);
                PhotoFile.SaveJpeg(original, pixels, output, 95);
                // El archivo guardado conserva la fecha de modificación del original.
                if (modified is { } m) File.SetLastWriteTimeUtc(output, m.UtcDateTime);
            });
            // If the view closed meanwhile, nothing is handed to the owner.
            if (_closed) return;

            SetBusy(null);
            _saving = false;
            // The view is closed before the owner receives the file.
            Close();
            _owner.EditorSaved(_item, output, name, replace);
        }
        catch (Exception ex)
        {
            // On failure the busy overlay is cleared and the error is shown, leaving the editor
            // open.
            Log.Write("editor", "guardar: " + ex.Message);
            SetBusy(null);
            _saving = false;
            await MessageAsync(Loc.T("No se pudo guardar la foto"), TransportErrors.Describe(ex));
        }
    }

    public async void Cancel()
    {
        if (_saving || _dialogOpen) return;
        // With changes and no XamlRoot, ConfirmAsync returns false, so the editor stays open.
        if (HasChanges && await ConfirmAsync(Loc.T("¿Descartar los cambios?"), Loc.T("Se perderán los ajustes que has hecho en esta foto."), Loc.T("Descartar")) != true) return;
        Close();
        _owner.EditorClosed();
    }

    public void Close()
    {
        // Calling it again does nothing. After it, the _closed flag stops the render loop, Auto
        // and thumbnail results from touching the view.
        if (_closed) return;
        _closed = true;
        History.Changed -= OnHistoryChanged;
        _panel.Detach();
        _after.Source = null;
        _before.Source = null;
    }

    private void SetBusy(string text)
    {
        // A null text hides the overlay and re-enables the panel.
        _busyText.Text = text ?? "";
        _busy.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
        _panel.IsHitTestVisible = text is null;
        _panel.Opacity = text is null ? 1 : 0.6;
    }

    private async Task<bool> ConfirmAsync(string title, string message, string primary)
    {
        if (XamlRoot is null) return false;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            RequestedTheme = ElementTheme.Dark,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = primary,
            CloseButtonText = Loc.T("Cancelar"),
            DefaultButton = ContentDialogButton.Close
        };
        _dialogOpen = true;
        // Any exception from showing the dialog counts as declining, and _dialogOpen is cleared in
        // every case.
        try { return await dialog.ShowAsync() == ContentDialogResult.Primary; }
        catch { return false; }
        finally { _dialogOpen = false; }
    }

    private async Task MessageAsync(string title, string message)
    {
        if (XamlRoot is null) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = title,
            RequestedTheme = ElementTheme.Dark,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = Loc.T("Aceptar"),
            DefaultButton = ContentDialogButton.Close
        };
        _dialogOpen = true;
        try { await dialog.ShowAsync(); }
        catch { }
        finally { _dialogOpen = false; }
    }

    /// <summary>
    /// Immutable snapshot handed to the worker; TargetLong is the preview's long side in physical
    /// pixels.
    /// </summary>
    private sealed record RenderJob(EditorMode Mode, PhotoAdjustments Adjustments, int TargetLong, bool Before);
}
