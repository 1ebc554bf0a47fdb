namespace CaldeTo.Views.Pdf;

/// <summary>Identifica una anotación añadida en una sesión: índice de página y índice de la anotación dentro de
/// esa página.</summary>
internal sealed record PdfAddedAnnotation(int PageIndex, int AnnotIndex);
