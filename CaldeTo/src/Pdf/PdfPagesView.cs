using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using CaldeTo.Core.Localization;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;

namespace CaldeTo.Views.Pdf
{
    // One continuous-scroll document: every page stacked top to bottom inside a ScrollViewer,
    // with Ctrl+wheel / pinch zoom. Page bitmaps are re-rendered on a short timer once
    // scrolling or zooming lets up.
    internal sealed class PdfPagesView : UserControl
    {
        private const double PageMargin = 10;
        private const double Gap = 10;

        private readonly Grid _content = new();
        private readonly StackPanel _stack = new()
        {
            Spacing = Gap,
            Padding = new Thickness(PageMargin),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        private readonly ScrollViewer _scroll;
        // A canvas laid over the pages in the content layer, so whatever it holds rides along
        // with the zoom.
        public Microsoft.UI.Xaml.Controls.Canvas Overlay { get; } = new() { IsHitTestVisible = false };

        // Plain rectangles over the glyphs the selection covers, kept in the content layer in
        // page-relative coordinates so they ride along with the zoom.
        private readonly Microsoft.UI.Xaml.Controls.Canvas _selectionLayer = new() { IsHitTestVisible = false };
        private readonly List<Slot> _slots = new();
        private readonly DispatcherTimer _renderTimer = new() { Interval = TimeSpan.FromMilliseconds(80) };
        private double _pageWidth;

        // The text selection, on screen only: (page, first char, last char).
        private (int Page, int Start, int End)? _selection;
        private (int Page, int Char)? _dragStart;
        public bool TextSelectionEnabled { get; set; } = true;

        public PdfDocument Document { get; private set; } = null!;

        // Raised whenever the pages have been resized and laid out again.
        public event Action? PageLayoutChanged;

        public PdfPagesView()
        {
            _content.Children.Add(_stack);
            _content.Children.Add(_selectionLayer);
            _content.Children.Add(Overlay);
            _scroll = new ScrollViewer
            {
                Content = _content,
                ZoomMode = ZoomMode.Enabled,
                MinZoomFactor = 0.5f,
                MaxZoomFactor = 4.0f,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Auto,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // The ScrollViewer joins the tab chain so that it can take keyboard focus.
            _scroll.IsTabStop = true;
            Content = _scroll;

            _scroll.SizeChanged += (_, _) => Relayout();
            _scroll.ViewChanged += (_, e) =>
            {
                // When scrolling settles the timer restarts, so one render follows the last
                // change. Mid-scroll the timer is only started if idle, so a steady stream of
                // events still renders every 80 ms instead of being postponed forever.
                if (!e.IsIntermediate) { ScheduleRender(); return; }
                if (!_renderTimer.IsEnabled) _renderTimer.Start();   // keep the tiles crisp mid-scroll
            };
            _renderTimer.Tick += (_, _) => { _renderTimer.Stop(); RenderVisible(); };
            ActualThemeChanged += (_, _) => ApplyBackground();

            ApplyBackground();
            SetupTextSelection();
            // The timer is stopped on unload, so no render fires for a view that is off screen.
            Unloaded += (_, _) => _renderTimer.Stop();
        }

        // Pages sit on a dark grey desk in the dark theme and a light grey one otherwise.
        private void ApplyBackground()
            => _scroll.Background = new SolidColorBrush(ActualTheme == ElementTheme.Dark
                ? Microsoft.UI.ColorHelper.FromArgb(0xFF, 0x26, 0x26, 0x26)
                : Microsoft.UI.ColorHelper.FromArgb(0xFF, 0xE6, 0xE6, 0xE6));

        public void Load(PdfDocument document)
        {
            Document = document;
            _stack.Children.Clear();
            _slots.Clear();
            for (int i = 0; i < document.PageCount; i++)
                _slots.Add(NewSlot(document.PageSize(i)));
            foreach (var slot in _slots)
                _stack.Children.Add(slot.Host);
            Relayout();    // sizes every slot and schedules the first render
        }

        private static Slot NewSlot(Windows.Foundation.Size points)
        {
            // A white page with a thin translucent border; the rendered bitmap fills it.
            var image = new Image { Stretch = Stretch.Fill };
            var border = new Border
            {
                Child = image,
                Background = new SolidColorBrush(Colors.White),
                BorderBrush = new SolidColorBrush(ColorHelper.FromArgb(0x33, 0, 0, 0)),
                BorderThickness = new Thickness(0.5)
            };
            return new Slot { Host = border, Image = image, Points = points };
        }

        // Points -> view pixels by the fit-to-width rule; pages keep their own proportions.
        private void Relayout()
        {
            // Before the first layout pass ViewportWidth can be zero, so ActualWidth is used
            // instead; if both are zero, layout waits for the next SizeChanged.
            double viewport = _scroll.ViewportWidth > 0 ? _scroll.ViewportWidth : _scroll.ActualWidth;
            if (viewport <= 0) return;

            // The page width is never below 120 view pixels, even in a very narrow window.
            _pageWidth = Math.Max(120, viewport - 2 * PageMargin);
            foreach (var slot in _slots)
            {
                slot.Host.Width = _pageWidth;
                // The height keeps the page's proportions; a width of at least 1 point avoids
                // dividing by zero on a degenerate page.
                slot.Host.Height = _pageWidth * slot.Points.Height / Math.Max(slot.Points.Width, 1);
            }
            // After a resize the old selection rectangles no longer match the pages, so the
            // selection is dropped instead of being redrawn.
            _selectionLayer.Children.Clear();
            _selection = null;
            PageLayoutChanged?.Invoke();
            ScheduleRender();
        }

        private void ScheduleRender()
        {
            _renderTimer.Stop();
            _renderTimer.Start();
        }

        // Re-render the pages in (or near) the visible band, and drop the bitmaps of pages that
        // have scrolled far away so a long document doesn't sit in memory at every zoom level
        // visited.
        private void RenderVisible()
        {
            if (Document is null || _slots.Count == 0) return;
            double zoom = _scroll.ZoomFactor;
            double scale = (XamlRoot?.RasterizationScale ?? 1.0) * zoom;
            // The offset and viewport are divided by the zoom to turn them into unzoomed content
            // coordinates, the same space as SlotSpan.
            double viewTop = _scroll.VerticalOffset / zoom, viewHeight = _scroll.ViewportHeight / zoom;

            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                var (top, height) = SlotSpan(i);
                // Pages within one viewport above or two below the visible band are rendered
                // ahead, so scrolling down finds them ready.
                bool near = top + height >= viewTop - viewHeight
                            && top <= viewTop + 2 * viewHeight;
                // The freeing band is wider than the render band, so a page between the two keeps
                // whatever bitmap it has; this stops a page near the edge from being freed and
                // re-rendered on every small scroll.
                bool far = top + height < viewTop - 3 * viewHeight
                           || top > viewTop + 4 * viewHeight;
                if (near)
                {
                    // Bitmap width is the on-screen width in physical pixels, capped at 6000. For
                    // example, a 600-wide page at 150% display scale and zoom 4 would be 3600
                    // pixels wide.
                    int px = (int)Math.Min(Math.Round(slot.Host.Width * scale), 6000);
                    if (slot.RenderedWidth != px) _ = RenderSlotAsync(i, px);
                }
                else if (far)
                {
                    slot.Image.Source = null;
                    slot.RenderedWidth = 0;
                }
            }
        }

        // Top offset and view height of a slot in content coordinates.
        private (double Top, double Height) SlotSpan(int index)
        {
            double top = PageMargin;
            for (int i = 0; i < index; i++) top += _slots[i].Host.Height + Gap;
            return (top, _slots[index].Host.Height);
        }

        private async Task RenderSlotAsync(int index, int px)
        {
            var doc = Document;
            if (doc is null) return;
            var slot = _slots[index];
            // RenderedWidth is set before the render starts, so RenderVisible does not start a
            // second render at the same width while this one is in flight.
            slot.RenderedWidth = px;
            // Each request bumps the slot's version; the check after the await compares against it
            // so that an older, slower render cannot overwrite a newer bitmap.
            int version = ++slot.Version;
            int pxHeight = (int)Math.Max(1, Math.Round(px * slot.Points.Height / Math.Max(slot.Points.Width, 1)));
            var rendered = await Task.Run(() => doc.Render(index, px, pxHeight));
            // A render that finishes after a newer request for the same slot, or after the slot
            // was removed by a deletion or reload, is dropped here, so only the latest render ever
            // reaches the image.
            if (rendered is null || version != slot.Version || !_slots.Contains(slot)) return;
            var bitmap = new WriteableBitmap(px, pxHeight);
            using (var stream = bitmap.PixelBuffer.AsStream())
                await stream.WriteAsync(rendered, 0, rendered.Length);
            bitmap.Invalidate();
            slot.Image.Source = bitmap;
        }

        // Re-renders one page at the current zoom, e.g. after its content has changed.
        public Task RefreshPageAsync(int index)
        {
            if (index < 0 || index >= _slots.Count) return Task.CompletedTask;
            double scale = (XamlRoot?.RasterizationScale ?? 1.0) * _scroll.ZoomFactor;
            int px = (int)Math.Min(Math.Round(_slots[index].Host.Width * scale), 6000);
            return RenderSlotAsync(index, px);
        }

        // Page rotated in place: its aspect has flipped, so re-derive the slot size and mark the
        // page for a fresh render.
        public void PageRotated(int index)
        {
            var doc = Document;
            if (doc is null || index < 0 || index >= _slots.Count) return;
            _slots[index].Points = doc.PageSize(index);
            // The width alone may not change when a page rotates, so the cached width is reset to
            // make sure the page is rendered again.
            _slots[index].RenderedWidth = 0;
            Relayout();
        }

        // Page removed: drop its slot and let the rest re-render at their (unchanged) size.
        public void PageDeleted(int index)
        {
            if (index < 0 || index >= _slots.Count) return;
            _stack.Children.Remove(_slots[index].Host);
            _slots.RemoveAt(index);
            // Slots after the removed one have moved to a new index, so their cached width is
            // reset and each is rendered again for its new page.
            for (int i = index; i < _slots.Count; i++) _slots[i].RenderedWidth = 0;   // paging changed
            Relayout();
        }

        // The page the reading position sits in — the one showing the most of it.
        public int CurrentPage
        {
            get
            {
                if (_slots.Count == 0) return -1;
                double zoom = _scroll.ZoomFactor;
                double viewTop = _scroll.VerticalOffset / zoom, viewBottom = viewTop + _scroll.ViewportHeight / zoom;
                int best = 0;
                double bestOverlap = -1;
                for (int i = 0; i < _slots.Count; i++)
                {
                    var (top, height) = SlotSpan(i);
                    double overlap = Math.Min(viewBottom, top + height) - Math.Max(viewTop, top);
                    // A page must beat the current best by more than half a pixel to win, so on a
                    // near tie the earlier page is kept.
                    if (overlap > bestOverlap + 0.5) { bestOverlap = overlap; best = i; }
                }
                return best;
            }
        }

        // View-content point -> page index, the point relative to that page's top-left, and the
        // page's displayed size. With nearest off, a point between pages hits nothing.
        public (int Page, Windows.Foundation.Point Origin, Windows.Foundation.Size ViewSize)?
            PageAt(Windows.Foundation.Point contentPoint, bool nearest = true)
        {
            if (_slots.Count == 0) return null;
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < _slots.Count; i++)
            {
                var (top, height) = SlotSpan(i);
                // Distance is zero inside a page and grows with the gap outside it, so with
                // nearest on, a point in a gap goes to the closer page.
                double dist = contentPoint.Y < top ? top - contentPoint.Y
                            : contentPoint.Y > top + height ? contentPoint.Y - (top + height) : 0;
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            if (best < 0 || (!nearest && bestDist > 0)) return null;
            var origin = PageOrigin(best);
            var size = new Windows.Foundation.Size(_slots[best].Host.Width, _slots[best].Host.Height);
            return (best, new Windows.Foundation.Point(contentPoint.X - origin.X, contentPoint.Y - origin.Y), size);
        }

        // Where a page's top-left corner is in this view's content space. The stack is centred
        // in the content grid, so the page's left edge is half the spare width plus the margin.
        public Windows.Foundation.Point PageOrigin(int index)
        {
            double top = SlotSpan(index).Top;
            double stackLeft = _stack.ActualWidth > 0 ? (_content.ActualWidth - _stack.ActualWidth) / 2.0 : 0;
            // Before the stack has been measured its left is taken as zero, and the origin is
            // never left of the margin.
            return new Windows.Foundation.Point(Math.Max(PageMargin, stackLeft + PageMargin), top);
        }

        // Fit-to-width scale for one page — view pixels per page point.
        public double PointsToView(int index) =>
            index < 0 || index >= _slots.Count ? 1.0
                : _slots[index].Host.Width / Math.Max(_slots[index].Points.Width, 1);

        public UIElement ContentRoot => _content;

        // Click-drag selects text within one page, the selection is drawn as plain rectangles on
        // screen, and Ctrl+C or the context menu puts the text on the clipboard. Nothing here is
        // persisted.
        private void SetupTextSelection()
        {
            _stack.PointerPressed += (_, e) =>
            {
                if (!TextSelectionEnabled || Document is null) return;
                var point = e.GetCurrentPoint(_content);
                if (!point.Properties.IsLeftButtonPressed) return;
                ClearSelection();
                var hit = PageAt(point.Position, nearest: false);
                if (hit is null) return;
                // Pressing must land close to a glyph, with a slop of 4; dragging below uses a
                // looser 6 so the selection keeps up with the pointer.
                int ch = Document.CharAt(hit.Value.Page, Document.ToPage(hit.Value.Page, hit.Value.ViewSize, hit.Value.Origin), tolerance: 4);
                if (ch < 0) return;
                _dragStart = (hit.Value.Page, ch);
                // Capturing the pointer keeps move and release events coming when the pointer
                // leaves the stack mid-drag.
                _stack.CapturePointer(e.Pointer);
                // Taking focus lets the Ctrl+C accelerator on this control fire.
                base.Focus(Microsoft.UI.Xaml.FocusState.Pointer);   // give Ctrl+C a home
            };
            _stack.PointerMoved += (_, e) =>
            {
                if (_dragStart is not { } start || Document is null) return;
                var point = e.GetCurrentPoint(_content);
                var origin = PageOrigin(start.Item1);
                var view = new Windows.Foundation.Size(_slots[start.Item1].Host.Width, _slots[start.Item1].Host.Height);
                // While dragging, the pointer is clamped to the start page, so the selection stays
                // on one page even if the pointer leaves it.
                var page = Document.ToPage(start.Item1, view, new Windows.Foundation.Point(
                    Math.Clamp(point.Position.X - origin.X, 0, view.Width),
                    Math.Clamp(point.Position.Y - origin.Y, 0, view.Height)));
                int ch = Document.CharAt(start.Item1, page, tolerance: 6);
                if (ch < 0) return;
                _selection = (start.Item1, Math.Min(start.Item2, ch), Math.Max(start.Item2, ch));
                DrawSelection();
            };
            _stack.PointerReleased += (_, e) =>
            {
                _dragStart = null;
                _stack.ReleasePointerCapture(e.Pointer);
            };

            var copy = new Microsoft.UI.Xaml.Input.KeyboardAccelerator { Key = Windows.System.VirtualKey.C, Modifiers = Windows.System.VirtualKeyModifiers.Control };
            // The key press is marked handled only when something was copied, so Ctrl+C with no
            // selection reaches other handlers.
            copy.Invoked += (_, args) => { if (CopySelection()) args.Handled = true; };
            KeyboardAccelerators.Add(copy);
            KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;

            _stack.ContextRequested += (s, args) =>
            {
                // With no selection the request is not handled, so any other context menu can
                // still appear.
                if (_selection is null) return;
                args.Handled = true;
                var flyout = new Microsoft.UI.Xaml.Controls.MenuFlyout();
                var item = new Microsoft.UI.Xaml.Controls.MenuFlyoutItem { Text = CaldeTo.Core.Localization.Loc.T("Copiar"), Icon = new Microsoft.UI.Xaml.Controls.FontIcon { Glyph = "\uE8C8" } };
                item.Click += (_, _) => CopySelection();
                flyout.Items.Add(item);
                if (args.TryGetPosition(_stack, out var at)) flyout.ShowAt(_stack, at);
                else flyout.ShowAt(_stack);
            };
        }

        private void DrawSelection()
        {
            _selectionLayer.Children.Clear();
            if (_selection is not ({ } page, { } start, { } end) || Document is null) return;
            var origin = PageOrigin(page);
            var view = new Windows.Foundation.Size(_slots[page].Host.Width, _slots[page].Host.Height);
            var brush = new SolidColorBrush(ColorHelper.FromArgb(0x55, 0x1D, 0x6D, 0xE8));
            foreach (var r in Document.TextRects(page, start, end - start + 1))
            {
                // The bottom-left and top-right corners are mapped in turn; taking the minimum and
                // absolute difference gives a correct rectangle whichever way the mapping flips
                // the axes.
                var topLeft = Document.ToView(page, view, new Windows.Foundation.Point(r.Left, r.Bottom));
                var bottomRight = Document.ToView(page, view, new Windows.Foundation.Point(r.Right, r.Top));
                var rect = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = brush, Width = Math.Abs(bottomRight.X - topLeft.X), Height = Math.Abs(bottomRight.Y - topLeft.Y) };
                Microsoft.UI.Xaml.Controls.Canvas.SetLeft(rect, origin.X + Math.Min(topLeft.X, bottomRight.X));
                Microsoft.UI.Xaml.Controls.Canvas.SetTop(rect, origin.Y + Math.Min(topLeft.Y, bottomRight.Y));
                _selectionLayer.Children.Add(rect);
            }
        }

        public void ClearSelection()
        {
            _selection = null;
            _selectionLayer.Children.Clear();
        }

        private bool CopySelection()
        {
            if (_selection is not ({ } page, { } start, { } end) || Document is null) return false;
            var text = Document.Text(page, start, end - start + 1);
            if (text.Length == 0) return false;
            var package = new DataPackage();
            package.SetText(text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine));
            Clipboard.SetContent(package);
            return true;
        }

        private sealed class Slot
        {
            public required Microsoft.UI.Xaml.Controls.Border Host;
            public required Image Image;
            public Windows.Foundation.Size Points;   // page size in points
            public int RenderedWidth;
            public int Version;
        }
    }
}
