// P/Invoke layer over the PDFium C API (pdfium.dll from bblanchon.PDFium.Win32; libpdfium.so on Linux).
// PDFium is not thread-safe: every call is made under lock (Gate).
using System.Runtime.InteropServices;

namespace CaldeTo.Views.Pdf;

internal static class Pdfium
{
    private const string Lib = "pdfium";

    public static readonly object Gate = new();
    private static bool _initialized;

    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_ANNOT_STAMP = 13;
    public const int FPDF_ANNOT_INK = 15;
    public const int FPDF_ANNOT_FLAG_PRINT = 4;
    public const int FPDFANNOT_COLORTYPE_Color = 0;

    public static void EnsureInitialized()
    {
        lock (Gate)
        {
            if (_initialized) return;
            FPDF_InitLibrary();
            _initialized = true;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_RECTF { public float Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct FS_POINTF { public float X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct FPDF_FILEWRITE { public int Version; public nint WriteBlock; }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int WriteBlockHandler(nint self, nint data, uint size);

    // Document and page
    [DllImport(Lib)] private static extern void FPDF_InitLibrary();
    [DllImport(Lib)] public static extern nint FPDF_LoadMemDocument64(nint data, nuint size, [MarshalAs(UnmanagedType.LPStr)] string? password);
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(nint document);
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(nint document);
    [DllImport(Lib)] public static extern nint FPDF_LoadPage(nint document, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageWidthF(nint page);
    [DllImport(Lib)] public static extern float FPDF_GetPageHeightF(nint page);
    [DllImport(Lib)] public static extern int FPDFPage_GetRotation(nint page);
    [DllImport(Lib)] public static extern void FPDFPage_SetRotation(nint page, int rotate);
    [DllImport(Lib)] public static extern void FPDFPage_Delete(nint document, int index);

    // Bitmap and render
    [DllImport(Lib)] public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(nint bitmap);
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    // Coordinates
    [DllImport(Lib)] public static extern int FPDF_DeviceToPage(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);
    [DllImport(Lib)] public static extern int FPDF_PageToDevice(nint page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);

    // Annotations
    [DllImport(Lib)] public static extern nint FPDFPage_CreateAnnot(nint page, int subtype);
    [DllImport(Lib)] public static extern int FPDFPage_GetAnnotIndex(nint page, nint annot);
    [DllImport(Lib)] public static extern void FPDFPage_CloseAnnot(nint annot);
    [DllImport(Lib)] public static extern int FPDFPage_RemoveAnnot(nint page, int index);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetRect(nint annot, ref FS_RECTF rect);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetColor(nint annot, int type, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetBorder(nint annot, float horizontalRadius, float verticalRadius, float borderWidth);
    [DllImport(Lib)] public static extern int FPDFAnnot_SetFlags(nint annot, int flags);
    [DllImport(Lib)] public static extern int FPDFAnnot_AddInkStroke(nint annot, FS_POINTF[] points, nuint count);
    [DllImport(Lib)] public static extern int FPDFAnnot_AppendObject(nint annot, nint obj);

    // Paths and images
    [DllImport(Lib)] public static extern nint FPDFPageObj_CreateNewPath(float x, float y);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeColor(nint obj, uint r, uint g, uint b, uint a);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetStrokeWidth(nint obj, float width);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetLineJoin(nint obj, int lineJoin);
    [DllImport(Lib)] public static extern int FPDFPageObj_SetLineCap(nint obj, int lineCap);
    [DllImport(Lib)] public static extern void FPDFPageObj_Destroy(nint obj);
    [DllImport(Lib)] public static extern nint FPDFPageObj_NewImageObj(nint document);
    [DllImport(Lib)] public static extern int FPDFPath_LineTo(nint path, float x, float y);
    [DllImport(Lib)] public static extern int FPDFPath_SetDrawMode(nint path, int fillMode, int stroke);
    [DllImport(Lib)] public static extern int FPDFImageObj_SetBitmap(nint pages, int count, nint image, nint bitmap);
    [DllImport(Lib)] public static extern int FPDFImageObj_SetMatrix(nint image, double a, double b, double c, double d, double e, double f);

    // Save
    [DllImport(Lib)] public static extern int FPDF_SaveAsCopy(nint document, ref FPDF_FILEWRITE write, uint flags);

    // Text
    [DllImport(Lib)] public static extern nint FPDFText_LoadPage(nint page);
    [DllImport(Lib)] public static extern void FPDFText_ClosePage(nint textPage);
    [DllImport(Lib)] public static extern int FPDFText_GetCharIndexAtPos(nint textPage, double x, double y, double xTolerance, double yTolerance);
    [DllImport(Lib)] public static extern int FPDFText_GetText(nint textPage, int start, int count, [Out] ushort[] result);
    [DllImport(Lib)] public static extern int FPDFText_CountRects(nint textPage, int start, int count);
    [DllImport(Lib)] public static extern int FPDFText_GetRect(nint textPage, int index, out double left, out double top, out double right, out double bottom);
}
