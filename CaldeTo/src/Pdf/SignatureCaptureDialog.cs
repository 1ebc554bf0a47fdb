/*
 * Shows a modal dialog where the user draws a signature on a fixed 480x200 white canvas, then
 * turns the drawn strokes into an anti-aliased black image on a transparent background. Pointer
 * handlers build each stroke as a list of points, and a live Polyline shows the same points on
 * screen. Accepting, by button or Enter, passes the kept strokes to RenderAsync. RenderAsync pads
 * and scales their bounds, stamps every segment into a coverage buffer through Capsule, and
 * encodes the result as PNG. The returned image is paired with the state of the save checkbox.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using CaldeTo.Core.Localization;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace CaldeTo.Views.Pdf;

/// <summary>Muestra el diálogo de captura y devuelve la firma rasterizada y si se debe guardar.</summary>
internal static class SignatureCaptureDialog
{
    /// <summary>
    /// Used both as the on-screen Polyline thickness in DIPs and, scaled and halved, as the raster
    /// capsule radius, so the saved image matches what was drawn.
    /// </summary>
    private const double StrokeWidth = 2.4;

    /// <summary>
    /// Devuelve la firma y si debe guardarse, o <c>null</c> si el usuario cancela.
    /// </summary>
    public static async Task<(SignatureImage Image, bool Save)?> ShowAsync(XamlRoot root)
    {
        // strokes keeps only finished strokes. current and live are the stroke in progress and its
        // Polyline, and both are null between a release and the next press.
        var strokes = new List<List<Point>>();
        List<Point>? current = null;
        Polyline? live = null;

        var canvas = new Canvas
        {
            Width = 480,
            Height = 200,
            Background = new SolidColorBrush(Colors.White)
        };

        canvas.PointerPressed += (_, e) =>
        {
            // Each press starts a new stroke. Capturing the pointer keeps move and release events
            // arriving even after the pointer leaves the canvas.
            current = [e.GetCurrentPoint(canvas).Position];
            live = NewStroke();
            live.Points.Add(current[0]);
            canvas.Children.Add(live);
            canvas.CapturePointer(e.Pointer);
            e.Handled = true;
        };
        canvas.PointerMoved += (_, e) =>
        {
            // Moves with no press on the canvas are ignored.
            if (current is null || live is null) return;
            var p = e.GetCurrentPoint(canvas).Position;
            current.Add(p);
            live.Points.Add(p);
        };
        canvas.PointerReleased += (_, e) =>
        {
            canvas.ReleasePointerCapture(e.Pointer);
            if (current is null) return;
            // A tap without movement leaves a one-point stroke. It is dropped and its dot removed,
            // so it never satisfies the empty check in Use.
            if (current.Count > 1) strokes.Add(current);
            else if (live is not null) canvas.Children.Remove(live); // un punto no es una firma
            current = null;
            live = null;
        };

        var pad = new Microsoft.UI.Xaml.Controls.Border
        {
            Child = canvas,
            Width = 480,
            Height = 200,
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0x66, 0x8E, 0x8E, 0x93)),
            Background = new SolidColorBrush(Colors.White)
        };

        var save = new CheckBox
        {
            Content = Loc.T("Guardar para futuras firmas"),
            IsChecked = true,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var clear = new Microsoft.UI.Xaml.Controls.Button { Content = Loc.T("Borrar") };
        var cancel = new Microsoft.UI.Xaml.Controls.Button { Content = Loc.T("Cancelar") };
        var use = new Microsoft.UI.Xaml.Controls.Button { Content = Loc.T("Usar firma"), Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };

        // Borrar a la izquierda; Cancelar y Usar firma juntos a la derecha.
        var footer = new Grid { ColumnSpacing = 8 };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(clear);
        Grid.SetColumn(cancel, 2);
        footer.Children.Add(cancel);
        Grid.SetColumn(use, 3);
        footer.Children.Add(use);

        var content = new StackPanel
        {
            Spacing = 14,
            Padding = new Thickness(22),
            Children =
            {
                new TextBlock { Text = Loc.T("Dibuja tu firma"), FontSize = 14, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Left },
                pad,
                save,
                footer
            }
        };

        var dialog = new ContentDialog
        {
            XamlRoot = root,
            Content = content
        };
        // Sin relleno propio del diálogo y con un ancho máximo a medida del lienzo.
        dialog.Resources["ContentDialogPadding"] = new Thickness(0);
        dialog.Resources["ContentDialogMaxWidth"] = 560d;

        SignatureImage? image = null;
        clear.Click += (_, _) =>
        {
            // Both the stored strokes and the drawn polylines are emptied, so what is stored and
            // what is shown stay in step.
            strokes.Clear();
            canvas.Children.Clear();
        };
        cancel.Click += (_, _) => dialog.Hide();
        use.Click += (_, _) => Use();
        dialog.KeyDown += (_, e) =>
        {
            // Enter anywhere in the dialog accepts, just like the button. Handled stops other
            // handlers from acting on the same key.
            if (e.Key != Windows.System.VirtualKey.Enter) return;
            e.Handled = true;
            Use();
        };

        // async void because it is only called from event handlers. With no strokes, or when
        // rendering fails, it returns and the dialog stays open. Only success stores the image and
        // hides the dialog, which completes the awaited ShowAsync.
        async void Use()
        {
            if (strokes.Count == 0) return;
            var rendered = await RenderAsync(strokes);
            if (rendered is null) return;
            image = rendered;
            dialog.Hide();
        }

        await dialog.ShowAsync();
        // Cancelling or closing without a successful Use leaves image null, so the result is null.
        // Save is true only when the checkbox is checked.
        return image is not null ? (image, save.IsChecked == true) : null;

        static Polyline NewStroke() => new()
        {
            Stroke = new SolidColorBrush(Colors.Black),
            StrokeThickness = StrokeWidth,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
    }

    /// <summary>Rasteriza los trazos con anti-aliasing, escalada y alfa solo en el trazo.</summary>
    public static async Task<SignatureImage?> RenderAsync(IReadOnlyList<IReadOnlyList<Point>> strokes)
    {
        try
        {
            // All points are flattened to find the bounds. No points at all yields null.
            var all = strokes.SelectMany(s => s).ToList();
            if (all.Count == 0) return null;

            // El lienzo de 480x200 dip es muy pequeño: se rasteriza a x3 para que la firma se
            // vea nítida al estamparla.
            const double scale = 3;
            // Bounds are padded by 8 DIP per side so stroke edges are not clipped. Example: points
            // spanning x 10..110 give minX 2 and pxW = ceil((110 + 8 - 2) * 3) = 348.
            var minX = all.Min(p => p.X) - 8;
            var minY = all.Min(p => p.Y) - 8;
            var pxW = Math.Max(1, (int)Math.Ceiling((all.Max(p => p.X) + 8 - minX) * scale));
            var pxH = Math.Max(1, (int)Math.Ceiling((all.Max(p => p.Y) + 8 - minY) * scale));

            var coverage = new float[pxW * pxH];
            // With StrokeWidth 2.4 and scale 3 the radius is 3.6 pixels.
            var radius = StrokeWidth * scale / 2;
            foreach (var s in strokes)
            {
                for (var i = 0; i < s.Count; i++)
                {
                    var p = s[i];
                    // The last point pairs with itself and is stamped as a round dot. Each other
                    // point joins the next point, and the round ends fill the joins.
                    var next = i + 1 < s.Count ? s[i + 1] : s[i];
                    Capsule(coverage, pxW, pxH, (p.X - minX) * scale, (p.Y - minY) * scale, (next.X - minX) * scale, (next.Y - minY) * scale, radius);
                }
            }

            // Colour bytes stay zero, so every pixel is black and only alpha carries the coverage.
            // This matches the Straight alpha mode given to the encoder.
            var bgra = new byte[pxW * pxH * 4];
            for (var i = 0; i < coverage.Length; i++)
                bgra[i * 4 + 3] = (byte)Math.Round(Math.Clamp(coverage[i], 0f, 1f) * 255); // BGRA negro: solo alfa

            using var ms = new InMemoryRandomAccessStream();
            var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, ms);
            enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, (uint)pxW, (uint)pxH, 96, 96, bgra);
            await enc.FlushAsync();
            var png = new byte[ms.Size];
            // After FlushAsync the stream sits at its end, so it is rewound before being read into
            // the array.
            ms.Seek(0);
            await ms.ReadAsync(png.AsBuffer(), (uint)png.Length, InputStreamOptions.None);
            return new SignatureImage(png, bgra, pxW, pxH);
        }
        catch
        {
            // Any failure while rasterizing or encoding yields null, which Use treats by keeping
            // the dialog open.
            return null;
        }
    }

    /// <summary>Cobertura de un segmento (cápsula) con anti-aliasing de 1 px en los bordes.</summary>
    private static void Capsule(float[] coverage, int w, int h, double ax, double ay, double bx, double by, double radius)
    {
        // The pixel box is the segment's bounds grown by the radius plus one pixel of edge fade,
        // clamped to the image.
        var x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, bx) - radius - 1));
        var x1 = Math.Min(w - 1, (int)Math.Ceiling(Math.Max(ax, bx) + radius + 1));
        var y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, by) - radius - 1));
        var y1 = Math.Min(h - 1, (int)Math.Ceiling(Math.Max(ay, by) + radius + 1));
        var dx = bx - ax;
        var dy = by - ay;
        var lenSq = dx * dx + dy * dy;
        for (var y = y0; y <= y1; y++)
        {
            for (var x = x0; x <= x1; x++)
            {
                double px = x + 0.5, py = y + 0.5;
                // t projects the pixel centre onto the segment, clamped to 0..1, giving the
                // nearest point. A zero-length segment uses its start point.
                var t = lenSq > 0 ? Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lenSq, 0, 1) : 0;
                var ox = ax + t * dx - px;
                var oy = ay + t * dy - py;
                var dist = Math.Sqrt(ox * ox + oy * oy);
                // Coverage is full within radius - 0.5 and falls linearly to zero at radius + 0.5.
                // With radius 3.6, distance 3.1 gives 1, 3.6 gives 0.5, and 4.1 gives 0.
                var c = (float)Math.Clamp(radius + 0.5 - dist, 0, 1);
                var index = y * w + x;
                // Keeping the maximum rather than adding keeps overlapping segments and joins from
                // turning denser than a single stroke.
                if (c > coverage[index]) coverage[index] = c;
            }
        }
    }
}
