namespace CaldeTo.Views.Pdf;

/// <summary>The active tool of the PDF editor. None ("Mover") pans, zooms and selects text.</summary>
internal enum PdfTool { None, Draw, Highlight, Signature }
