/*
 * Builds square icons for sync sources. PhotosAppIcon draws a rounded tile with a diagonal
 * three-stop gradient and a white glyph. SourceIcon shows that tile for sources with IsPhotos set
 * and otherwise loads a shell image for the source's local path. ForPath loads the same kind of
 * shell image for any path.
 */
using System;
using CaldeTo.Core.Sync;

using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;

namespace CaldeTo.Views.ThisPC;

public sealed class PhotosAppIcon : Grid
{
    public PhotosAppIcon(double size)
    {
        Width = Height = size;
        // Corner radius and margin scale with size: at size 40 the tile is inset 2.4 on each side
        // and has a corner radius of 9.
        var tile = new Border
        {
            CornerRadius = new CornerRadius(size * 0.225),
            Margin = new Thickness(size * 0.06),
        };
        // The gradient runs diagonally from (0,0) to (1,1), top-left to bottom-right, reaching
        // Blue a little past the middle at 0.55.
        var gradient = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        gradient.GradientStops.Add(new GradientStop { Color = SyncUi.Sky, Offset = 0.0 });
        gradient.GradientStops.Add(new GradientStop { Color = SyncUi.Blue, Offset = 0.55 });
        gradient.GradientStops.Add(new GradientStop { Color = SyncUi.DeepBlue, Offset = 1.0 });
        tile.Background = gradient;
        var glyph = new FontIcon
        {
            Glyph = "\uE91B",
            FontSize = size * 0.46,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            // FontIcon puede heredar alineación de celda de contenido;
            // con el tile más pequeño centrado, el glifo baja.
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        tile.Child = glyph;
        Children.Add(tile);
    }
}

/// <summary>
/// Icono de una fuente: en @photos el icono de Fotos, resto el icono del Shell.
/// </summary>
public sealed class SourceIcon : Grid
{
    public SourceIcon(SyncSource source, double size)
    {
        Width = Height = size;
        // The Photos branch returns early, so no shell image is loaded for it.
        if (source.IsPhotos)
        {
            Children.Add(new PhotosAppIcon(size));
            return;
        }
        var image = new Image { Width = size, Height = size, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        Children.Add(image);
        // The pixel size is rounded up, so a size of 15.5 requests 16.
        ShellImages.LoadInto(image, source.LocalPath, (int)Math.Ceiling(size));
    }

    /// <summary>
    /// Matches SourceIcon's non-Photos branch, but takes any path and returns a plain Grid.
    /// </summary>
    public static Microsoft.UI.Xaml.Controls.Grid ForPath(string path, double size)
    {
        var grid = new Microsoft.UI.Xaml.Controls.Grid { Width = size, Height = size };
        var image = new Image { Width = size, Height = size, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
        grid.Children.Add(image);
        ShellImages.LoadInto(image, path, (int)Math.Ceiling(size));
        return grid;
    }
}
