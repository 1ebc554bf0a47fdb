/*
 * Hosts a PDF annotation editor in its own window. It opens the document off the UI thread and
 * renders it through PdfPagesView. Pointer input on the pages' overlay becomes ink, highlight or
 * signature-stamp annotations, which are kept in an undo stack. Saving writes a new file in the
 * temp folder and hands its path to the caller's callback. The _closed and _saving flags
 * coordinate the asynchronous load and save with window closing, so the document is disposed
 * exactly once: by OnClosed, or by whichever async path finishes after the close.
 */
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI;
using Windows.System;
using Windows.UI;
using CaldeTo.Core.Localization;
using CaldeTo.Core.Pdf;
using CaldeTo.Views.Common;
using CaldeTo.Views.Files;

namespace CaldeTo.Views.Pdf;

/// <summary>
/// Ventana de edición de un PDF ya descargado: las anotaciones se escriben en el documento
/// y al guardar se escribe un PDF nuevo.
/// </summary>
public sealed class PdfEditorWindow : Window
{
    /// <summary>
    /// Builds the window and shows it straight away; the caller learns the result only through
    /// onSave, which receives the path of the written copy.
    /// </summary>
    public static void Open(string path, string title, Action<string> onSave)
    {
        var window = new PdfEditorWindow(path, title, onSave);
        window.Show();
    }

    // MARK: - Estado
    readonly string _path;
    readonly string _title;
    readonly Action<string> _onSave;
    /// <summary>
    /// Main window handle, captured at construction; Show and OnClosed use it to disable and
    /// re-enable that window around this one.
    /// </summary>
    readonly nint _owner;
    readonly Grid _root = new() { };
    readonly Grid _body = new();
    readonly PdfPagesView _pages = new();
    /// <summary>
    /// Stays null until LoadAsync succeeds, and again after OnClosed; every editing action checks
    /// for null first and does nothing.
    /// </summary>
    PdfDocument? _doc;

    PdfTool _tool = PdfTool.None;
    /// <summary>
    /// Always stored fully opaque; transparency is applied per tool through StrokeAlpha when a
    /// stroke is created.
    /// </summary>
    Color _color = Color.FromArgb(255, 255, 59, 48);
    /// <summary>
    /// Undo stack of annotations in creation order; UndoLast pops from the end, and
    /// DeleteCurrentPage rewrites page indexes in place.
    /// </summary>
    readonly List<PdfAddedAnnotation> _added = new();
    readonly Dictionary<PdfTool, Button> _toolButtons = new();
    readonly Border _swatch = new() { Width = 22, Height = 14, CornerRadius = new CornerRadius(3) };
    readonly Button _undo = new();
    readonly Button _save = new();

    SignatureImage? _pendingSignature;
    MenuFlyout? _moreMenu;
    /// <summary>
    /// _stroke and _live are non-null only while a Draw or Highlight drag is in progress, from
    /// PointerPressed until release or capture loss.
    /// </summary>
    List<Windows.Foundation.Point>? _stroke;
    Polyline? _live;
    bool _closed;
    bool _saving;

    PdfEditorWindow(string path, string title, Action<string> onSave)
    {
        (_path, _title, _onSave) = (path, title, onSave);
        _owner = WindowHelpers.MainWindowHandle;
        Title = title;
        SystemBackdrop = new MicaBackdrop();
        // An icon that fails to load is ignored, so the window still opens.
        try
        {
            AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Brand", "CaldeTo.ico"));
        }
        catch { }

        // Three rows: the toolbar (row 0 by default), a one-pixel divider, and the body, which
        // fills the remaining height.
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _root.Children.Add(BuildToolbar());
        var divider = new Rectangle { Height = 1 };
        divider.Fill = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DividerStrokeColorDefaultBrush"];
        Grid.SetRow(divider, 1);
        _root.Children.Add(divider);
        Grid.SetRow(_body, 2);
        _root.Children.Add(_body);
        // Placeholder shown while loading; LoadAsync clears the body and replaces it with the
        // pages or an error state.
        _body.Children.Add(new ProgressRing { IsActive = true, Width = 32, Height = 32 });
        Content = _root;

        var save = new KeyboardAccelerator { Key = VirtualKey.Enter };
        save.Invoked += (_, args) =>
        {
            // Enter typed into a text box (for example the colour picker's hex input) is left to
            // that box instead of triggering a save.
            if (FocusManager.GetFocusedElement(_root.XamlRoot) is TextBox)
                return;          // Intro en un cuadro de texto: no guarda
            args.Handled = true;
            Save();
        };
        _root.KeyboardAccelerators.Add(save);
        _root.KeyboardAcceleratorPlacementMode = KeyboardAcceleratorPlacementMode.Hidden;

        // Only attaches handlers to the overlay; they check _doc and do nothing until loading
        // completes.
        SetupDrawing();
        Closed += OnClosed;
    }

    /// <summary>Muestra la ventana sobre la principal, que queda deshabilitada mientras tanto.</summary>
    void Show()
    {
        WindowHelpers.SetOwner(this, _owner);
        WindowHelpers.SetMinimumSize(this, 780, 540);
        var work = WindowHelpers.WorkArea(this, _owner);
        var scale = WindowHelpers.Scale(_owner != nint.Zero ? _owner : WindowHelpers.Hwnd(this));
        // Size is 90% of the owner's work area divided by the display scale. For a 1920x1080 work
        // area at scale 1.5: 1920/1.5*0.9 = 1152 by 1080/1.5*0.9 = 648.
        WindowHelpers.Place(this, _owner, work.Width / scale * 0.9, work.Height / scale * 0.9);
        WindowHelpers.SetOwnerEnabled(_owner, false);
        Activate();
        // Fire-and-forget; the window is already active and shows the progress ring while the PDF
        // opens.
        _ = LoadAsync();
    }

    async Task LoadAsync()
    {
        // Opening runs on the thread pool. A null result means the file could not be opened, and
        // shows the error state below.
        var doc = await System.Threading.Tasks.Task.Run(() => PdfDocument.Open(_path));
        // The user may have closed the window while the file was opening; OnClosed then had no
        // document to dispose, so it is disposed here.
        if (_closed)
        {
            doc?.Dispose();
            return;
        }
        _body.Children.Clear();
        if (doc == null)
        {
            _body.Children.Add(new EmptyState { Glyph = "\uE7BA", TitleKey = "No se pudo abrir el PDF" });
            // With no document Save would return early anyway; disabling the button also makes
            // that visible.
            _save.IsEnabled = false;
            return;
        }
        _doc = doc;
        _pages.Load(doc);
        _body.Children.Add(_pages);
        _pages.Focus(FocusState.Programmatic);
    }

    void OnClosed(object sender, WindowEventArgs args)
    {
        _closed = true;
        WindowHelpers.SetOwnerEnabled(_owner, true);
        // Runs whether the window was closed by Cancel, by the system, or by Save after a
        // successful write.
        App.Current.MainWindow?.ShowAndActivate();
        // Any save running on a worker thread captured the document before this; while it runs,
        // Save keeps the document and disposes it once writing has finished.
        if (!_saving) _doc?.Dispose();
        // Clearing the field makes any later click, undo or save a no-op, even while a save that
        // captured the document is still running.
        _doc = null;
    }

    // MARK: - Barra
    Microsoft.UI.Xaml.UIElement BuildToolbar()
    {
        var bar = new Grid { Padding = new Thickness(10), ColumnSpacing = 12 };
        // Nine columns: title (0), a star spacer (1), then tools, colour, undo, more, divider,
        // cancel and save in columns 2 to 8. The spacer pushes the controls to the right edge.
        for (var i = 0; i < 9; i++)
            bar.ColumnDefinitions.Add(new ColumnDefinition
                { Width = i == 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        var column = 0;
        void Add(FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(element, column++);
            bar.Children.Add(element);
        }

        var title = new TextBlock
        {
            Text = _title, FontSize = 14, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Add(title);
        // Skips column 1, which stays empty as the flexible spacer.
        column++;

        // Herramientas sobre un sustrato único: cada botón es un mosaico igual.
        var tools = new Grid { Width = 330, ColumnSpacing = 2 };
        var toolBox = new Border
        {
            Child = tools, Padding = new Thickness(2), CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(Color.FromArgb(20, 128, 128, 128)),
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(toolBox, Loc.T("Herramienta"));
        var items = new (PdfTool Tool, string Key, string Glyph)[]
        {
            (PdfTool.None, "Mover", "\uE7C9"), (PdfTool.Draw, "Dibujar", "\uE76D"),
            (PdfTool.Highlight, "Subrayar", "\uE7E6"), (PdfTool.Signature, "Firma", "\uE929"),
        };
        for (var i = 0; i < items.Length; i++)
        {
            var (tool, key, glyph) = items[i];
            tools.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var stack = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center,
            };
            stack.Children.Add(new FontIcon { Glyph = glyph, FontSize = 12 });
            stack.Children.Add(new TextBlock { Text = Loc.T(key), FontSize = 12, MaxLines = 1 });
            var button = new Button
            {
                Content = stack,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(4, 3, 4, 3),
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(0),
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, Loc.T(key));
            button.Click += (_, _) => SetTool(tool);
            Grid.SetColumn(button, i);
            tools.Children.Add(button);
            // Keyed by tool, so UpdateToolButtons can highlight whichever entry matches _tool.
            _toolButtons[tool] = button;
        }
        Add(toolBox);

        var picker = new ColorPicker
        {
            IsAlphaEnabled = false, IsColorPreviewVisible = true, IsMoreButtonVisible = false,
            IsColorChannelTextInputVisible = false, IsHexInputVisible = true, Color = _color,
        };
        picker.ColorChanged += (_, change) =>
        {
            // The picker hides alpha, but the value is still rebuilt with alpha 255 so _color
            // keeps its opaque rule.
            _color = Color.FromArgb(255, change.NewColor.R, change.NewColor.G, change.NewColor.B);
            UpdateSwatch();
        };
        var colorButton = new Button
        {
            Content = _swatch,
            Padding = new Thickness(6),
            Flyout = new Flyout { Content = picker, Placement = FlyoutPlacementMode.Bottom },
        };
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(colorButton, Loc.T("Color"));
        Add(colorButton);

        _undo.Content = new FontIcon { Glyph = "\uE7A7", FontSize = 14 };
        _undo.Padding = new Thickness(8, 6, 8, 6);
        _undo.IsEnabled = false;
        _undo.Click += (_, _) => UndoLast();
        ToolTipService.SetToolTip(_undo, Loc.T("Deshacer última anotación"));
        Add(_undo);

        var more = new Button { Content = new FontIcon { Glyph = "\uE712", FontSize = 14 }, Padding = new Thickness(8, 6, 8, 6) };
        _moreMenu = new MenuFlyout { Placement = FlyoutPlacementMode.BottomEdgeAlignedRight };
        // The menu is rebuilt on every opening, so the clear-signature entry appears only while
        // SignatureStore holds one at that moment.
        _moreMenu.Opening += (_, __) => FillMoreMenu();
        more.Flyout = _moreMenu;
        Add(more);

        var divider = new Rectangle { Width = 1, Height = 18 };
        divider.Fill = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DividerStrokeColorDefaultBrush"];
        Add(divider);

        var cancel = new Button { Content = Loc.T("Cancelar") };
        cancel.Click += (_, _) => Close();
        Add(cancel);

        _save.Content = Loc.T("Guardar y subir");
        _save.Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"];
        _save.Click += (_, _) => Save();
        Add(_save);

        UpdateToolButtons();
        UpdateSwatch();
        return bar;
    }

    void FillMoreMenu()
    {
        if (_moreMenu == null) return;
        _moreMenu.Items.Clear();
        var rotate = new MenuFlyoutItem { Text = Loc.T("Rotar página 90°"), Icon = new FontIcon { Glyph = "\uE7AD" } };
        rotate.Click += (_, _) => RotateCurrentPage();
        _moreMenu.Items.Add(rotate);
        var danger = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SystemFillColorCriticalBrush"];
        var delete = new MenuFlyoutItem
        {
            Text = Loc.T("Eliminar página"),
            Icon = new FontIcon { Glyph = "\uE74D", Foreground = danger },
            Foreground = danger,
        };
        delete.Click += (_, _) => DeleteCurrentPage();
        _moreMenu.Items.Add(delete);
        if (SignatureStore.Shared.HasSignature)
        {
            _moreMenu.Items.Add(new MenuFlyoutSeparator());
            var clear = new MenuFlyoutItem { Text = Loc.T("Borrar firma guardada") };
            // Clears only the stored copy; a signature already loaded into _pendingSignature can
            // still be placed.
            clear.Click += (_, _) => SignatureStore.Shared.Clear();
            _moreMenu.Items.Add(clear);
        }
    }

    void UpdateSwatch() => _swatch.Background = new SolidColorBrush(_color);

    void UpdateToolButtons()
    {
        foreach (var (tool, button) in _toolButtons)
        {
            var on = tool == _tool;
            button.Background = on ? (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlFillColorDefaultBrush"]
                                   : new SolidColorBrush(Colors.Transparent);
            button.BorderThickness = new Thickness(on ? 1 : 0);
            button.BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlStrokeColorDefaultBrush"];
        }
        var drawing = _tool != PdfTool.None;
        // En reposo la capa no debe tragarse los gestos que permiten el scroll/zoom de las páginas
        _pages.Overlay.IsHitTestVisible = drawing;
        // A transparent background makes the whole overlay surface hit-testable while a tool is
        // active; a null background leaves gaps that pass pointer input to the pages below.
        _pages.Overlay.Background = drawing ? new SolidColorBrush(Colors.Transparent) : null;
        // La selección de texto compite con el cursor de anotar: solo en Mover.
        _pages.TextSelectionEnabled = _tool == PdfTool.None;
        if (drawing) _pages.ClearSelection();
    }

    void SetTool(PdfTool tool)
    {
        // Reselecting the active tool does nothing, so choosing Signature again does not reopen
        // the capture dialog.
        if (tool == _tool) return;
        _tool = tool;
        UpdateToolButtons();
        if (tool == PdfTool.Signature) _ = PrepareSignatureAsync();
    }

    async System.Threading.Tasks.Task PrepareSignatureAsync()
    {
        // A stored PNG that decodes successfully is reused without asking; otherwise the capture
        // dialog is shown.
        if (SignatureStore.Shared.Load() is { } bytes && await SignatureImage.FromPngAsync(bytes) is { } cached)
        {
            _pendingSignature = cached;
            return;
        }
        else
        {
            var result = await SignatureCaptureDialog.ShowAsync(_root.XamlRoot);
            // A cancelled dialog leaves _pendingSignature unchanged, so PlaceSignature keeps
            // ignoring clicks if there was no signature before.
            if (result is not var (image, save)) return;
            if (save) SignatureStore.Shared.Save(image.Png);
            _pendingSignature = image;
        }
        // Hasta tener la firma no hay nada que colocar sobre la página.
        _tool = PdfTool.Signature;
        UpdateToolButtons();
    }

    // MARK: - Dibujo
    void SetupDrawing()
    {
        var overlay = _pages.Overlay;
        overlay.PointerPressed += (_, e) =>
        {
            if (_doc == null) return;
            // Positions are taken relative to ContentRoot; PageAt and PageOrigin work in these
            // same coordinates.
            var point = e.GetCurrentPoint(_pages.ContentRoot);
            if (!point.Properties.IsLeftButtonPressed) return;
            e.Handled = true;
            switch (_tool)
            {
                case PdfTool.Draw:
                case PdfTool.Highlight:
                    _stroke = [point.Position];
                    _live = LiveStroke(point.Position);
                    _live.Points.Add(point.Position);
                    overlay.Children.Add(_live);
                    // Capturing the pointer keeps PointerMoved and PointerReleased arriving even
                    // when the drag leaves the overlay.
                    overlay.CapturePointer(e.Pointer);
                    break;
                case PdfTool.Signature:
                    PlaceSignature(point.Position);
                    break;
            }
        };
        overlay.PointerMoved += (_, e) =>
        {
            if (_stroke == null || _live == null) return;
            var point = e.GetCurrentPoint(_pages.ContentRoot).Position;
            _stroke.Add(point);
            _live.Points.Add(point);
        };
        overlay.PointerReleased += (_, e) =>
        {
            // Stroke state is taken and cleared before releasing capture, so a PointerCaptureLost
            // raised by the release finds nothing to remove, and the preview stays until the
            // commit replaces it.
            var stroke = _stroke;
            var live = _live;
            _stroke = null;
            _live = null;
            overlay.ReleasePointerCapture(e.Pointer);
            if (stroke == null || live == null) return;
            if (stroke.Count > 1)
                _ = CommitStrokeAsync(stroke, live);
            else
                overlay.Children.Remove(live);      // trazo de un solo punto: no se añade nada
        };
        // If capture is lost without a release, the partial stroke is discarded and nothing is
        // committed.
        overlay.PointerCaptureLost += (_, _) =>
        {
            if (_live != null) overlay.Children.Remove(_live);
            _stroke = null;
            _live = null;
        };
    }

    bool Highlighting => _tool == PdfTool.Highlight;
    /// <summary>
    /// Page points: 12 for highlight, 2.5 for ink. LiveStroke scales this to view pixels for the
    /// preview.
    /// </summary>
    double StrokeWidth => Highlighting ? 12 : 2.5;          // en puntos de página
    double StrokeAlpha => Highlighting ? 0.35 : 1.0;

    Polyline LiveStroke(Windows.Foundation.Point start)
    {
        // A start point outside every page falls back to page 0's scale for the preview thickness.
        var page = _pages.PageAt(start) is { } hit ? hit.Page : 0;
        return new Polyline
        {
            Stroke = new SolidColorBrush(Color.FromArgb((byte)Math.Round(StrokeAlpha * 255), _color.R, _color.G, _color.B)),
            StrokeThickness = StrokeWidth * _pages.PointsToView(page),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        };
    }

    async System.Threading.Tasks.Task CommitStrokeAsync(List<Windows.Foundation.Point> stroke, Polyline live)
    {
        var doc = _doc;
        // The page is chosen from the first point only; later points are converted relative to
        // that page's origin even if the drag crossed onto another page.
        if (doc == null || _pages.PageAt(stroke[0]) is not var (index, _, pageSize))
        {
            _pages.Overlay.Children.Remove(live);
            return;
        }
        var origin = _pages.PageOrigin(index);
        var points = stroke
            .Select(p => doc.ToPage(index, pageSize, new Windows.Foundation.Point(p.X - origin.X, p.Y - origin.Y)))
            .ToList();
        // A null result means the document did not add the annotation; nothing is pushed to undo,
        // but the preview is still removed.
        var annotation = doc.AddInk(index, points, _color, StrokeAlpha, StrokeWidth);
        if (annotation != null)
        {
            _added.Add(annotation);
            _undo.IsEnabled = true;
            await _pages.RefreshPageAsync(index);
        }
        // Removed after the refresh, so the stroke stays visible until the re-rendered page shows
        // it.
        _pages.Overlay.Children.Remove(live);   // ya lo dibuja la página renderizada
    }

    async void PlaceSignature(Windows.Foundation.Point point)
    {
        var doc = _doc;
        // Clicks do nothing until a signature is prepared, and nothing happens off a page.
        if (doc == null || _pendingSignature is not { } signature
            || _pages.PageAt(point) is not var (index, _, pageSize)) return;
        var origin = _pages.PageOrigin(index);
        var center = doc.ToPage(index, pageSize, new Windows.Foundation.Point(point.X - origin.X, point.Y - origin.Y));
        // Stamp width is 30% of the page width; on a 612-point-wide page that is 183.6 points,
        // centred on the click.
        var width = doc.PageSize(index).Width * 0.3;
        var annotation = doc.AddStamp(index, center, width, signature.Bgra, signature.Width, signature.Height);
        if (annotation == null) return;
        _added.Add(annotation);
        _undo.IsEnabled = true;
        await _pages.RefreshPageAsync(index);
    }

    void UndoLast()
    {
        var doc = _doc;
        if (doc == null || _added.Count == 0) return;
        // Last in, first out: only the most recent annotation still on the stack can be removed.
        var last = _added[^1];
        _added.RemoveAt(_added.Count - 1);
        doc.RemoveAnnotation(last);
        _undo.IsEnabled = _added.Count > 0;
        _ = _pages.RefreshPageAsync(last.PageIndex);
    }

    void RotateCurrentPage()
    {
        var doc = _doc;
        // CurrentPage must be a valid index (not negative) to rotate.
        if (doc == null || _pages.CurrentPage is not (>= 0 and var index)) return;
        doc.RotateClockwise(index);
        // Cached text is invalidated because its layout changes with the page's rotation.
        doc.InvalidateText();
        _pages.PageRotated(index);
    }

    void DeleteCurrentPage()
    {
        var doc = _doc;
        // The last remaining page cannot be deleted.
        if (doc == null || doc.PageCount <= 1 || _pages.CurrentPage is not (>= 0 and var index)) return;
        doc.DeletePage(index);
        // las anotaciones de las páginas siguientes se desplazan con ella
        for (var i = _added.Count - 1; i >= 0; i--)
        {
            if (_added[i].PageIndex == index) _added.RemoveAt(i);
            else if (_added[i].PageIndex > index) _added[i] = _added[i] with { PageIndex = _added[i].PageIndex - 1 };
        }
        _undo.IsEnabled = _added.Count > 0;
        _pages.PageDeleted(index);
    }

    async void Save()
    {
        var doc = _doc;
        // _saving rejects a second Save (button or Enter) while one is running; OnClosed also
        // reads it to leave disposal to this method.
        if (doc == null || _saving) return;
        _saving = true;
        var name = FilesFormat.LocalName(System.IO.Path.GetFileName(_path));
        // A GUID in "N" form (32 hex digits) plus a hyphen prefixes the name, so repeated saves of
        // the same file never collide in the temp folder.
        var output = System.IO.Path.Combine(Core.Infrastructure.AppPaths.Temp,
            Guid.NewGuid().ToString("N") + "-" + name);
        // Writing runs on the thread pool against the captured doc, which stays valid because
        // OnClosed skips disposal while _saving is set.
        var saved = await System.Threading.Tasks.Task.Run(() => doc.Save(output));
        _saving = false;
        // Closed during the write: OnClosed did not dispose, so it happens here, and the callback
        // is not invoked.
        if (_closed)
        {
            doc.Dispose();
            return;
        }
        if (!saved)
        {
            var failure = new ContentDialog
            {
                XamlRoot = _root.XamlRoot,
                Title = Loc.T("Error"), Content = Loc.T("No se pudo guardar el PDF"),
                CloseButtonText = Loc.T("Aceptar"), DefaultButton = ContentDialogButton.Close,
            };
            await FilesDialogs.ShowAsync(failure);
            // On failure the window stays open with all annotations, so the user can try again or
            // cancel.
            return;
        }
        // Closing first runs OnClosed, which disposes the document and re-enables the main window;
        // the callback then receives the finished file.
        Close();
        _onSave(output);
    }
}
