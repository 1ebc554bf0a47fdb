/*
 * Paints a square mark image in a vertical gradient by using the image's alpha as a mask over a
 * composition gradient brush. The constructor only fixes the size, and the composition work waits
 * for Loaded.
 */
using System;
using CaldeTo.Core.Sync;

using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;

namespace CaldeTo.Views.ThisPC;

/// <summary>
/// Mark filled with a sky→blue gradient. Uses a mask
/// (alpha as a stencil) over the gradient visual.
/// </summary>
public sealed class AlsalixMarkGradient : Grid
{
    public AlsalixMarkGradient(double size)
    {
        Width = size;
        Height = size;
        Loaded += (_, _) => Build(size);
    }

    private void Build(double size)
    {
        // The compositor is taken from this element's own visual.
        Compositor compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        var surface = LoadedImageSurface.StartLoadFromUri(new Uri("ms-appx:///Assets/Brand/AlsalixMark.png"));
        CompositionSurfaceBrush stencil = compositor.CreateSurfaceBrush(surface);
        stencil.Stretch = CompositionStretch.Uniform;

        CompositionLinearGradientBrush linearGradient = compositor.CreateLinearGradientBrush();
        // Points are relative to the brush: x stays at the middle and y runs from 0 (top) to 1
        // (bottom), so the colors go from Sky at the top to Blue at the bottom.
        linearGradient.StartPoint = new System.Numerics.Vector2(0.5f, 0.0f);
        linearGradient.EndPoint = new System.Numerics.Vector2(0.5f, 1.0f);
        linearGradient.ColorStops.Add(compositor.CreateColorGradientStop(0.0f, SyncUi.Sky));
        linearGradient.ColorStops.Add(compositor.CreateColorGradientStop(1.0f, SyncUi.Blue));

        // The mask brush shows gradient color only where the stencil's alpha is opaque, which
        // gives the mark's shape in gradient colors.
        var mask = compositor.CreateMaskBrush();
        mask.Source = linearGradient;
        mask.Mask = stencil;
        var visual = compositor.CreateSpriteVisual();
        visual.Size = new System.Numerics.Vector2((float)size, (float)size);
        visual.Brush = mask;
        ElementCompositionPreview.SetElementChildVisual(this, visual);
    }
}
