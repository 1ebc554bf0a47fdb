/*
 * Builds a minimal two-page PDF by hand. It then drives PdfDocument through hit-testing, text
 * extraction, annotations, rotation, page deletion, rendering and saving. Finally it reopens the
 * saved file to confirm that the page count, rotation and annotations persisted.
 */
using System.Text;
using CaldeTo.Views.Pdf;
using Windows.Foundation;
using Windows.UI;

namespace CaldeTo.Tests;

public class FilesViewerPdfTests
{
    // A two-page PDF, the first page with the text "Hola" in Helvetica at (100, 700).
    static string WritePdf()
    {
        // Td places the text baseline at (100, 700) in page space, where y grows upward from the
        // bottom edge of the 612 × 792 media box.
        var content = "BT /F1 24 Tf 100 700 Td (Hola) Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 5 0 R /Resources << /Font << /F1 6 0 R >> >> >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>",
            $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        // Each object's offset is taken before the object is appended, because the xref table must
        // point at the byte where "n 0 obj" starts. Offsets in chars equal offsets in bytes only
        // because the text is written as ASCII.
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The count is the six objects plus the free entry 0. Every entry, the free head included,
        // is exactly 20 bytes with the space before the newline.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        // startxref gives the byte offset of the "xref" keyword, captured before the table was
        // written.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pdf");
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }

    [Fact]
    public void Annotate_sign_rotate_delete_and_save_through_pdfium()
    {
        var source = WritePdf();
        var output = source + ".out.pdf";
        using (var doc = PdfDocument.Open(source)!)
        {
            Assert.Equal(2, doc.PageCount);
            // The point under the text hits its first character, the view maps back to the page.
            var page = doc.ToPage(0, new Size(612, 792), new Point(105, 792 - 705));
            // The view is the page's own 612 × 792 size, so view y 87 (792 − 705) flips back to
            // page y 705. That is just above the baseline at 700 and on the first character.
            Assert.Equal(0, doc.CharAt(0, page, tolerance: 4));
            Assert.Equal("Hola", doc.Text(0, 0, 4));

            var ink = doc.AddInk(0, [new Point(100, 100), new Point(200, 120)], Color.FromArgb(255, 255, 0, 0), 0.35, 12);
            var undone = doc.AddInk(0, [new Point(100, 300), new Point(200, 320)], Color.FromArgb(255, 0, 0, 255), 1, 2.5);
            // Removing the second ink leaves the kept ink at index 0. The stamp added next then
            // takes index 1, and the saved file must hold exactly one Ink subtype.
            doc.RemoveAnnotation(undone!);
            // The pixel buffer is 4 × 2 pixels at 4 bytes each, which matches the width and height
            // passed after it.
            var stamp = doc.AddStamp(0, new Point(300, 400), 100, new byte[4 * 4 * 2], 4, 2);
            Assert.Equal(new PdfAddedAnnotation(0, 0), ink);
            Assert.Equal(new PdfAddedAnnotation(0, 1), stamp);

            doc.RotateClockwise(0);
            Assert.Equal(90, doc.Rotation(0));
            // Page indices are zero-based, so this removes the second page, the one with no
            // contents.
            doc.DeletePage(1);
            Assert.Equal(1, doc.PageCount);
            var pixels = doc.Render(0, 60, 80)!;
            // 60 × 80 pixels at 4 bytes each is 19,200 bytes.
            Assert.Equal(60 * 80 * 4, pixels.Length);
            Assert.True(doc.Save(output));
        }

        // Latin1 maps every byte to one char, so binary streams in the saved file can't break the
        // text search.
        var saved = File.ReadAllText(output, Encoding.Latin1);
        // The optional space accepts either way of writing /Subtype /Ink.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(saved, "/Subtype ?/Ink"));
        Assert.Contains("/Stamp", saved);
        using var reopened = PdfDocument.Open(output)!;
        Assert.Equal(1, reopened.PageCount);
        Assert.Equal(90, reopened.Rotation(0));
        // A 90° rotation swaps the reported width and height of the 612 × 792 page.
        Assert.Equal(new Size(792, 612), reopened.PageSize(0)); // turned a quarter
    }
}
