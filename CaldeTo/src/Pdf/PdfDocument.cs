// PDFium document wrapper. One instance per document; all native calls serialized on Pdfium.Gate.
#pragma warning disable CS8632
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.UI;

namespace CaldeTo.Views.Pdf;

/// <summary>
/// Wraps one loaded PDFium document and keeps handles for pages and text pages, keyed by page
/// index. Every native call runs under the lock on Pdfium.Gate. Dispose closes text pages, then
/// pages, then the document, and only then frees the backing memory.
/// </summary>
internal sealed class PdfDocument : IDisposable
{
    /// <summary>
    /// Native document handle. Dispose sets it to zero, after which PageCount reports 0 and Page
    /// returns zero.
    /// </summary>
    private nint _doc;
    /// <summary>
    /// Unmanaged copy of the file bytes the document was loaded from. It is freed in Dispose after
    /// the document is closed, or in Open when loading fails.
    /// </summary>
    private nint _buffer;
    /// <summary>
    /// Example: a 600 x 800 view becomes a 9600 x 12800 device area, so view points are rounded to
    /// 1/16 of a point rather than to whole points.
    /// </summary>
    private const int DeviceScale = 16; // device coordinates = view size x scale, for ink/coordinate mapping

    /// <summary>
    /// Filled lazily by Page; DeletePage and Dispose close and clear every entry.
    /// </summary>
    private readonly Dictionary<int, nint> _pages = new();
    /// <summary>
    /// Filled lazily by TextPage and emptied by CloseTextPages, which always runs before the pages
    /// these were loaded from are closed.
    /// </summary>
    private readonly Dictionary<int, nint> _textPages = new();
    private PdfDocument(nint doc, nint buffer) { _doc = doc; _buffer = buffer; }

    /// <summary>
    /// Returns null when the file can't be read or PDFium can't parse it. Otherwise the unmanaged
    /// buffer belongs to the returned instance, because the document reads from it.
    /// </summary>
    public static PdfDocument? Open(string path)
    {
        Pdfium.EnsureInitialized();
        byte[] bytes;
        try { bytes = File.ReadAllBytes(path); } catch { return null; }
        var buffer = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, buffer, bytes.Length);
        lock (Pdfium.Gate)
        {
            var doc = Pdfium.FPDF_LoadMemDocument64(buffer, (nuint)bytes.Length, null);
            // On failure the buffer is freed here, since no instance exists to free it later.
            if (doc == IntPtr.Zero) { Marshal.FreeHGlobal(buffer); return null; }
            return new PdfDocument(doc, buffer);
        }
    }

    public void Dispose()
    {
        lock (Pdfium.Gate)
        {
            // Text pages are closed before their pages, and pages before the document.
            CloseTextPages();
            foreach (var page in _pages.Values) Pdfium.FPDF_ClosePage(page);
            _pages.Clear();
            if (_doc != IntPtr.Zero) Pdfium.FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
        }
        // Freed outside the lock and only after the document is closed.
        if (_buffer != IntPtr.Zero) Marshal.FreeHGlobal(_buffer);
        _buffer = IntPtr.Zero;
    }

    public int PageCount { get { lock (Pdfium.Gate) return _doc == IntPtr.Zero ? 0 : Pdfium.FPDF_GetPageCount(_doc); } }

    /// <summary>
    /// Callers must hold Pdfium.Gate. A failed load, such as an out-of-range index, returns zero
    /// and is not cached, so a later call tries again.
    /// </summary>
    private nint Page(int index)
    {
        if (_doc == IntPtr.Zero) return IntPtr.Zero;
        if (_pages.TryGetValue(index, out var p)) return p;
        p = Pdfium.FPDF_LoadPage(_doc, index);
        if (p != IntPtr.Zero) _pages[index] = p;
        return p;
    }

    public Size PageSize(int index)
    {
        // A page that can't be loaded reports 612 x 792 points.
        lock (Pdfium.Gate) { var p = Page(index); return p == IntPtr.Zero ? new Size(612, 792) : new Size(Pdfium.FPDF_GetPageWidthF(p), Pdfium.FPDF_GetPageHeightF(p)); }
    }

    /// <summary>
    /// PDFium gives quarter turns 0–3; times 90 gives degrees, so 3 becomes 270.
    /// </summary>
    public int Rotation(int index) { lock (Pdfium.Gate) { var p = Page(index); return p == IntPtr.Zero ? 0 : Pdfium.FPDFPage_GetRotation(p) * 90; } }

    /// <summary>Renders the whole page to BGRA, pre-rotated so the result is upright.</summary>
    public byte[]? Render(int index, int width, int height)
    {
        if (width <= 0 || height <= 0) return null;
        // Four bytes per pixel with no row padding, so the stride is width * 4; 100 x 50 needs
        // 20,000 bytes.
        var buffer = new byte[width * height * 4];
        // The array is pinned so PDFium draws straight into it. The outer finally unpins it even
        // on the early returns.
        var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            lock (Pdfium.Gate)
            {
                var page = Page(index);
                if (page == IntPtr.Zero) return null;
                var bitmap = Pdfium.FPDFBitmap_CreateEx(width, height, 4, pin.AddrOfPinnedObject(), width * 4);
                if (bitmap == IntPtr.Zero) return null;
                try
                {
                    // Opaque white first, so a page without a background renders white rather than
                    // transparent.
                    Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
                    // A rotation argument of 0 adds no turn beyond the page's own. FPDF_ANNOT
                    // draws annotations, so added ink and stamps appear.
                    Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, Pdfium.FPDF_ANNOT);
                }
                finally { Pdfium.FPDFBitmap_Destroy(bitmap); }
            }
        }
        finally { pin.Free(); }
        return buffer;
    }

    /// <summary>View point (in a view of viewSize points) to page coordinates (bottom-left origin), accounting for page rotation.</summary>
    public Point ToPage(int index, Size viewSize, Point viewPoint)
    {
        lock (Pdfium.Gate)
        {
            // Both the view and the point are scaled by DeviceScale before the integer device
            // mapping. Example: x = 10.3 becomes 164.8, which is rounded to 165.
            Pdfium.FPDF_DeviceToPage(Page(index), 0, 0, (int)(viewSize.Width * DeviceScale), (int)(viewSize.Height * DeviceScale), 0,
                (int)Math.Round(viewPoint.X * DeviceScale), (int)Math.Round(viewPoint.Y * DeviceScale), out var px, out var py);
            return new Point(px, py);
        }
    }

    public Point ToView(int index, Size viewSize, Point pagePoint)
    {
        lock (Pdfium.Gate)
        {
            Pdfium.FPDF_PageToDevice(Page(index), 0, 0, (int)(viewSize.Width * DeviceScale), (int)(viewSize.Height * DeviceScale), 0, pagePoint.X, pagePoint.Y, out var dx, out var dy);
            // Inverse of ToPage: a device x of 165 gives a view x of 10.3125.
            return new Point(dx / (double)DeviceScale, dy / (double)DeviceScale);
        }
    }

    /// <summary>Highlight/underline annotation (a filled ink annotation) drawn over the dragged stroke.</summary>
    public PdfAddedAnnotation? AddInk(int index, IReadOnlyList<Point> points, Color color, double alpha, double width)
    {
        // Fewer than two points returns null without touching the page.
        if (points.Count < 2) return null;
        lock (Pdfium.Gate)
        {
            var page = Page(index);
            if (page == IntPtr.Zero) return null;
            var annot = Pdfium.FPDFPage_CreateAnnot(page, Pdfium.FPDF_ANNOT_INK);
            if (annot == IntPtr.Zero) return null;
            try
            {
                // The rectangle is the points' bounding box grown by the width on every side.
                // Points spanning x 100–200 with width 5 give Left 95 and Right 205.
                var left = points.Min(p => p.X) - width; var right = points.Max(p => p.X) + width;
                var bottom = points.Min(p => p.Y) - width; var top = points.Max(p => p.Y) + width;
                var rect = new Pdfium.FS_RECTF { Left = (float)left, Bottom = (float)bottom, Right = (float)right, Top = (float)top };
                Pdfium.FPDFAnnot_SetRect(annot, ref rect);
                // Alpha 0–1 scaled to a byte, so 0.4 becomes 102. It is applied only to the drawn
                // path's stroke.
                var ca = (uint)Math.Round(alpha * 255);
                Pdfium.FPDFAnnot_SetColor(annot, Pdfium.FPDFANNOT_COLORTYPE_Color, color.R, color.G, color.B, 255);
                Pdfium.FPDFAnnot_SetBorder(annot, 0, 0, (float)width);
                Pdfium.FPDFAnnot_SetFlags(annot, Pdfium.FPDF_ANNOT_FLAG_PRINT);
                var ink = points.Select(p => new Pdfium.FS_POINTF { X = (float)p.X, Y = (float)p.Y }).ToArray();
                // The stroke is recorded in the annotation's ink list, separate from the path
                // object appended below.
                Pdfium.FPDFAnnot_AddInkStroke(annot, ink, (nuint)ink.Length);

                // explicitly drawn path with an explicit colour (no reliance on the annotation's AP/colour inheritance)
                var path = Pdfium.FPDFPageObj_CreateNewPath((float)points[0].X, (float)points[0].Y);
                for (var i = 1; i < points.Count; i++) Pdfium.FPDFPath_LineTo(path, (float)points[i].X, (float)points[i].Y);
                Pdfium.FPDFPath_SetDrawMode(path, 0, 1); // no fill, stroke
                Pdfium.FPDFPageObj_SetStrokeColor(path, color.R, color.G, color.B, ca);
                Pdfium.FPDFPageObj_SetStrokeWidth(path, (float)width);
                // Value 1 gives round joins and round caps.
                Pdfium.FPDFPageObj_SetLineJoin(path, 1);
                Pdfium.FPDFPageObj_SetLineCap(path, 1);
                // If appending fails, the path is destroyed here; the annotation itself is still
                // kept and returned.
                if (Pdfium.FPDFAnnot_AppendObject(annot, path) == 0) Pdfium.FPDFPageObj_Destroy(path);

                // The index is the annotation's position in the page's list right now;
                // RemoveAnnotation relies on it later.
                return new PdfAddedAnnotation(index, Pdfium.FPDFPage_GetAnnotIndex(page, annot));
            }
            finally { Pdfium.FPDFPage_CloseAnnot(annot); }
        }
    }

    /// <summary>Places a picture on the page. center is in unrotated page coordinates; the image is drawn upright.</summary>
    public PdfAddedAnnotation? AddStamp(int index, Point center, double displayWidth, byte[] bgra, int pixelWidth, int pixelHeight)
    {
        lock (Pdfium.Gate)
        {
            var page = Page(index);
            if (page == IntPtr.Zero) return null;
            var rotation = Pdfium.FPDFPage_GetRotation(page) * 90;
            // bitmap is drawn with the inverse of the page matrix: upright on screen = uW right, uH up in page space
            var uW = displayWidth;
            // Height keeps the picture's aspect ratio: 200 wide for a 400 x 300 picture gives 150.
            // Max guards against a zero width.
            var uH = displayWidth * pixelHeight / Math.Max(pixelWidth, 1);
            var (cx, cy) = (center.X, center.Y);
            // Maps the image's unit square into page space, countering the page rotation. With
            // rotation 90, uW 200, uH 150 and centre (300, 400), the corners land at x 225–375 and
            // y 300–500, centred as required.
            var (a, b, c, d, e, f) = rotation switch
            {
                90 => (0d, uW, -uH, 0d, cx + uH / 2, cy - uW / 2),
                180 => (-uW, 0d, 0d, -uH, cx + uW / 2, cy + uH / 2),
                270 => (0d, -uW, uH, 0d, cx - uH / 2, cy + uW / 2),
                _ => (uW, 0d, 0d, uH, cx - uW / 2, cy - uH / 2),
            };
            // At 90 or 270 degrees, width and height swap in page space, so the box is uH wide and
            // uW tall.
            var sideways = rotation == 90 || rotation == 270;
            var boxW = sideways ? uH : uW;
            var boxH = sideways ? uW : uH;

            var annot = Pdfium.FPDFPage_CreateAnnot(page, Pdfium.FPDF_ANNOT_STAMP);
            if (annot == IntPtr.Zero) return null;
            var pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
            var bitmap = IntPtr.Zero;
            try
            {
                var bounds = (cx - boxW / 2, cy - boxH / 2, cx + boxW / 2, cy + boxH / 2);
                var rect = new Pdfium.FS_RECTF { Left = (float)bounds.Item1, Right = (float)bounds.Item3, Bottom = (float)bounds.Item2, Top = (float)bounds.Item4 };
                Pdfium.FPDFAnnot_SetRect(annot, ref rect);
                Pdfium.FPDFAnnot_SetFlags(annot, Pdfium.FPDF_ANNOT_FLAG_PRINT);

                var image = Pdfium.FPDFPageObj_NewImageObj(_doc);
                // The pinned bgra array backs the bitmap directly, with stride pixelWidth * 4.
                bitmap = Pdfium.FPDFBitmap_CreateEx(pixelWidth, pixelHeight, 4, pin.AddrOfPinnedObject(), pixelWidth * 4);
                // On any failure the half-built annotation is removed again, so the page is left
                // unchanged and null is returned.
                if (image == IntPtr.Zero || bitmap == IntPtr.Zero || Pdfium.FPDFImageObj_SetBitmap(IntPtr.Zero, 0, image, bitmap) == 0)
                {
                    if (image != IntPtr.Zero) Pdfium.FPDFPageObj_Destroy(image);
                    Pdfium.FPDFPage_RemoveAnnot(page, Pdfium.FPDFPage_GetAnnotIndex(page, annot));
                    return null;
                }
                Pdfium.FPDFImageObj_SetMatrix(image, a, b, c, d, e, f);
                // Unlike in AddInk, a failed append also removes the annotation.
                if (Pdfium.FPDFAnnot_AppendObject(annot, image) == 0)
                {
                    Pdfium.FPDFPageObj_Destroy(image);
                    Pdfium.FPDFPage_RemoveAnnot(page, Pdfium.FPDFPage_GetAnnotIndex(page, annot));
                    return null;
                }
                return new PdfAddedAnnotation(index, Pdfium.FPDFPage_GetAnnotIndex(page, annot));
            }
            finally
            {
                // The finally block destroys the bitmap, frees the pin, then closes the handle;
                // closing the handle leaves the annotation on the page.
                if (bitmap != IntPtr.Zero) Pdfium.FPDFBitmap_Destroy(bitmap);
                pin.Free();
                Pdfium.FPDFPage_CloseAnnot(annot);
            }
        }
    }

    public void RemoveAnnotation(PdfAddedAnnotation added)
    {
        lock (Pdfium.Gate) { var page = Page(added.PageIndex); if (page != IntPtr.Zero) Pdfium.FPDFPage_RemoveAnnot(page, added.AnnotIndex); }
    }

    public void RotateClockwise(int index)
    {
        // Adds a quarter turn modulo 4, so 270 degrees wraps to 0.
        lock (Pdfium.Gate) { var page = Page(index); if (page != IntPtr.Zero) Pdfium.FPDFPage_SetRotation(page, (Pdfium.FPDFPage_GetRotation(page) + 1) % 4); }
    }

    public void DeletePage(int index)
    {
        lock (Pdfium.Gate)
        {
            // Every cached handle is closed first. Indexes after the deleted page shift down, so
            // handles cached by index would point at the wrong page.
            CloseTextPages();
            foreach (var p in _pages.Values) Pdfium.FPDF_ClosePage(p);
            _pages.Clear();
            Pdfium.FPDFPage_Delete(_doc, index);
        }
    }

    /// <summary>
    /// Writes a full copy through a callback. Returns false if the file can't be created, PDFium
    /// reports failure, or any block write throws.
    /// </summary>
    public bool Save(string path)
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            bool failed = false;
            // Each block is copied from native memory into a managed array and written. An
            // exception sets failed and returns 0 to PDFium.
            Pdfium.WriteBlockHandler block = (_, data, size) =>
            {
                try
                {
                    var bytes = new byte[(int)size];
                    Marshal.Copy(data, bytes, 0, (int)size);
                    stream.Write(bytes, 0, bytes.Length);
                    return 1;
                }
                catch { failed = true; return 0; }
            };
            var write = new Pdfium.FPDF_FILEWRITE { Version = 1, WriteBlock = Marshal.GetFunctionPointerForDelegate(block) };
            int ok; lock (Pdfium.Gate) ok = Pdfium.FPDF_SaveAsCopy(_doc, ref write, 0);
            // Keeps the delegate reachable until the save returns, since native code calls through
            // its pointer.
            GC.KeepAlive(block);
            return ok != 0 && !failed;
        }
        catch { return false; }
    }

    // MARK: Text

    /// <summary>Index of the character under a page point (unrotated page coordinates, bottom-left origin), with a tolerance in PDF units.</summary>
    public int CharAt(int index, Point pagePoint, double tolerance)
    {
        // Returns -1 when the text page can't be loaded.
        lock (Pdfium.Gate) { var tp = TextPage(index); return tp == IntPtr.Zero ? -1 : Pdfium.FPDFText_GetCharIndexAtPos(tp, pagePoint.X, pagePoint.Y, tolerance, tolerance); }
    }

    public string Text(int index, int start, int count)
    {
        if (count <= 0) return "";
        lock (Pdfium.Gate)
        {
            var tp = TextPage(index);
            if (tp == IntPtr.Zero) return "";
            // One extra slot holds the terminator PDFium writes. got counts that terminator, so
            // got 6 keeps 5 characters; Max covers got 0.
            var chars = new ushort[count + 1];
            var got = Pdfium.FPDFText_GetText(tp, start, count, chars);
            return new string(chars.Take(Math.Max(0, got - 1)).Select(c => (char)c).ToArray());
        }
    }

    /// <summary>Bounding rectangles (unrotated page coordinates, bottom-left origin) of a character range.</summary>
    public List<Rect> TextRects(int index, int start, int count)
    {
        var rects = new List<Rect>();
        if (count <= 0) return rects;
        lock (Pdfium.Gate)
        {
            var tp = TextPage(index);
            if (tp == IntPtr.Zero) return rects;
            // CountRects computes the rectangles for this range, and GetRect then reads them by
            // position 0..n-1, so both calls stay under one lock and in this order.
            var n = Pdfium.FPDFText_CountRects(tp, start, count);
            for (var i = 0; i < n; i++)
            {
                if (Pdfium.FPDFText_GetRect(tp, i, out var left, out var top, out var right, out var bottom) != 0)
                    rects.Add(new Rect(new Point(left, bottom), new Point(right, top)));
            }
        }
        return rects;
    }

    /// <summary>
    /// Callers must hold Pdfium.Gate. The page is loaded first, and a failed text load is not
    /// cached.
    /// </summary>
    private nint TextPage(int index)
    {
        if (_textPages.TryGetValue(index, out var tp)) return tp;
        var page = Page(index);
        if (page == IntPtr.Zero) return IntPtr.Zero;
        tp = Pdfium.FPDFText_LoadPage(page);
        if (tp != IntPtr.Zero) _textPages[index] = tp;
        return tp;
    }

    /// <summary>Call after making ink/stamp changes so hit-tests and text offsets don't go stale.</summary>
    public void InvalidateText() { lock (Pdfium.Gate) CloseTextPages(); }

    /// <summary>
    /// Callers must hold Pdfium.Gate. Afterwards TextPage reloads text from the current page
    /// contents.
    /// </summary>
    private void CloseTextPages()
    {
        foreach (var tp in _textPages.Values) Pdfium.FPDFText_ClosePage(tp);
        _textPages.Clear();
    }
}
