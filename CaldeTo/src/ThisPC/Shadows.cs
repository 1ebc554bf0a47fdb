using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// Drop shadow for shell elements, adapted to their shape through the Mask property of
/// CompositionDropShadow: a soft effect behind icons and surfaces that XAML doesn't shadow natively.
/// </summary>
public static class Shadows
{
    /// <summary>Contact shadow behind a rounded rectangle the size of host.</summary>
    public static void UnderRoundedRect(Grid host, double radius, Color color, float blur, float offsetY)
    {
        // Canvas in the host sized to it, below the rest of the content: the shadow mask is its only child (never a child of the host).
        var canvas = new Grid { IsHitTestVisible = false };
        // The rectangle is almost transparent but not fully: it still gives an alpha mask in its
        // shape for the shadow, while staying effectively invisible itself.
        var shape = new Microsoft.UI.Xaml.Shapes.Rectangle { RadiusX = radius, RadiusY = radius, Fill = new SolidColorBrush(Microsoft.UI.Colors.Black), Opacity = 0.01 };
        canvas.Children.Add(shape);
        // Inserting at index 0 places the shadow behind all existing children of the host.
        host.Children.Insert(0, canvas);
        canvas.Loaded += (_, _) => AttachShapeShadow(canvas, shape, color, blur, offsetY);
    }

    /// <summary>Shadow behind a rendered image (alpha is used as a mask). Returns a wrapper to use in place of the image.</summary>
    public static Grid UnderImage(Image image, Color color, float blur, float offsetY)
    {
        var shadowHost = new Grid { IsHitTestVisible = false };
        var wrapper = new Grid { Width = image.Width, Height = image.Height };
        wrapper.Children.Add(shadowHost);
        wrapper.Children.Add(image);
        // The mask needs decoded pixels, so the shadow is attached when the image opens; Loaded
        // covers a source that was already set, which may attach it a second time, replacing the
        // earlier visual.
        image.ImageOpened += (_, _) => AttachImageShadow(shadowHost, image, color, blur, offsetY);
        wrapper.Loaded += (_, _) => { if (image.Source != null) AttachImageShadow(shadowHost, image, color, blur, offsetY); };
        return wrapper;
    }

    private static void AttachShapeShadow(Grid canvas, Microsoft.UI.Xaml.Shapes.Rectangle shape, Color color, float blur, float offsetY)
    {
        var compositor = ElementCompositionPreview.GetElementVisual(canvas).Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.Color = color;
        // Callers give blur as a radius; the shadow's BlurRadius gets double that value, so blur 6
        // gives 12.
        shadow.BlurRadius = blur * 2f;
        shadow.Offset = new System.Numerics.Vector3(0, offsetY, 0);
        shadow.Mask = shape.GetAlphaMask();
        var visual = compositor.CreateSpriteVisual();
        visual.Shadow = shadow;
        // The visual follows the canvas's size.
        var expr = visual.Compositor.CreateExpressionAnimation("host.Size");
        expr.SetReferenceParameter("host", ElementCompositionPreview.GetElementVisual(canvas));
        visual.StartAnimation("Size", expr);
        ElementCompositionPreview.SetElementChildVisual(canvas, visual);
    }

    private static void AttachImageShadow(Grid shadowHost, Image image, Color color, float blur, float offsetY)
    {
        var compositor = ElementCompositionPreview.GetElementVisual(shadowHost).Compositor;
        var shadow = compositor.CreateDropShadow();
        shadow.Color = color;
        shadow.BlurRadius = blur * 2f;
        shadow.Offset = new System.Numerics.Vector3(0, offsetY, 0);
        shadow.Mask = image.GetAlphaMask();
        var visual = compositor.CreateSpriteVisual();
        // The shadow is sized once from the image's Width and Height; a NaN (unset) size gives no
        // usable visual.
        visual.Size = new System.Numerics.Vector2((float)image.Width, (float)image.Height);
        visual.Shadow = shadow;
        ElementCompositionPreview.SetElementChildVisual(shadowHost, visual);
    }
}
